/*
 * Nested private types for the main window. One is a borderless, transparent overlay window that
 * asks user32 to draw a blur behind it. The others are plain holders for settings rows, host
 * command output, search matches, browse position, weather display text and screensaver animation
 * parameters, plus DataContract classes whose DataMember names map JSON keys for local config,
 * library browse and search replies, ZIP lookup and Open-Meteo forecasts. The JSON classes do no
 * parsing themselves; they only describe how fields line up with keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace MediaCenter.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Window with no frame, no resize and a transparent background, kept out of the taskbar
        /// and not topmost; its only behaviour is applying a blur-behind accent once a native
        /// handle exists.
        /// </summary>
        private sealed class ChromeOverlayWindow : Window
        {
            private enum WindowCompositionAttribute
            {
                /// <summary>
                /// Attribute id placed in WindowCompositionAttributeData.Attribute to say the Data
                /// pointer holds an AccentPolicy.
                /// </summary>
                WCA_ACCENT_POLICY = 19
            }

            /// <summary>
            /// Only ACCENT_ENABLE_BLURBEHIND is used in this file; the other states are declared
            /// but not chosen here.
            /// </summary>
            private enum AccentState
            {
                ACCENT_DISABLED = 0,
                ACCENT_ENABLE_GRADIENT = 1,
                ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
                ACCENT_ENABLE_BLURBEHIND = 3,
                ACCENT_ENABLE_ACRYLICBLURBEHIND = 4
            }

            /// <summary>
            /// Sequential layout makes Marshal.StructureToPtr write the fields in declared order;
            /// four 32-bit fields (the enum is int-backed) give Marshal.SizeOf a result of 16
            /// bytes.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct AccentPolicy
            {
                public AccentState AccentState;
                public int AccentFlags;
                public int GradientColor;
                public int AnimationId;
            }

            /// <summary>
            /// Data points at unmanaged memory holding an AccentPolicy, and SizeOfData must equal
            /// that block's byte size, the value Marshal.SizeOf returned.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct WindowCompositionAttributeData
            {
                public WindowCompositionAttribute Attribute;
                public IntPtr Data;
                public int SizeOfData;
            }

            /// <summary>
            /// Takes the data by ref so the native side reads the struct in place; the int it
            /// returns is not checked by EnableNativeBlur.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

            public ChromeOverlayWindow()
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                AllowsTransparency = true;
                Background = System.Windows.Media.Brushes.Transparent;
                ShowInTaskbar = false;
                // Showing the overlay does not take focus away from whatever window is active.
                ShowActivated = false;
                Topmost = false;
                // Both events call the same method; a call that finds no handle yet returns early,
                // so whichever event runs with a handle applies the blur, and a second call only
                // sets the same policy again.
                Loaded += (s, e) => EnableNativeBlur();
                SourceInitialized += (s, e) => EnableNativeBlur();
            }

            /// <summary>
            /// Copies an AccentPolicy into unmanaged memory, passes a pointer to it through
            /// SetWindowCompositionAttribute, and frees the memory in every case, including when
            /// marshaling or the call throws.
            /// </summary>
            private void EnableNativeBlur()
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Before the HwndSource exists the helper reports IntPtr.Zero, and the native call
                // would have nothing to act on.
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                // AccentFlags, GradientColor and AnimationId stay 0; only the state is set.
                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND
                };
                var accentSize = Marshal.SizeOf(accent);
                // AllocHGlobal memory is outside the GC and is not released automatically, hence
                // the finally block below.
                var accentPtr = Marshal.AllocHGlobal(accentSize);

                try
                {
                    // fDeleteOld is false because the block is freshly allocated and holds no
                    // earlier structure to clean up.
                    Marshal.StructureToPtr(accent, accentPtr, false);
                    var data = new WindowCompositionAttributeData
                    {
                        Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                        SizeOfData = accentSize,
                        Data = accentPtr
                    };
                    // The call is synchronous, so the accent block only has to live until it
                    // returns.
                    SetWindowCompositionAttribute(hwnd, ref data);
                }
                finally
                {
                    // Freed straight after the call; leaving this out would leak 16 bytes per
                    // invocation.
                    Marshal.FreeHGlobal(accentPtr);
                }
            }
        }

        /// <summary>
        /// One row on a settings screen: Id identifies it, Label and Description are shown text,
        /// and Value is its current setting held as a string.
        /// </summary>
        private class SettingsItem
        {
            public string Id;
            public string Label;
            public string Description;
            public string Value;

            public SettingsItem(string id, string label, string description, string value)
            {
                Id = id;
                Label = label;
                Description = description;
                Value = value;
            }
        }

        /// <summary>
        /// Output of a host process run; both streams start empty rather than null, so callers can
        /// read them even when nothing was captured, and ExitCode defaults to 0.
        /// </summary>
        private class HostCommandResult
        {
            public int ExitCode;
            public string StdOut = string.Empty;
            public string StdErr = string.Empty;
        }

        /// <summary>
        /// Carries the same section, level, parent key and header title as LibraryBrowseState, so a
        /// match holds what is needed to describe where its item sits in the library.
        /// </summary>
        private class SearchMatch
        {
            public MovieLibraryItem Item;
            public string Section = string.Empty;
            public string Level = string.Empty;
            public string ParentKey = string.Empty;
            public string HeaderTitle = string.Empty;
        }

        /// <summary>
        /// Reply carrying "total" and "results". DataContract deserialization does not run field
        /// initializers, so a reply missing "results" yields a null list, not an empty one.
        /// </summary>
        [DataContract]
        private class SearchHostResponse
        {
            [DataMember(Name = "total")]
            public int Total;

            [DataMember(Name = "results")]
            public List<SearchHostResult> Results = new List<SearchHostResult>();
        }

        /// <summary>
        /// One search hit as sent in JSON; "parent_key" and "header_title" use snake_case keys
        /// mapped to the PascalCase fields.
        /// </summary>
        [DataContract]
        private class SearchHostResult
        {
            [DataMember(Name = "item")]
            public MovieLibraryItem Item;

            [DataMember(Name = "section")]
            public string Section = string.Empty;

            [DataMember(Name = "level")]
            public string Level = string.Empty;

            [DataMember(Name = "parent_key")]
            public string ParentKey = string.Empty;

            [DataMember(Name = "header_title")]
            public string HeaderTitle = string.Empty;
        }

        /// <summary>
        /// Settings persisted as JSON. Because deserialization skips initializers, a key absent
        /// from the file leaves its field at the type default, not the value written here; for
        /// example, a file without "navigation_sounds" reads as false.
        /// </summary>
        [DataContract]
        private class LocalConfig
        {
            [DataMember(Name = "media_paths", EmitDefaultValue = false)]
            public LocalMediaPaths MediaPaths = new LocalMediaPaths();

            /// <summary>
            /// Reuses LocalMediaPaths, so web roots carry the same five category slots as media
            /// paths.
            /// </summary>
            [DataMember(Name = "web_roots", EmitDefaultValue = false)]
            public LocalMediaPaths WebRoots = new LocalMediaPaths();

            [DataMember(Name = "musicbrainz_user_agent", EmitDefaultValue = false)]
            public string MusicBrainzUserAgent = "MediaCenterStandalone/1.0 (local-admin)";

            [DataMember(Name = "omdb_api_key", EmitDefaultValue = false)]
            public string OmdbApiKey = string.Empty;

            [DataMember(Name = "zip_code", EmitDefaultValue = false)]
            public string ZipCode = string.Empty;

            /// <summary>
            /// With EmitDefaultValue false, a false value is left out when writing, and reading the
            /// file back also gives false, so the round trip holds for bools.
            /// </summary>
            [DataMember(Name = "navigation_sounds", EmitDefaultValue = false)]
            public bool NavigationSounds = true;

            [DataMember(Name = "hide_cursor", EmitDefaultValue = false)]
            public bool HideCursor = false;

            [DataMember(Name = "media_controls_visible", EmitDefaultValue = false)]
            public bool MediaControlsVisible = false;

            [DataMember(Name = "music_screensaver", EmitDefaultValue = false)]
            public bool MusicScreensaver = true;

            [DataMember(Name = "screensaver_style", EmitDefaultValue = false)]
            public string ScreensaverStyle = "Photo Collage";

            /// <summary>
            /// Written only when non-zero; a file that omits it reads back as 0, not 20.
            /// </summary>
            [DataMember(Name = "screensaver_seconds", EmitDefaultValue = false)]
            public int ScreensaverSeconds = 20;
        }

        /// <summary>
        /// One folder string per category. Empty strings are still written, since only null counts
        /// as a string's default.
        /// </summary>
        [DataContract]
        private class LocalMediaPaths
        {
            [DataMember(Name = "audiobooks", EmitDefaultValue = false)]
            public string Audiobooks = string.Empty;

            [DataMember(Name = "movies", EmitDefaultValue = false)]
            public string Movies = string.Empty;

            [DataMember(Name = "music", EmitDefaultValue = false)]
            public string Music = string.Empty;

            [DataMember(Name = "photos", EmitDefaultValue = false)]
            public string Photos = string.Empty;

            [DataMember(Name = "tv", EmitDefaultValue = false)]
            public string Tv = string.Empty;
        }

        /// <summary>
        /// A total of 0 and a null list are both omitted on write under EmitDefaultValue false.
        /// </summary>
        [DataContract]
        private class BrowseLibraryResponse
        {
            [DataMember(Name = "total", EmitDefaultValue = false)]
            public int Total;

            [DataMember(Name = "items", EmitDefaultValue = false)]
            public List<MovieLibraryItem> Items = new List<MovieLibraryItem>();
        }

        /// <summary>
        /// Any library entry from browse or search replies. ItemType and ChildLevel describe the
        /// entry and what lies beneath it, and CollectionKey and ParentKey place it in the tree.
        /// </summary>
        [DataContract]
        private class MovieLibraryItem
        {
            [DataMember(Name = "item_type", EmitDefaultValue = false)]
            public string ItemType = string.Empty;

            [DataMember(Name = "child_level", EmitDefaultValue = false)]
            public string ChildLevel = string.Empty;

            [DataMember(Name = "collection_key", EmitDefaultValue = false)]
            public string CollectionKey = string.Empty;

            [DataMember(Name = "parent_key", EmitDefaultValue = false)]
            public string ParentKey = string.Empty;

            [DataMember(Name = "path", EmitDefaultValue = false)]
            public string Path = string.Empty;

            [DataMember(Name = "title", EmitDefaultValue = false)]
            public string Title = string.Empty;

            [DataMember(Name = "thumb", EmitDefaultValue = false)]
            public string Thumb = string.Empty;

            [DataMember(Name = "canonical_title", EmitDefaultValue = false)]
            public string CanonicalTitle = string.Empty;

            [DataMember(Name = "summary", EmitDefaultValue = false)]
            public string Summary = string.Empty;

            /// <summary>
            /// Kept as text exactly as received, so any arithmetic or sorting by year needs a parse
            /// first.
            /// </summary>
            [DataMember(Name = "year", EmitDefaultValue = false)]
            public string Year = string.Empty;

            /// <summary>
            /// Holds JSON text inside a JSON string, so reading the genres takes a second parse of
            /// this value.
            /// </summary>
            [DataMember(Name = "genres_json", EmitDefaultValue = false)]
            public string GenresJson = string.Empty;

            [DataMember(Name = "subtitle", EmitDefaultValue = false)]
            public string Subtitle = string.Empty;

            [DataMember(Name = "sort_title", EmitDefaultValue = false)]
            public string SortTitle = string.Empty;
        }

        /// <summary>
        /// Snapshot of a browse position: the library location fields plus SelectedIndex, the
        /// highlighted row at that location.
        /// </summary>
        private class LibraryBrowseState
        {
            public int SelectedIndex;
            public string Section = string.Empty;
            public string Level = string.Empty;
            public string ParentKey = string.Empty;
            public string HeaderTitle = string.Empty;
        }

        /// <summary>
        /// Places stays null when the reply has no "places" key.
        /// </summary>
        [DataContract]
        private class ZipLookupResponse
        {
            [DataMember(Name = "places", EmitDefaultValue = false)]
            public ZipPlace[] Places;
        }

        [DataContract]
        private class ZipPlace
        {
            /// <summary>
            /// JSON keys here contain spaces, which DataMember names allow, while the C# fields
            /// cannot.
            /// </summary>
            [DataMember(Name = "place name", EmitDefaultValue = false)]
            public string PlaceName;

            [DataMember(Name = "state abbreviation", EmitDefaultValue = false)]
            public string StateAbbreviation;

            /// <summary>
            /// Coordinates arrive as strings and must be parsed before they can be used as numbers.
            /// </summary>
            [DataMember(Name = "latitude", EmitDefaultValue = false)]
            public string Latitude;

            [DataMember(Name = "longitude", EmitDefaultValue = false)]
            public string Longitude;
        }

        /// <summary>
        /// Either part is null when its key is missing from the reply.
        /// </summary>
        [DataContract]
        private class OpenMeteoForecastResponse
        {
            [DataMember(Name = "current", EmitDefaultValue = false)]
            public OpenMeteoCurrent Current;

            [DataMember(Name = "daily", EmitDefaultValue = false)]
            public OpenMeteoDaily Daily;
        }

        [DataContract]
        private class OpenMeteoCurrent
        {
            [DataMember(Name = "temperature_2m", EmitDefaultValue = false)]
            public double Temperature2m;

            [DataMember(Name = "apparent_temperature", EmitDefaultValue = false)]
            public double ApparentTemperature;

            [DataMember(Name = "relative_humidity_2m", EmitDefaultValue = false)]
            public double RelativeHumidity2m;

            [DataMember(Name = "weather_code", EmitDefaultValue = false)]
            public int WeatherCode;

            /// <summary>
            /// Open-Meteo sends 1 for daytime and 0 for night.
            /// </summary>
            [DataMember(Name = "is_day", EmitDefaultValue = false)]
            public int IsDay;
        }

        /// <summary>
        /// Parallel arrays: entry i of WeatherCode and the two temperature arrays belongs to the
        /// date in Time[i].
        /// </summary>
        [DataContract]
        private class OpenMeteoDaily
        {
            [DataMember(Name = "time", EmitDefaultValue = false)]
            public string[] Time;

            [DataMember(Name = "weather_code", EmitDefaultValue = false)]
            public int[] WeatherCode;

            [DataMember(Name = "temperature_2m_max", EmitDefaultValue = false)]
            public double[] Temperature2mMax;

            [DataMember(Name = "temperature_2m_min", EmitDefaultValue = false)]
            public double[] Temperature2mMin;
        }

        /// <summary>
        /// Display-ready weather text; the defaults describe a not-yet-loaded state that already
        /// shows placeholders.
        /// </summary>
        private class WeatherSnapshot
        {
            public string LocationLabel = "WEATHER";
            public string FeelsAndHumidity = "Configure a ZIP code in Settings.";
            public string CurrentTemperature = "--";
            public string CurrentCondition = "UNAVAILABLE";
            public string CurrentIcon = "☁";
            public string Summary = "Weather data is not available yet.";
            /// <summary>
            /// Readonly guards only the reference; entries can still be added or removed.
            /// </summary>
            public readonly List<WeatherDay> Days = new List<WeatherDay>();

            /// <summary>
            /// Builds a placeholder snapshot showing the given message as Summary and "ZIP
            /// REQUIRED" in place of feels-like and humidity.
            /// </summary>
            public static WeatherSnapshot CreateFallback(string message)
            {
                var snapshot = new WeatherSnapshot
                {
                    LocationLabel = "WEATHER",
                    FeelsAndHumidity = "ZIP REQUIRED",
                    CurrentTemperature = "--",
                    CurrentCondition = "UNAVAILABLE",
                    CurrentIcon = "☁",
                    Summary = message
                };

                // The new snapshot starts with an empty list, so this adds exactly five
                // placeholder days.
                while (snapshot.Days.Count < 5)
                {
                    snapshot.Days.Add(new WeatherDay
                    {
                        Day = "--",
                        Icon = "☁",
                        Condition = "Unavailable",
                        High = "--",
                        Low = "--"
                    });
                }

                return snapshot;
            }
        }

        private class WeatherDay
        {
            public string Day = "--";
            public string Icon = "☁";
            public string Condition = "Unavailable";
            public string High = "--";
            public string Low = "--";
        }

        /// <summary>
        /// Per-element parameters for one screensaver visual; the flags choose which groups of
        /// fields apply to Element.
        /// </summary>
        private class ScreensaverVisualState
        {
            public FrameworkElement Element;
            public double BaseValue;
            public double Amplitude;
            public double Speed;
            public double Phase;
            public bool AnimateHeight;
            /// <summary>
            /// Used together with AnimateHeight to keep the element's bottom edge fixed while its
            /// height changes.
            /// </summary>
            public double AnchorBottom;
            /// <summary>
            /// When set, the element moves around a centre point using separate X and Y radii,
            /// which traces an ellipse whenever the two differ.
            /// </summary>
            public bool Orbital;
            public double OrbitCenterX;
            public double OrbitCenterY;
            public double OrbitRadiusX;
            public double OrbitRadiusY;
            /// <summary>
            /// MinOpacity and MaxOpacity bound the opacity range when this flag is set.
            /// </summary>
            public bool AnimateOpacity;
            public double MinOpacity;
            public double MaxOpacity;
            /// <summary>
            /// SpectrumIndex selects which spectrum value drives this element when either spectrum
            /// flag is set.
            /// </summary>
            public bool UseSpectrum;
            public bool UseSpectrumOpacity;
            public int SpectrumIndex;
            /// <summary>
            /// StartUtc and DurationSeconds record when this element's animation began and how long
            /// it runs.
            /// </summary>
            public DateTime StartUtc;
            public double DurationSeconds;
            public ScaleTransform ScaleTransform;
        }
    }
}
