/*
 * Builds the whole media-center window in code. The constructor stacks a root Grid from background
 * to foreground: background, a hidden audio player, the home and screen views, the screensaver,
 * and lastly the startup overlay. It also builds the media bar and the EQ and queue drawers, which
 * it does not add to that grid. Once the window has loaded, HandleLoaded starts the menu animation
 * and the splash timer, plays the startup sound, and probes the host on a worker thread. After the
 * probe it loads the config and sets up the chrome windows. Navigation sounds are played through
 * named MCI devices, and settings are read from and written to config.json in the project root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MediaCenter.Wpf
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// PlaySound plays a wave file; here it is called only for the startup sound, with the
		/// flags defined below.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = CharSet.Auto)]
		private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

		/// <summary>
		/// mciSendString drives MCI devices through text commands; PlaySoundFile passes a null
		/// buffer and size 0 because it never reads the reply.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = CharSet.Auto)]
		private static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr hwndCallback);

		/// <summary>
		/// Registers a system-wide hot key on a window handle; the id, modifier and key constants
		/// below have the types of its parameters.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

		/// <summary>
		/// These are PlaySound flags that are ORed together: return at once, treat the string as a
		/// file path, and play no default system sound if the file cannot be played.
		/// </summary>
		private const uint SndAsync = 0x0001;
		private const uint SndFilename = 0x00020000;
		private const uint SndNodefault = 0x0002;
		/// <summary>
		/// WmHotKey and WmAppCommand are the window message ids for a hot-key press and an app
		/// command.
		/// </summary>
		private const int WmHotKey = 0x0312;
		private const int WmAppCommand = 0x0319;
		/// <summary>
		/// A hot key is registered and unregistered under the same id, so this value has to be
		/// passed to both calls.
		/// </summary>
		private const int MediaCenterHotKeyId = 0x4D43;
		/// <summary>
		/// ModAlt and ModWin are modifier bits that can be ORed together; VkReturn is the Enter
		/// key's virtual-key code.
		/// </summary>
		private const uint ModAlt = 0x0001;
		private const uint ModWin = 0x0008;
		private const uint VkReturn = 0x0D;
		/// <summary>
		/// These are app-command codes as carried in an app-command message, one for each media or
		/// navigation action.
		/// </summary>
		private const int AppCommandBrowserBackward = 1;
		private const int AppCommandVolumeMute = 8;
		private const int AppCommandVolumeDown = 9;
		private const int AppCommandVolumeUp = 10;
		private const int AppCommandMediaNextTrack = 11;
		private const int AppCommandMediaPreviousTrack = 12;
		private const int AppCommandMediaStop = 13;
		private const int AppCommandMediaPlayPause = 14;
		/// <summary>
		/// The EQ knob travel for the ±12 dB range: 7 px a decibel, 0 dB at the track centre. It is
		/// short enough that the bands, RESET and CLOSE fit in the 430 px drawer: inside its
		/// 18 + 18 padding and 1 px border, title 35 + hint 31 + value 20 + track 198 + margin 20
		/// + label 20 + buttons 56 = 380 of 392 px.
		/// </summary>
		private const double EqTrackHeight = 168;

		/// <summary>
		/// The index into this array is the menu position; _selectedIndex and _menuRotationPosition
		/// both start at 3, which is MOVIES.
		/// </summary>
		private readonly string[] _menuItems = new[] { "WEATHER", "SETTINGS", "MUSIC", "MOVIES", "TV", "AUDIOBOOKS", "PHOTOS", "SEARCH" };
		/// <summary>
		/// Icon glyph for each menu item; the case-insensitive comparer lets a lookup match no
		/// matter how the key is capitalised.
		/// </summary>
		private readonly Dictionary<string, string> _iconGlyphs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "MOVIES", "\uE714" },
			{ "MUSIC", "\uE189" },
			{ "TV", "\uE7F4" },
			{ "AUDIOBOOKS", "\uE8D2" },
			{ "PHOTOS", "\uE91B" },
			{ "SETTINGS", "\uE713" },
			{ "WEATHER", "\uE706" },
			{ "SEARCH", "\uE721" }
		};
		/// <summary>
		/// Four colours per screen, keyed by the same names as the menu plus HOME: three opaque
		/// colours and a fourth with partial alpha. ApplyPalette("HOME") picks the first entry at
		/// load.
		/// </summary>
		private readonly Dictionary<string, Color[]> _screenPalettes = new Dictionary<string, Color[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "HOME", new[] { Color.FromRgb(2, 16, 31), Color.FromRgb(6, 38, 66), Color.FromRgb(4, 23, 43), Color.FromArgb(0x52, 0x25, 0xB6, 0xFF) } },
			{ "MUSIC", new[] { Color.FromRgb(4, 18, 42), Color.FromRgb(9, 47, 88), Color.FromRgb(3, 14, 30), Color.FromArgb(0x5C, 0x94, 0xD6, 0xFF) } },
			{ "MOVIES", new[] { Color.FromRgb(28, 14, 47), Color.FromRgb(70, 31, 118), Color.FromRgb(20, 11, 36), Color.FromArgb(0x68, 0xB0, 0x53, 0xFF) } },
			{ "TV", new[] { Color.FromRgb(8, 39, 41), Color.FromRgb(16, 97, 108), Color.FromRgb(7, 28, 31), Color.FromArgb(0x62, 0x29, 0xDF, 0xFF) } },
			{ "AUDIOBOOKS", new[] { Color.FromRgb(47, 27, 6), Color.FromRgb(124, 75, 12), Color.FromRgb(36, 18, 3), Color.FromArgb(0x5C, 0xFF, 0xB4, 0x42) } },
			{ "PHOTOS", new[] { Color.FromRgb(7, 44, 49), Color.FromRgb(16, 106, 117), Color.FromRgb(5, 30, 34), Color.FromArgb(0x58, 0x6E, 0xF6, 0xEE) } },
			{ "SEARCH", new[] { Color.FromRgb(12, 32, 13), Color.FromRgb(34, 84, 31), Color.FromRgb(10, 24, 11), Color.FromArgb(0x58, 0x8D, 0xFF, 0x62) } },
			{ "WEATHER", new[] { Color.FromRgb(72, 83, 96), Color.FromRgb(114, 129, 148), Color.FromRgb(56, 66, 78), Color.FromArgb(0x4E, 0xFF, 0xFF, 0xFF) } },
			{ "SETTINGS", new[] { Color.FromRgb(32, 38, 44), Color.FromRgb(68, 77, 88), Color.FromRgb(22, 27, 32), Color.FromArgb(0x52, 0xDA, 0xE4, 0xEC) } }
		};
		/// <summary>
		/// The rows are ragged, with 14, 14, 13, 12 and 1 keys, so a column that exists in one row
		/// may not exist in another. Words such as "delete", "shift" and "space" name actions
		/// rather than characters, and "shift" appears twice in its row.
		/// </summary>
		private readonly string[][] _searchKeyboardLayout = new[]
		{
			new[] { "`", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "delete" },
			new[] { "tab", "q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "[", "]", "\\" },
			new[] { "caps", "a", "s", "d", "f", "g", "h", "j", "k", "l", ";", "'", "done" },
			new[] { "shift", "z", "x", "c", "v", "b", "n", "m", ",", ".", "/", "shift" },
			new[] { "space" }
		};
		/// <summary>
		/// Base directory for the host assembly path, the sounds, config.json and the log; it is
		/// set once, in the constructor.
		/// </summary>
		private readonly string _projectRoot;
		private readonly string _hostDllPath;
		/// <summary>
		/// These three lists run in parallel, one entry per menu label, so index i in each refers
		/// to the same label.
		/// </summary>
		private readonly List<TextBlock> _menuLabels = new List<TextBlock>();
		private readonly List<ScaleTransform> _menuLabelScales = new List<ScaleTransform>();
		private readonly List<TranslateTransform> _menuLabelTranslations = new List<TranslateTransform>();
		private string _moveSoundPath;
		private string _selectSoundPath;
		private string _backSoundPath;
		private string _startupSoundPath;
		/// <summary>
		/// One close timer per sound alias, restarted by each play, so a sound played again before
		/// its last play has ended is not closed early by the older play's timer.
		/// </summary>
		private readonly Dictionary<string, DispatcherTimer> _soundCloseTimers = new Dictionary<string, DispatcherTimer>();
		/// <summary>
		/// Position and target both start at 3, equal to _selectedIndex, so the menu begins at
		/// rest; AnimateMenuRotation runs on a 16 ms timer started in HandleLoaded.
		/// </summary>
		private double _menuRotationPosition = 3d;
		private double _menuRotationTarget = 3d;
		private DispatcherTimer _menuAnimationTimer;
		private Grid _root;
		private Grid _backgroundLayer;
		private Rectangle _glowRect;
		private Border _startupOverlay;
		private Grid _homeView;
		private Grid _screenView;
		private TextBlock _statusText;
		private Grid _screensaverOverlay;
		private Canvas _screensaverCanvas;
		private DispatcherTimer _screensaverTimer;
		private DispatcherTimer _screensaverAnimationTimer;
		private DispatcherTimer _screensaverSpawnTimer;
		private readonly List<ScreensaverVisualState> _screensaverVisuals = new List<ScreensaverVisualState>();
		private readonly List<string> _screensaverPhotoPool = new List<string>();
		private readonly Random _random = new Random();
		private Border _mediaControlsBar;
		private TextBlock _mediaControlsTitle;
		private TextBlock _mediaControlsSubtitle;
		private Border _mediaControlsEqButton;
		private Border _mediaPrevButton;
		private Border _mediaPlayPauseButton;
		private Border _mediaStopButton;
		private Border _mediaNextButton;
		private Border _mediaVolDownButton;
		private Border _mediaVolUpButton;
		private Border _mediaQueueButton;
		private readonly List<Border> _mediaControlButtons = new List<Border>();
		private bool _mediaControlsFocused;
		private int _mediaControlFocusedIndex = -1;
		private Border _mediaProgressFill;
		private Border _mediaVolumeFill;
		private Border _mediaVolumeThumb;
		private TextBlock _mediaCurrentTimeText;
		private TextBlock _mediaTotalTimeText;
		private Border _eqDrawer;
		private Border _queueDrawer;
		private ChromeOverlayWindow _mediaControlsWindow;
		private ChromeOverlayWindow _eqDrawerWindow;
		private ChromeOverlayWindow _queueDrawerWindow;
		private ScrollViewer _queueDrawerScrollViewer;
		private StackPanel _queueDrawerItemsHost;
		private readonly List<Border> _queueDrawerRows = new List<Border>();
		private int _queueDrawerSelectedIndex = -1;
		private DispatcherTimer _cursorHideTimer;
		private Border _selectedCard;
		private TextBlock _selectedLabel;
		private TextBlock _selectedIcon;
		private ScaleTransform _selectedCardScale;
		private TranslateTransform _selectedCardTranslate;
		private Border _backButton;
		private DropShadowEffect _backButtonGlow;
		private Border _screenLogoButton;
		private DropShadowEffect _screenLogoGlow;
		private TextBlock _breadcrumbText;
		private Border _scanStatusBubble;
		private TextBlock _scanStatusText;
		private RotateTransform _scanStatusSpinnerRotate;
		private DispatcherTimer _scanStatusTimer;
		private string _scanStatusMessage = string.Empty;
		/// <summary>
		/// Kept in UTC so a change to local time cannot shift the measured idle time.
		/// </summary>
		private DateTime _lastUserActivityUtc = DateTime.UtcNow;
		private Grid _screenContentHost;
		private Grid _screenLoadingHost;
		private Grid _screenOverlayHost;
		private RotateTransform _loadingSpinnerRotate;
		private Canvas _menuOrbitCanvas;
		private readonly List<Border> _settingsRowBorders = new List<Border>();
		private readonly List<TextBlock> _settingsValueTexts = new List<TextBlock>();
		private readonly List<SettingsItem> _settingsItems = new List<SettingsItem>();
		private readonly List<Border> _settingsScreensaverOptionBorders = new List<Border>();
		private readonly List<TextBlock> _settingsScreensaverOptionValueTexts = new List<TextBlock>();
		private TextBlock _settingsDescriptionTitle;
		private TextBlock _settingsDescriptionBody;
		private StackPanel _settingsDetailHost;
		/// <summary>
		/// Parallel arrays of five: key i in _libraryPathKeys goes with label i in
		/// _libraryPathLabels.
		/// </summary>
		private readonly string[] _libraryPathKeys = new[] { "movies", "tv", "music", "audiobooks", "photos" };
		private readonly string[] _libraryPathLabels = new[] { "Movies", "TV", "Music", "Audiobooks", "Photos" };
		private int _settingsSelectedIndex;
		private bool _settingsScreensaverOptionsFocused;
		private int _settingsScreensaverOptionIndex;
		private bool _settingsZipEditing;
		private string _settingsZipDraft = string.Empty;
		private bool _scanInProgress;
		private Border _searchBoxBorder;
		private TextBlock _searchQueryText;
		private TextBlock _searchHelperText;
		private Border _searchKeyboardBorder;
		private FrameworkElement _searchKeyboardAnchor;
		private ChromeOverlayWindow _searchKeyboardWindow;
		private readonly List<List<Border>> _searchKeyBorders = new List<List<Border>>();
		private readonly List<List<TextBlock>> _searchKeyTexts = new List<List<TextBlock>>();
		private bool _searchBoxFocused = true;
		private int _searchKeyRow;
		private int _searchKeyColumn;
		private string _searchQuery = string.Empty;
		private bool _searchShiftActive;
		private bool _searchCapsLock;
		private readonly List<MovieLibraryItem> _movieItems = new List<MovieLibraryItem>();
		private readonly List<Border> _movieTileBorders = new List<Border>();
		private readonly List<ScaleTransform> _movieTileScales = new List<ScaleTransform>();
		private readonly List<Border> _movieJumpBorders = new List<Border>();
		private int _movieRailRows = 2;
		private ScrollViewer _movieScrollViewer;
		private bool _movieJumpBarFocused;
		private int _movieJumpIndex;
		private Border _movieDetailsPoster;
		private TextBlock _movieDetailsTitle;
		private TextBlock _movieDetailsMeta;
		private TextBlock _movieDetailsSummary;
		private Border _movieWatchButton;
		private Grid _movieDetailsOverlay;
		private int _movieSelectedIndex;
		private Grid _moviePlaybackOverlay;
		private Grid _photoViewerOverlay;
		private Image _photoViewerImage;
		private TextBlock _photoViewerCaption;
		private MediaElement _moviePlayer;
		private MediaElement _audioPlayer;
		private WaveOutEvent _audioOutput;
		private MediaFoundationReader _audioReader;
		private VolumeSampleProvider _audioVolumeProvider;
		private EqualizerSampleProvider _audioEqProvider;
		private SpectrumSampleProvider _audioSpectrumProvider;
		/// <summary>
		/// One level per spectrum bar, 32 in all.
		/// </summary>
		private readonly float[] _audioSpectrumLevels = new float[32];
		private bool _manualAudioStop;
		private readonly List<MovieLibraryItem> _libraryItems = new List<MovieLibraryItem>();
		private readonly List<Border> _libraryTileBorders = new List<Border>();
		private readonly List<ScaleTransform> _libraryTileScales = new List<ScaleTransform>();
		private readonly List<Border> _libraryRowBorders = new List<Border>();
		private readonly List<Border> _libraryJumpBorders = new List<Border>();
		private readonly List<Border> _libraryDetailActionButtons = new List<Border>();
		private ScrollViewer _libraryScrollViewer;
		private bool _libraryJumpBarFocused;
		private bool _libraryDetailActionsFocused;
		private int _libraryJumpIndex;
		private int _libraryDetailActionIndex = -1;
		private int _librarySelectedIndex;
		private string _librarySection = string.Empty;
		private string _libraryBrowseLevel = string.Empty;
		private string _libraryParentKey = string.Empty;
		private string _libraryHeaderTitle = string.Empty;
		private int _libraryRailRows = 2;
		/// <summary>
		/// The section of the detail page on screen (MUSIC, TV or AUDIOBOOKS), or empty when no
		/// detail page is shown.
		/// </summary>
		private string _libraryDetailMode = string.Empty;
		private readonly Stack<LibraryBrowseState> _libraryBrowseStack = new Stack<LibraryBrowseState>();
		private string _activePlaybackSection = string.Empty;
		private readonly List<MovieLibraryItem> _activePlaylistItems = new List<MovieLibraryItem>();
		private int _activePlaylistIndex = -1;
		private DispatcherTimer _mediaProgressTimer;
		private bool _mediaIsPaused;
		/// <summary>
		/// Starting volume, passed to _audioPlayer.Volume, whose range is 0 to 1.
		/// </summary>
		private double _mediaVolume = 0.72d;
		private readonly List<Border> _eqBandKnobs = new List<Border>();
		private readonly List<TranslateTransform> _eqBandKnobOffsets = new List<TranslateTransform>();
		private readonly List<TextBlock> _eqBandValueTexts = new List<TextBlock>();
		private readonly List<Border> _eqActionButtons = new List<Border>();
		/// <summary>
		/// One gain per EQ band, ten in all; a new array holds zeros, so every band starts at 0 dB,
		/// which is the centre of its track.
		/// </summary>
		private readonly double[] _eqBandValues = new double[10];
		private int _eqFocusedIndex;
		private bool _playbackChromeVisible;
		private bool _videoPlaybackChromeHidden;
		private LocalConfig _localConfig;
		private bool _navigationSoundsEnabled = true;
		private int _selectedIndex = 3;
		private bool _inScreen;
		private bool _screenLogoFocused;
		private bool _backButtonFocused;
		/// <summary>
		/// Starts on HOME, which is also the palette key applied at load.
		/// </summary>
		private string _currentScreen = "HOME";
		private int _screenLoadSequence;

		public MainWindow()
		{
			// Resolved first because the host path, InitializeSounds, the config and the log all
			// build their paths on it.
			_projectRoot = AppEntry.ResolveProjectRoot();
			// Path to the host assembly in its Release build output under the project root.
			_hostDllPath = System.IO.Path.Combine(_projectRoot, "Host", "bin", "Release", "net10.0", "MediaCenter.Host.dll");

			Title = "Media Center";
			// Width and Height only apply when the window is not maximized; it starts maximized,
			// with no title bar and no resizing, so it fills the screen.
			Width = 1440;
			Height = 900;
			MinWidth = 1280;
			MinHeight = 720;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			WindowState = WindowState.Maximized;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			Background = Brushes.Black;
			UseLayoutRounding = true;
			SnapsToDevicePixels = true;
			// Keys are handled at window level, which is why HandleLoaded moves focus to the
			// window itself.
			KeyDown += HandleKeyDown;
			// SourceInitialized is the first point at which the window has a handle, which the
			// handle-based calls declared above need.
			SourceInitialized += HandleMainWindowSourceInitialized;
			Closed += HandleMainWindowClosed;
			MouseMove += HandleMouseMoveActivity;
			MouseDown += HandleMouseClickActivity;
			// The chrome windows are separate windows, so they are repositioned after every move,
			// resize or state change of this one.
			LocationChanged += delegate { UpdateChromeWindowPositions(); };
			SizeChanged += delegate { UpdateChromeWindowPositions(); };
			StateChanged += delegate { UpdateChromeWindowPositions(); };

			// Children added later draw on top of earlier ones, so the order of the Add calls
			// below sets the layering.
			_root = new Grid();
			Content = _root;

			_backgroundLayer = BuildBackground();
			_root.Children.Add(_backgroundLayer);

			// With Manual behaviour nothing plays on its own; Play is called from MediaOpened once
			// the source is ready. It is collapsed because it only plays audio.
			_audioPlayer = new MediaElement
			{
				LoadedBehavior = MediaState.Manual,
				UnloadedBehavior = MediaState.Manual,
				Volume = _mediaVolume,
				Visibility = Visibility.Collapsed
			};
			// When a source opens, the playback chrome is shown and the screensaver timer
			// restarted before playback starts; then the progress timer runs and the play/pause
			// glyph is updated.
			_audioPlayer.MediaOpened += delegate
			{
				AppendUiLog("audio opened: " + (_audioPlayer.Source == null ? "" : _audioPlayer.Source.ToString()));
				_playbackChromeVisible = true;
				_videoPlaybackChromeHidden = false;
				ApplyPlaybackChromeState();
				RestartScreensaverTimer();
				_audioPlayer.Play();
				_mediaIsPaused = false;
				StartMediaProgressTimer();
				UpdateMediaControlGlyph();
			};
			// Moves to the next playlist item when a track ends.
			_audioPlayer.MediaEnded += delegate { AdvancePlaylist(1); };
			// Logs the source and error, shows the message in the status line, then stops playback
			// through StopActiveMedia(true).
			_audioPlayer.MediaFailed += delegate(object s, ExceptionRoutedEventArgs e)
			{
				string message = e.ErrorException == null ? "Unknown error." : e.ErrorException.Message;
				AppendUiLog("audio failed: " +
					(_audioPlayer.Source == null ? "" : _audioPlayer.Source.ToString()) +
					" :: " + message);
				_statusText.Text = "Audio playback failed: " + message;
				StopActiveMedia(true);
			};
			_root.Children.Add(_audioPlayer);

			_homeView = BuildHomeView();
			_root.Children.Add(_homeView);

			_screenView = BuildScreenView();
			_screenView.Visibility = Visibility.Collapsed;
			_root.Children.Add(_screenView);

			_screensaverOverlay = BuildScreensaverOverlay();
			_root.Children.Add(_screensaverOverlay);

			// These three overlays go into _screenOverlayHost rather than _root, so they sit
			// inside the screen view instead of over the whole window.
			_movieDetailsOverlay = BuildMovieDetailsOverlay();
			_screenOverlayHost.Children.Add(_movieDetailsOverlay);

			_moviePlaybackOverlay = BuildMoviePlaybackOverlay();
			_screenOverlayHost.Children.Add(_moviePlaybackOverlay);

			_photoViewerOverlay = BuildPhotoViewerOverlay();
			_screenOverlayHost.Children.Add(_photoViewerOverlay);

			// The bar and both drawers are built here but not added to _root; EnsureChromeWindows
			// runs later, from HandleLoaded.
			_mediaControlsBar = BuildMediaControlsBar();
			_mediaControlsBar.Visibility = Visibility.Collapsed;

			_eqDrawer = BuildEqDrawer();
			_eqDrawer.Visibility = Visibility.Collapsed;

			_queueDrawer = BuildQueueDrawer();
			_queueDrawer.Visibility = Visibility.Collapsed;

			// Added last, so it covers everything until FadeOutStartupOverlay runs.
			_startupOverlay = BuildStartupOverlay();
			_root.Children.Add(_startupOverlay);

			// Runs after _projectRoot is set, since every sound path is built on it; HandleLoaded
			// is hooked last.
			InitializeSounds();
			Loaded += HandleLoaded;
		}

		/// <summary>
		/// Startup runs in order: focus, the menu timer, the cursor, the first selection and the
		/// HOME palette, the splash timer, the startup sound, the host probe, the config, and
		/// finally the chrome windows. Awaits resume on the UI thread, so UI fields stay usable
		/// after each one.
		/// </summary>
		private async void HandleLoaded(object sender, RoutedEventArgs e)
		{
			// Focus is taken so that key presses reach HandleKeyDown.
			Activate();
			Focus();
			Keyboard.Focus(this);
			// A 16 ms interval gives about 60 animation ticks a second.
			_menuAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
			_menuAnimationTimer.Tick += delegate { AnimateMenuRotation(); };
			_menuAnimationTimer.Start();
			HideMouseCursor();
			RestartPlaybackInactivityTimer();
			UpdateSelection();
			ApplyPalette("HOME");
			var splashTimer = new DispatcherTimer();
			// The splash overlay fades out after 4.1 seconds, once its own animation has ended,
			// no matter how long the host probe below takes.
			splashTimer.Interval = TimeSpan.FromMilliseconds(4100);
			splashTimer.Tick += (s, ev) =>
			{
				splashTimer.Stop();
				FadeOutStartupOverlay();
			};
			splashTimer.Start();

			// The await runs on the UI thread, so the menu timer keeps ticking while the startup
			// overlay stays up. The startup sound starts 360 ms in.
			await Task.Delay(360);
			if (!string.IsNullOrEmpty(_startupSoundPath))
			{
				// Unlike PlaySoundFile, this call does not check _navigationSoundsEnabled, which
				// is only set when the config loads further down.
				PlaySound(_startupSoundPath, IntPtr.Zero, SndAsync | SndFilename | SndNodefault);
			}
			_statusText.Text = "Initializing local Media Center data...";
			// ProbeHost runs on a worker thread; its string result replaces the status text once
			// the await returns.
			var result = await Task.Run(() => ProbeHost());
			_statusText.Text = result;
			// Loads the config synchronously on the UI thread unless TryLoadEmbeddedConfigAsync
			// has already loaded it.
			EnsureLocalConfigLoaded();
			InitializeCursorBehavior();
			// The chrome windows are created before their positions and overlays are updated in
			// the lines below.
			EnsureChromeWindows();
			UpdateVolumeVisual();
			UpdateMediaControlGlyph();
			UpdateMediaControlsVisibility();
			UpdateChromeWindowPositions();
			UpdateSearchKeyboardOverlay();
			RefreshScanStatusBubble();
			// Focus is taken back after the chrome windows are set up, so keys keep reaching this
			// window.
			Activate();
			Focus();
			Keyboard.Focus(this);
		}

		/// <summary>
		/// Each sound is sounds/&lt;alias&gt;.wav under the project root; a missing file leaves its
		/// path null, which PlaySoundFile and HandleLoaded skip.
		/// </summary>
		private void InitializeSounds()
		{
			// Index 0 to 3 is move, select, back and startup; this order has to match the
			// assignments below.
			string[] paths = new[] { "move", "select", "back", "startup" }
				.Select(name => System.IO.Path.Combine(_projectRoot, "sounds", name + ".wav"))
				.Select(path => File.Exists(path) ? path : null)
				.ToArray();
			_moveSoundPath = paths[0];
			_selectSoundPath = paths[1];
			_backSoundPath = paths[2];
			_startupSoundPath = paths[3];
		}

		/// <summary>
		/// Each alias is its own MCI device, so one sound can restart while another still plays.
		/// The device is closed once the clip has had durationMs to finish. Nothing plays while
		/// navigation sounds are off.
		/// </summary>
		private void PlaySoundFile(string path, string alias, int durationMs)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path) || !_navigationSoundsEnabled)
			{
				return;
			}

			try
			{
				// Closing first frees the alias if an earlier play left it open, so the open below
				// can reuse the same name.
				mciSendString("close " + alias, null, 0, IntPtr.Zero);
				// The path is quoted so that it may contain spaces.
				mciSendString("open \"" + path + "\" type waveaudio alias " + alias, null, 0, IntPtr.Zero);
				mciSendString("play " + alias, null, 0, IntPtr.Zero);
				DispatcherTimer closeTimer;
				// One timer per alias is created on first use and reused afterwards; its Tick
				// handler captures that timer and the alias.
				if (!_soundCloseTimers.TryGetValue(alias, out closeTimer))
				{
					closeTimer = new DispatcherTimer();
					closeTimer.Tick += delegate
					{
						closeTimer.Stop();
						mciSendString("close " + alias, null, 0, IntPtr.Zero);
					};
					_soundCloseTimers[alias] = closeTimer;
				}
				// Stopping and restarting resets the countdown: if the move sound plays at 0 ms
				// and again at 100 ms with durationMs 300, it closes at 400 ms, not at 300 ms.
				closeTimer.Stop();
				closeTimer.Interval = TimeSpan.FromMilliseconds(durationMs);
				closeTimer.Start();
			}
			catch (Exception ex)
			{
				AppendUiLog("sound failed: " + alias + " :: " + ex.Message);
			}
		}

		private void AppendUiLog(string message)
		{
			AppEntry.AppendLog(_projectRoot, message);
		}

		/// <summary>
		/// The settings live in the project root's config.json, the file the host reads, so
		/// saving keeps the host's keys and adds the window's own.
		/// </summary>
		private void EnsureLocalConfigLoaded()
		{
			// Loads only once; later calls do nothing while _localConfig is set.
			if (_localConfig == null)
			{
				UseLocalConfig(ReadLocalConfig());
			}
		}

		/// <summary>
		/// The await always yields to the dispatcher, so a screen's busy state paints before the
		/// screen is built; the file is read off the UI thread until the config is loaded.
		/// </summary>
		private async Task TryLoadEmbeddedConfigAsync()
		{
			// The worker returns the loaded config if one exists, otherwise it reads the file. The
			// check below is repeated because EnsureLocalConfigLoaded may load the config during
			// the await, and the first load is the one kept.
			LocalConfig loaded = await Task.Run(() => _localConfig ?? ReadLocalConfig());
			if (_localConfig == null)
			{
				UseLocalConfig(loaded);
			}
		}

		private void UseLocalConfig(LocalConfig config)
		{
			// Copies NavigationSounds into the flag that PlaySoundFile checks.
			_localConfig = config;
			_navigationSoundsEnabled = config.NavigationSounds;
		}

		/// <summary>
		/// A missing or unreadable file gives the defaults. Runs on worker threads too, so it
		/// touches no UI.
		/// </summary>
		private LocalConfig ReadLocalConfig()
		{
			try
			{
				// A missing file makes OpenRead throw and malformed JSON makes ReadObject throw;
				// both are caught below and give the defaults.
				using (FileStream stream = File.OpenRead(System.IO.Path.Combine(_projectRoot, "config.json")))
				{
					// The cast gives null if the result is not a LocalConfig, and a null result
					// also falls through to the defaults.
					LocalConfig config = new DataContractJsonSerializer(typeof(LocalConfig)).ReadObject(stream) as LocalConfig;
					if (config != null)
					{
						return config;
					}
				}
			}
			catch (Exception ex)
			{
				AppendUiLog("config load failed: " + ex.Message);
			}

			return new LocalConfig();
		}

		/// <summary>
		/// Callers are key and mouse handlers, so a failed write is logged rather than thrown.
		/// </summary>
		private void SaveLocalConfig()
		{
			// Loading first means _localConfig is never null when it is serialized.
			EnsureLocalConfigLoaded();
			try
			{
				// File.Create overwrites any existing file, so the whole file is replaced by the
				// serialized _localConfig.
				using (FileStream stream = File.Create(System.IO.Path.Combine(_projectRoot, "config.json")))
				{
					new DataContractJsonSerializer(typeof(LocalConfig)).WriteObject(stream, _localConfig);
				}
			}
			catch (Exception ex)
			{
				AppendUiLog("config save failed: " + ex.Message);
			}
		}
	}
}
