/*
 * Drives the movie and photo screens and all media playback in the main window. Key presses on the
 * Movies screen go first to an open playback or details overlay, then to the letter jump bar, then
 * to a grid of movie tiles. Video plays in a MediaElement. Audio plays through an NAudio chain:
 * file reader, channel fix-up, volume, equalizer, spectrum tap, then a WaveOutEvent output. Both
 * kinds share one active playlist, index, section, paused flag and volume, and every play call
 * resets that state through StopActiveMedia before building its own. A dispatcher timer polls the
 * progress bar, and helpers load the movie list from a host process and size library tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MediaCenter.Wpf {
    public partial class MainWindow : Window {
        /// <summary>
        /// Scans _movieItems in list order and selects the first item whose jump label equals
        /// label, ignoring case, so list order decides where a letter lands. A match also takes
        /// focus off the jump bar. With no match, selection and jump bar focus stay as they were
        /// and no sound plays.
        /// </summary>
        private void JumpToMovieGroup(string label) {
            if (_movieItems.Count == 0) return;

            int firstMatch = -1;
            for (var i = 0; i < _movieItems.Count; i++) {
                var groupLabel = GetMovieJumpLabel(_movieItems[i]);
                if (string.Equals(groupLabel, label, StringComparison.OrdinalIgnoreCase)) {
                    firstMatch = i;
                    break;
                }
            }

            if (firstMatch < 0) return;

            _movieSelectedIndex = firstMatch;
            _movieJumpBarFocused = false;
            UpdateMovieSelectionVisuals();
            PlaySoundFile(_moveSoundPath, "move", 420);
        }

        /// <summary>
        /// Uses CanonicalTitle, or Title when that is blank, and returns its first character
        /// uppercased if it is A to Z, else "#". Examples: "alien" gives "A"; " 12 Angry Men" trims
        /// to "12 Angry Men" and gives "#". Accented letters fall outside A to Z and also give "#",
        /// as do a null item and a blank title.
        /// </summary>
        private static string GetMovieJumpLabel(MovieLibraryItem item) {
            var sortTitle = item == null ? "" : item.CanonicalTitle ?? "";
            if (string.IsNullOrWhiteSpace(sortTitle)) {
                sortTitle = item == null ? "" : item.Title ?? "";
            }

            var trimmed = (sortTitle ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) return "#";

            var first = char.ToUpperInvariant(trimmed[0]);
            if (first >= 'A' && first <= 'Z') return first.ToString();
            return "#";
        }

        /// <summary>
        /// Needs a valid selection and an existing overlay. The overlay is filled before it is made
        /// visible, so it appears showing the current movie.
        /// </summary>
        private void ShowMovieDetailsOverlay() {
            if (_movieSelectedIndex < 0 || _movieSelectedIndex >= _movieItems.Count || _movieDetailsOverlay == null) {
                return;
            }

            PopulateMovieDetailsOverlay();
            _movieDetailsOverlay.Visibility = Visibility.Visible;
            _breadcrumbText.Text = "MEDIA CENTER > MOVIES > DETAILS";
        }

        private void HideMovieDetailsOverlay() {
            if (_movieDetailsOverlay != null) {
                _movieDetailsOverlay.Visibility = Visibility.Collapsed;
            }

            // Resets the breadcrumb to the current screen even when no overlay exists.
            UpdateActiveScreenBreadcrumb();
        }

        /// <summary>
        /// Shows the library's photo at index full screen. The viewer reuses the library selection
        /// as its position, so the rail behind it follows.
        /// </summary>
        private void ShowPhotoViewer(int index) {
            if (_photoViewerOverlay == null || index < 0 || index >= _libraryItems.Count) return;

            // StepPhotoViewer reads this selection as the viewer's current position.
            _librarySelectedIndex = index;
            var item = _libraryItems[index];
            // The original file first; its cached thumbnail stands in when it cannot be read.
            _photoViewerImage.Source = LoadMediaCenterImage(item.Path) ?? LoadMediaCenterImage(item.Thumb);
            // A missing image only sets the status text. The viewer still opens, with an empty
            // image.
            if (_photoViewerImage.Source == null) {
                _statusText.Text = "Photo not found: " + item.Path;
            }
            // The position is shown 1-based: index 0 in a list of 5 reads "(1 of 5)".
            _photoViewerCaption.Text = GetMovieDisplayTitle(item) + "  (" + (index + 1) + " of " + _libraryItems.Count + ")";
            EnsureScreenOverlayChildren();
            _photoViewerOverlay.Visibility = Visibility.Visible;
            _breadcrumbText.Text = "MEDIA CENTER > PHOTOS > VIEWER";
            UpdateLibrarySelectionVisuals();
        }

        /// <summary>
        /// Safe to call when the viewer is not showing; it plays no sound, because opening a
        /// screen and going home call it too.
        /// </summary>
        private void HidePhotoViewer() {
            if (_photoViewerOverlay == null) return;

            _photoViewerOverlay.Visibility = Visibility.Collapsed;
            // Drops the reference to the shown image while the viewer is hidden.
            _photoViewerImage.Source = null;
            UpdateActiveScreenBreadcrumb();
        }

        /// <summary>
        /// Steps stop at either end of the list, as in the movie details overlay.
        /// </summary>
        private void StepPhotoViewer(int direction) {
            // Going from index 0 with direction -1 gives -1, so nothing changes and no sound
            // plays.
            var next = _librarySelectedIndex + direction;
            if (next < 0 || next >= _libraryItems.Count) return;

            ShowPhotoViewer(next);
            PlaySoundFile(_moveSoundPath, "move", 420);
        }

        /// <summary>
        /// Returns true when the key was handled. The first matching layer wins: playback overlay,
        /// details overlay, jump bar, then the tile grid. While video is showing, only Enter or
        /// Space is taken, and it stops playback. Other keys return false so the caller can still
        /// handle them.
        /// </summary>
        private bool HandleMoviesScreenKey(KeyEventArgs e) {
            if (_moviePlaybackOverlay != null && _moviePlaybackOverlay.Visibility == Visibility.Visible) {
                if (e.Key == Key.Enter || e.Key == Key.Space) {
                    StopMoviePlayback();
                    return true;
                }

                return false;
            }

            if (_movieDetailsOverlay != null && _movieDetailsOverlay.Visibility == Visibility.Visible) {
                if (e.Key == Key.Enter || e.Key == Key.Space) {
                    PlaySelectedMovie();
                    return true;
                }

                if (e.Key == Key.Back || e.Key == Key.Escape) {
                    HideMovieDetailsOverlay();
                    return true;
                }

                // In details, Left and Right step one movie at a time through the whole list, stop
                // at either end, and refill the overlay in place.
                if (e.Key == Key.Left && _movieSelectedIndex > 0) {
                    _movieSelectedIndex--;
                    PopulateMovieDetailsOverlay();
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                if (e.Key == Key.Right && _movieSelectedIndex < _movieItems.Count - 1) {
                    _movieSelectedIndex++;
                    PopulateMovieDetailsOverlay();
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                return false;
            }

            // With no movies, neither the jump bar nor the grid handles any key.
            if (_movieItems.Count == 0) return false;

            if (_movieJumpBarFocused) {
                if (e.Key == Key.Left && _movieJumpIndex > 0) {
                    _movieJumpIndex--;
                    UpdateMovieJumpBarVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                if (e.Key == Key.Right && _movieJumpIndex < _movieJumpBorders.Count - 1) {
                    _movieJumpIndex++;
                    UpdateMovieJumpBarVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                if (e.Key == Key.Enter || e.Key == Key.Space) {
                    // Maps the bar position to a label: 0 gives "#", 1 gives "A", and 3 gives 'A'
                    // + 2, which is "C". This is the inverse of GetJumpIndexForMovie.
                    var label = _movieJumpIndex == 0 ? "#" : ((char)('A' + (_movieJumpIndex - 1))).ToString();
                    JumpToMovieGroup(label);
                    return true;
                }

                // Down returns to the grid, and selects the first movie if nothing was selected.
                if (e.Key == Key.Down) {
                    _movieJumpBarFocused = false;
                    UpdateMovieJumpBarVisuals();
                    if (_movieSelectedIndex < 0 && _movieItems.Count > 0) {
                        _movieSelectedIndex = 0;
                        UpdateMovieSelectionVisuals();
                    }
                    return true;
                }

                return false;
            }

            // The grid is treated as columns of `columns` items stacked vertically, with at least
            // 1 to keep the modulo and division defined. Index i sits in column i / columns at row
            // i % columns. Left and Right therefore jump by `columns`, and Up and Down move by
            // one.
            var columns = Math.Max(1, _movieRailRows);

            if (e.Key == Key.Left) {
                // With columns = 3, selection 4 moves to 1. From 1, the result 1 - 3 is negative,
                // so the key is not handled.
                if (_movieSelectedIndex - columns >= 0) {
                    _movieSelectedIndex -= columns;
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                return false;
            }

            if (e.Key == Key.Right) {
                // With 8 movies and columns = 3, 4 moves to 7. From 5 the target 8 is out of range
                // and the key is not handled.
                if (_movieSelectedIndex + columns < _movieItems.Count) {
                    _movieSelectedIndex += columns;
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                return false;
            }

            if (e.Key == Key.Up) {
                // Up from a top-row item (i % columns == 0) moves focus to the jump bar at that
                // movie's letter. The index is clamped to the number of bar entries.
                if (_movieSelectedIndex % columns > 0) {
                    _movieSelectedIndex--;
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                _movieJumpBarFocused = true;
                _movieJumpIndex = Math.Max(0, Math.Min(_movieJumpBorders.Count - 1, GetJumpIndexForMovie(_movieItems[_movieSelectedIndex])));
                UpdateMovieJumpBarVisuals();
                return true;
            }

            if (e.Key == Key.Down) {
                // Down moves only when the next index exists and sits in the same column. With
                // columns = 3, index 2 is at row 2, so it stays put.
                if (_movieSelectedIndex % columns < columns - 1 && _movieSelectedIndex + 1 < _movieItems.Count
                    && (_movieSelectedIndex + 1) / columns == _movieSelectedIndex / columns) {
                    _movieSelectedIndex++;
                    UpdateMovieSelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                return false;
            }

            if (e.Key == Key.Enter || e.Key == Key.Space) {
                ShowMovieDetailsOverlay();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps "#" to 0 and "A" to "Z" to 1 to 26. GetMovieJumpLabel returns only those labels, so
        /// the result is in 0 to 26.
        /// </summary>
        private static int GetJumpIndexForMovie(MovieLibraryItem item) {
            var label = GetMovieJumpLabel(item);
            if (label == "#") return 0;
            return char.ToUpperInvariant(label[0]) - 'A' + 1;
        }

        /// <summary>
        /// Plays the selected movie full screen as a one-item playlist, after closing the details
        /// overlay.
        /// </summary>
        private void PlaySelectedMovie() {
            if (_movieItems.Count == 0 || _movieSelectedIndex < 0 || _movieSelectedIndex >= _movieItems.Count) return;

            HideMovieDetailsOverlay();
            PlayVideoItem(_movieItems[_movieSelectedIndex], true);
        }

        /// <summary>
        /// Passing false keeps "Playback stopped." out of the status bar; the selected movie's name
        /// is shown there instead.
        /// </summary>
        private void StopMoviePlayback() {
            StopActiveMedia(false);
            UpdateActiveScreenBreadcrumb();
            if (_movieItems.Count > 0 && _movieSelectedIndex >= 0 && _movieSelectedIndex < _movieItems.Count) {
                _statusText.Text = GetMovieDisplayTitle(_movieItems[_movieSelectedIndex]) + " selected.";
            }
        }

        /// <summary>
        /// If the file is missing, the method logs, sets the status and returns before
        /// StopActiveMedia, so whatever is playing keeps playing. Otherwise the playlist is the
        /// override or just this item. A playlistIndex that is negative or too large becomes 0: an
        /// index of 7 in a 5-item list starts at 0.
        /// </summary>
        private void PlayVideoItem(MovieLibraryItem item, bool showOverlay, IList<MovieLibraryItem> playlistOverride = null, int playlistIndex = -1) {
            if (item == null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path)) {
                AppendUiLog("video file missing: " + (item == null ? "" : item.Path));
                _statusText.Text = "Media file not found: " + (item == null ? "" : item.Path);
                return;
            }

            // Stopping first tears down any audio engine and clears the active playlist before the
            // video's own playlist is built. Callers may pass that playlist as the override, so it
            // is copied before the stop.
            playlistOverride = playlistOverride == null ? null : new List<MovieLibraryItem>(playlistOverride);
            StopActiveMedia(false);

            try {
                EnsureScreenOverlayChildren();
                HideMovieDetailsOverlay();
                _moviePlayer.Stop();
                _moviePlayer.Source = null;
                _moviePlayer.Volume = _mediaVolume;
                _moviePlaybackOverlay.Visibility = showOverlay ? Visibility.Visible : Visibility.Collapsed;
                // Puts the overlay above siblings in the same panel that have a lower ZIndex.
                Panel.SetZIndex(_moviePlaybackOverlay, 200);
                _activePlaybackSection = "video";
                _activePlaylistItems.Clear();
                _activePlaylistItems.AddRange(playlistOverride ?? new[] { item });
                _activePlaylistIndex = playlistIndex >= 0 ? playlistIndex : 0;
                if (_activePlaylistIndex < 0 || _activePlaylistIndex >= _activePlaylistItems.Count) {
                    _activePlaylistIndex = 0;
                }
                _mediaIsPaused = false;
                _playbackChromeVisible = true;
                _videoPlaybackChromeHidden = false;
                // Uses the year as the subtitle, or the current screen name when the year is
                // blank.
                UpdateNowPlaying(item, string.IsNullOrWhiteSpace(item.Year) ? _currentScreen : item.Year);
                RebuildQueueDrawerItems();
                StartMediaProgressTimer();
                UpdateMediaControlGlyph();
                var mediaUri = CreateMediaFileUri(item.Path);
                AppendUiLog("video play requested: path=\"" + item.Path + "\" uri=\"" + mediaUri + "\" exists=" + File.Exists(item.Path));
                _moviePlayer.Source = mediaUri;
                _statusText.Text = "Loading video: " + GetMovieDisplayTitle(item) + " (" + mediaUri.Scheme + ")";
                // Play runs later, at Background priority, after the new Source and pending
                // higher-priority dispatcher work are processed. It has its own try/catch because
                // the outer one has already exited by the time it runs.
                this.Dispatcher.BeginInvoke(new Action(delegate {
                    try {
                        AppendUiLog("video play invoked: " + (_moviePlayer.Source == null ? "" : _moviePlayer.Source.ToString()));
                        _moviePlayer.Play();
                    } catch (Exception ex) {
                        AppendUiLog("video play exception: " + ex);
                        _statusText.Text = "Video playback failed: " + ex.Message;
                    }
                }), DispatcherPriority.Background);
            } catch (Exception ex) {
                AppendUiLog("video setup exception: " + ex);
                _statusText.Text = "Video playback failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Paths starting with a double backslash (UNC) go straight into the Uri. Any other path is
        /// first made absolute with Path.GetFullPath against the process's current directory. A
        /// blank path throws.
        /// </summary>
        private static Uri CreateMediaFileUri(string path) {
            var trimmed = (path ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) {
                throw new InvalidOperationException("Media path is empty.");
            }

            if (trimmed.StartsWith(@"\\", StringComparison.Ordinal)) {
                return new Uri(trimmed, UriKind.Absolute);
            }

            return new Uri(Path.GetFullPath(trimmed), UriKind.Absolute);
        }

        /// <summary>
        /// A missing file returns before anything stops, as in PlayVideoItem. The default playlist
        /// is the whole current library list, started at the library selection. An index out of
        /// range becomes 0.
        /// </summary>
        private void PlayAudioItem(MovieLibraryItem item, string section, IList<MovieLibraryItem> playlistOverride = null, int playlistIndex = -1) {
            if (item == null || string.IsNullOrWhiteSpace(item.Path) || !File.Exists(item.Path)) {
                AppendUiLog("audio file missing: " + (item == null ? "" : item.Path));
                _statusText.Text = "Audio file not found: " + (item == null ? "" : item.Path);
                return;
            }

            // StopActiveMedia clears the active playlist, which callers may pass as the override.
            playlistOverride = playlistOverride == null ? null : new List<MovieLibraryItem>(playlistOverride);
            StopActiveMedia(false);

            try {
                _activePlaybackSection = section;
                _activePlaylistItems.Clear();
                // AddRange copies the item references now, so later changes to _libraryItems do
                // not alter the active playlist.
                _activePlaylistItems.AddRange(playlistOverride ?? _libraryItems);
                _activePlaylistIndex = playlistIndex >= 0 ? playlistIndex : _librarySelectedIndex;
                if (_activePlaylistIndex < 0 || _activePlaylistIndex >= _activePlaylistItems.Count) {
                    _activePlaylistIndex = 0;
                }
                _playbackChromeVisible = true;
                _videoPlaybackChromeHidden = false;
                // Only the exact section string "AUDIOBOOKS" gets the "Audiobook" subtitle; any
                // other section shows "Music".
                UpdateNowPlaying(item, section == "AUDIOBOOKS" ? "Audiobook" : "Music");
                RebuildQueueDrawerItems();
                AppendUiLog("audio play requested: path=\"" + item.Path + "\" exists=" + File.Exists(item.Path));
                // The reader and provider chain are built before the output. A file the reader
                // cannot open throws into the catch before any output exists. The stop handler is
                // attached, and Init called, before Play, as WaveOutEvent needs Init before Play.
                var source = CreateAudioPlaybackSource(item.Path);
                _audioOutput = new WaveOutEvent();
                _audioOutput.PlaybackStopped += HandleAudioPlaybackStopped;
                _audioOutput.Init(source.ToWaveProvider());
                ApplyPlaybackChromeState();
                RestartScreensaverTimer();
                _mediaIsPaused = false;
                StartMediaProgressTimer();
                UpdateMediaControlGlyph();
                _audioOutput.Play();
                _statusText.Text = "Playing " + GetMovieDisplayTitle(item) + ".";
            } catch (Exception ex) {
                AppendUiLog("audio setup exception: " + ex);
                _statusText.Text = "Audio playback failed: " + ex.Message;
            }
        }

        private void PlayCurrentLibraryCollection(string section) {
            if (_libraryItems.Count == 0) return;
            // Always starts at the first item, ignoring the current library selection.
            PlayAudioItem(_libraryItems[0], section, _libraryItems, 0);
        }

        private void PlayCurrentVideoCollection() {
            if (_libraryItems.Count == 0) return;
            PlayVideoItem(_libraryItems[0], true, _libraryItems, 0);
        }

        /// <summary>
        /// Appends the current library list to the active playlist without starting playback or
        /// moving the index. The list is cleared first only when the section differs, ignoring
        /// case. Queueing the same collection twice adds every item twice.
        /// </summary>
        private void QueueCurrentLibraryCollection(string section) {
            if (_libraryItems.Count == 0) return;
            if (!string.Equals(_activePlaybackSection, section, StringComparison.OrdinalIgnoreCase)) {
                _activePlaylistItems.Clear();
            }
            _activePlaybackSection = section;
            _activePlaylistItems.AddRange(_libraryItems);
            RebuildQueueDrawerItems();
            _statusText.Text = "Added " + _libraryItems.Count + " item(s) to queue.";
        }

        /// <summary>
        /// Each button's index is the list count before it is added, so it matches its position in
        /// _libraryDetailActionButtons. The hover handler reads _libraryDetailMode when the event
        /// fires, not when the button is registered.
        /// </summary>
        private void RegisterLibraryDetailActionButton(Border button) {
            if (button == null) return;
            var actionIndex = _libraryDetailActionButtons.Count;
            button.MouseEnter += delegate { MarkMouseInput(); SetLibraryDetailActionIndex(_libraryDetailMode, actionIndex); };
            button.MouseLeftButtonUp += delegate { MarkMouseInput(); HandleLibraryDetailAction(true); };
            _libraryDetailActionButtons.Add(button);
        }

        /// <summary>
        /// Hover focus for a detail page's action button; a hover on a page that is gone, or on a
        /// stale button, is ignored.
        /// </summary>
        private void SetLibraryDetailActionIndex(string mode, int index) {
            if (string.IsNullOrEmpty(mode) || index < 0 || index >= _libraryDetailActionButtons.Count) return;

            _libraryDetailActionsFocused = true;
            _libraryDetailActionIndex = index;
            UpdateLibraryDetailActionVisuals();
        }

        /// <summary>
        /// Focus and feedback only: each button's own click handler, added after this one, runs
        /// its action, so the action runs once per click or Enter.
        /// </summary>
        private void HandleLibraryDetailAction(bool confirm) {
            if (string.IsNullOrEmpty(_libraryDetailMode) || _libraryDetailActionIndex < 0 || _libraryDetailActionIndex >= _libraryDetailActionButtons.Count) return;

            _libraryDetailActionsFocused = true;
            UpdateLibraryDetailActionVisuals();
            if (confirm) PlaySoundFile(_selectSoundPath, "select", 560);
        }

        private void UpdateActiveScreenBreadcrumb() {
            if (_breadcrumbText == null) return;
            // Builds the breadcrumb from the current screen name alone, dropping any overlay
            // suffix.
            _breadcrumbText.Text = "MEDIA CENTER > " + _currentScreen;
        }

        /// <summary>
        /// Receives levels from the spectrum provider and copies as many as both arrays hold. Extra
        /// levels are dropped, and slots beyond a short array keep their old values.
        /// </summary>
        private void UpdateAudioSpectrumLevels(float[] levels) {
            if (levels == null) return;

            var count = Math.Min(_audioSpectrumLevels.Length, levels.Length);
            for (var i = 0; i < count; i++) {
                _audioSpectrumLevels[i] = levels[i];
            }
        }

        /// <summary>
        /// Mono is duplicated to stereo. Sources with more than two channels keep only input
        /// channels 0 and 1, as left and right. Stereo passes through. The volume, equalizer and
        /// spectrum stages are kept in fields so SetVolume can change the volume live and the
        /// dispose method can release them. The equalizer reads _eqBandValues through a lambda, so
        /// band changes apply while playing.
        /// </summary>
        private ISampleProvider CreateAudioPlaybackSource(string path) {
            _audioReader = new MediaFoundationReader(path);
            ISampleProvider source = _audioReader.ToSampleProvider();

            if (source.WaveFormat.Channels == 1) {
                source = new MonoToStereoSampleProvider(source);
            } else if (source.WaveFormat.Channels > 2) {
                var multiplexer = new MultiplexingSampleProvider(new[] { source }, 2);
                multiplexer.ConnectInputToOutput(0, 0);
                multiplexer.ConnectInputToOutput(1, 1);
                source = multiplexer;
            }

            _audioVolumeProvider = new VolumeSampleProvider(source) { Volume = (float)_mediaVolume };
            _audioEqProvider = new EqualizerSampleProvider(_audioVolumeProvider, () => _eqBandValues);
            _audioSpectrumProvider = new SpectrumSampleProvider(_audioEqProvider, UpdateAudioSpectrumLevels, 2048, 32);
            return _audioSpectrumProvider;
        }

        private void DisposeAudioPlaybackEngine() {
            if (_audioOutput != null) {
                try {
                    // Set before Stop so the stop event that Stop raises is treated as a manual
                    // stop rather than a track that ended.
                    _manualAudioStop = true;
                    _audioOutput.Stop();
                } catch { }
                try {
                    _audioOutput.PlaybackStopped -= HandleAudioPlaybackStopped;
                    _audioOutput.Dispose();
                } catch { }
                _audioOutput = null;
                // With the handler detached the stop event seldom arrives to clear the flag, and a
                // flag left set would swallow the next track's natural end. A late event finds no
                // finished reader and does not advance.
                _manualAudioStop = false;
            }

            if (_audioReader != null) {
                try {
                    _audioReader.Dispose();
                } catch { }
                _audioReader = null;
            }

            _audioVolumeProvider = null;
            _audioEqProvider = null;
            _audioSpectrumProvider = null;
            // Zeroes the spectrum levels so nothing is left showing from the last track.
            Array.Clear(_audioSpectrumLevels, 0, _audioSpectrumLevels.Length);
        }

        /// <summary>
        /// NAudio may raise this off the UI thread, so the work is marshalled to the dispatcher,
        /// where AudioPlaybackStoppedHandler handles it: an error stops everything, and only a track that
        /// played to its end advances the playlist.
        /// </summary>
        private void HandleAudioPlaybackStopped(object sender, StoppedEventArgs e) {
            this.Dispatcher.BeginInvoke(new Action(new AudioPlaybackStoppedHandler { window = this, e = e }.Handle), DispatcherPriority.Background);
        }

        /// <summary>
        /// Puts every piece of playback state and the now-playing UI back to idle. Each play call
        /// runs it first with updateStatus false, so the status line is left for the caller.
        /// </summary>
        private void StopActiveMedia(bool updateStatus = true) {
            DisposeAudioPlaybackEngine();
            if (_moviePlayer != null) {
                try {
                    _moviePlayer.Stop();
                    _moviePlayer.Source = null;
                } catch { }
            }
            if (_moviePlaybackOverlay != null) {
                _moviePlaybackOverlay.Visibility = Visibility.Collapsed;
            }
            _activePlaybackSection = string.Empty;
            _activePlaylistItems.Clear();
            _activePlaylistIndex = -1;
            _mediaIsPaused = false;
            _playbackChromeVisible = false;
            _videoPlaybackChromeHidden = false;
            HideQueueDrawer(false);
            HideScreensaverOverlay();
            StopMediaProgressTimer();
            _mediaControlsTitle.Text = "Nothing Playing";
            _mediaControlsSubtitle.Text = "Select media to begin playback";
            _mediaCurrentTimeText.Text = "0:00";
            _mediaTotalTimeText.Text = "0:00";
            if (_mediaProgressFill != null) _mediaProgressFill.Width = 0;
            RebuildQueueDrawerItems();
            UpdateMediaControlGlyph();
            ApplyPlaybackChromeState();
            if (updateStatus) {
                _statusText.Text = "Playback stopped.";
            }
        }

        /// <summary>
        /// Audio takes precedence when an output and reader exist; otherwise video is toggled if it
        /// has a Source. With neither, nothing changes, including the paused flag.
        /// </summary>
        private void TogglePlayPause() {
            if (_audioOutput != null && _audioReader != null) {
                if (_mediaIsPaused) _audioOutput.Play(); else _audioOutput.Pause();
                _mediaIsPaused = !_mediaIsPaused;
                UpdateMediaControlGlyph();
                return;
            }
            if (_moviePlayer != null && _moviePlayer.Source != null) {
                if (_mediaIsPaused) _moviePlayer.Play(); else _moviePlayer.Pause();
                _mediaIsPaused = !_mediaIsPaused;
                UpdateMediaControlGlyph();
            }
        }

        /// <summary>
        /// Moving past either end stops everything and shows "Playback stopped.": with 3 items at
        /// index 2, +1 gives 3 and stops. The active list itself is passed as the override, which
        /// is why the play methods copy it before StopActiveMedia clears it. Only the section
        /// "video", ignoring case, replays as video; any other section plays as audio.
        /// </summary>
        private void AdvancePlaylist(int direction) {
            if (_activePlaylistItems.Count == 0) return;

            var nextIndex = _activePlaylistIndex + direction;
            if (nextIndex < 0 || nextIndex >= _activePlaylistItems.Count) {
                StopActiveMedia(true);
                return;
            }

            _activePlaylistIndex = nextIndex;
            RebuildQueueDrawerItems();
            if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase)) {
                PlayVideoItem(_activePlaylistItems[_activePlaylistIndex], true, _activePlaylistItems, _activePlaylistIndex);
            } else {
                PlayAudioItem(_activePlaylistItems[_activePlaylistIndex], _activePlaybackSection, _activePlaylistItems, _activePlaylistIndex);
            }
        }

        private void UpdateNowPlaying(MovieLibraryItem item, string subtitle) {
            _mediaControlsTitle.Text = GetMovieDisplayTitle(item);
            _mediaControlsSubtitle.Text = subtitle;
            UpdateMediaControlsVisibility();
        }

        /// <summary>
        /// The timer is created once and reused. Stopping and then starting it restarts the
        /// interval, so the first tick comes a full 400 ms after each call.
        /// </summary>
        private void StartMediaProgressTimer() {
            if (_mediaProgressTimer == null) {
                _mediaProgressTimer = new DispatcherTimer();
                _mediaProgressTimer.Interval = TimeSpan.FromMilliseconds(400);
                _mediaProgressTimer.Tick += (s, e) => UpdateMediaProgress();
            }
            _mediaProgressTimer.Stop();
            _mediaProgressTimer.Start();
        }

        private void StopMediaProgressTimer() {
            if (_mediaProgressTimer != null) {
                _mediaProgressTimer.Stop();
            }
        }

        /// <summary>
        /// Audio is checked first; video is used only when no audio reader exists. The fill is
        /// width × current / total, clamped to 0 through width, with the total floored at 1 second
        /// so it never divides by zero. If the parent Grid has no width yet, 560 is used. For
        /// example, 30 s of 120 s at width 560 gives 140. If the parent is not a Grid, only the
        /// time texts change.
        /// </summary>
        private void UpdateMediaProgress() {
            if (_audioReader != null) {
                var total = _audioReader.TotalTime;
                var current = _audioReader.CurrentTime;
                _mediaCurrentTimeText.Text = FormatDuration(current);
                _mediaTotalTimeText.Text = FormatDuration(total);
                if (_mediaProgressFill != null) {
                    var parent = _mediaProgressFill.Parent as System.Windows.Controls.Grid;
                    if (parent != null) {
                        var width = Math.Max(0, parent.ActualWidth);
                        if (width <= 0) width = 560d;
                        _mediaProgressFill.Width = Math.Max(0d, Math.Min(width, width * current.TotalSeconds / Math.Max(1d, total.TotalSeconds)));
                    }
                }
                return;
            }

            MediaElement activePlayer = null;
            if (_moviePlayer != null && _moviePlayer.Source != null) {
                activePlayer = _moviePlayer;
            }
            // Before the video opens, NaturalDuration has no TimeSpan, so the texts and bar stay
            // as they are.
            if (activePlayer == null || !activePlayer.NaturalDuration.HasTimeSpan) {
                return;
            }

            var totalVideo = activePlayer.NaturalDuration.TimeSpan;
            var currentVideo = activePlayer.Position;
            _mediaCurrentTimeText.Text = FormatDuration(currentVideo);
            _mediaTotalTimeText.Text = FormatDuration(totalVideo);
            var videoWidth = 0d;
            if (_mediaProgressFill != null) {
                var parent = _mediaProgressFill.Parent as System.Windows.Controls.Grid;
                if (parent != null) {
                    videoWidth = Math.Max(0, parent.ActualWidth);
                    if (videoWidth <= 0) videoWidth = 560d;
                    _mediaProgressFill.Width = Math.Max(0d, Math.Min(videoWidth, videoWidth * currentVideo.TotalSeconds / Math.Max(1d, totalVideo.TotalSeconds)));
                }
            }
        }

        /// <summary>
        /// Expects the button's child to be a Grid whose last child is a Viewbox holding a
        /// TextBlock; any other shape leaves the glyph unchanged. The paused state shows one glyph
        /// and the playing state the other.
        /// </summary>
        private void UpdateMediaControlGlyph() {
            if (_mediaPlayPauseButton == null) return;

            var container = _mediaPlayPauseButton.Child as System.Windows.Controls.Grid;
            var glyphWrapper = container == null || container.Children.Count == 0 ? null : container.Children[container.Children.Count - 1] as System.Windows.Controls.Viewbox;
            var text = glyphWrapper == null ? null : glyphWrapper.Child as TextBlock;
            if (text == null) return;

            text.Text = _mediaIsPaused ? "\uE768" : "\uE769";
        }

        private void AdjustVolume(double delta) {
            SetVolume(_mediaVolume + delta);
        }

        /// <summary>
        /// Clamps to 0 through 1, so 1.2 becomes 1 and -0.1 becomes 0. The value is pushed to every
        /// live output. It is kept in _mediaVolume, which the next play reads.
        /// </summary>
        private void SetVolume(double value) {
            _mediaVolume = Math.Max(0d, Math.Min(1d, value));
            if (_audioVolumeProvider != null) _audioVolumeProvider.Volume = (float)_mediaVolume;
            if (_audioPlayer != null) _audioPlayer.Volume = _mediaVolume;
            if (_moviePlayer != null) _moviePlayer.Volume = _mediaVolume;
            UpdateVolumeVisual();
        }

        private void UpdateVolumeVisual() {
            if (_mediaVolumeFill == null || _mediaVolumeThumb == null) return;
            // At volume 0.5 the fill is 46 wide and the thumb's left margin is 34. At 0.1 the fill
            // is 9.2 and the margin is clamped to 0.
            var fillWidth = 92d * _mediaVolume;
            _mediaVolumeFill.Width = fillWidth;
            _mediaVolumeThumb.Margin = new Thickness(Math.Max(0, fillWidth - 12), 0, 0, 0);
        }

        /// <summary>
        /// One hour or more gives "1:02:05"; less gives "4:07". Minutes are not zero-padded in the
        /// short form.
        /// </summary>
        private static string FormatDuration(TimeSpan span) {
            if (span.TotalHours >= 1) {
                return span.ToString("h\\:mm\\:ss");
            }
            return span.ToString("m\\:ss");
        }

        /// <summary>
        /// Runs the host "list movies" command. A non-zero exit or empty output returns an empty
        /// list, with the error text or a generic message in the status bar. The output is
        /// sanitized and then read as JSON. A parse failure also returns an empty list, so the
        /// result is never null.
        /// </summary>
        private List<MovieLibraryItem> LoadMoviesFromHost() {
            var result = RunHostProcess("list movies");
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut)) {
                AppendUiLog("movies list failed: exit=" + result.ExitCode + " stderr=" + (result.StdErr ?? "").Trim());
                _statusText.Text = string.IsNullOrWhiteSpace(result.StdErr) ? "Unable to load Movies." : result.StdErr;
                return new List<MovieLibraryItem>();
            }

            try {
                var ser = CreateBrowseSerializer();
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(SanitizeHostJson(result.StdOut)))) {
                    var parsed = ser.ReadObject(stream) as BrowseLibraryResponse;
                    AppendUiLog("movies list parsed: count=" + (parsed != null && parsed.Items != null ? parsed.Items.Count : 0));
                    return parsed != null && parsed.Items != null ? parsed.Items : new List<MovieLibraryItem>();
                }
            } catch (Exception ex) {
                AppendUiLog("movies list parse failed: " + ex);
                _statusText.Text = "Movies response parsing failed: " + ex.Message;
                return new List<MovieLibraryItem>();
            }
        }

        private Brush CreateMoviePosterBrush(string thumbPath) {
            // Tries the item's thumbnail, then a fallback DVD image, then a faint translucent
            // white brush. UniformToFill fills the tile and crops whatever overflows.
            var source = LoadMediaCenterImage(thumbPath) ?? LoadMediaCenterImage("/MediaCenter/images/fallback/DVD.jpg");
            if (source == null) {
                return new SolidColorBrush(Color.FromArgb(42, 255, 255, 255));
            }

            return new ImageBrush(source) { Stretch = Stretch.UniformToFill };
        }

        /// <summary>
        /// True when there is no thumbnail, or when its path contains a "fallback" folder in either
        /// slash style, so generic art gets the title drawn on top.
        /// </summary>
        private bool ShouldOverlayFallbackTitle(MovieLibraryItem item) {
            if (item == null || string.IsNullOrWhiteSpace(item.Thumb)) {
                return true;
            }

            return item.Thumb.IndexOf("/fallback/", StringComparison.OrdinalIgnoreCase) >= 0
                || item.Thumb.IndexOf("\\fallback\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// MUSIC and PHOTOS tiles, matched ignoring case, are 168 × 168; every other section gets
        /// 138 × 242. Tile height and margin use the same section test.
        /// </summary>
        private double GetLibraryTileWidth(string section) {
            if (string.Equals(section, "MUSIC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, "PHOTOS", StringComparison.OrdinalIgnoreCase)) {
                return 168d;
            }

            return 138d;
        }

        private double GetLibraryTileHeight(string section) {
            if (string.Equals(section, "MUSIC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, "PHOTOS", StringComparison.OrdinalIgnoreCase)) {
                return 168d;
            }

            return 242d;
        }

        private Thickness GetLibraryTileMargin(string section) {
            if (string.Equals(section, "MUSIC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, "PHOTOS", StringComparison.OrdinalIgnoreCase)) {
                return new Thickness(0, 0, 10, 10);
            }

            return new Thickness(0, 0, 10, 12);
        }

        private Color GetGlowColor(string screenName) {
            // Returns the same colour for every screen name; both jump bar brushes derive from it.
            return Color.FromArgb(188, 255, 255, 255);
        }

        private Brush GetJumpBarActiveBrush(string screenName) {
            var glow = GetGlowColor(screenName);
            return new SolidColorBrush(Color.FromArgb(58, glow.R, glow.G, glow.B));
        }

        private Brush GetJumpBarBorderBrush(string screenName) {
            var glow = GetGlowColor(screenName);
            // Each channel is raised to at least 180. With the current white glow every channel
            // stays 255, and only the alpha differs from the active brush.
            return new SolidColorBrush(Color.FromArgb(118,
                Math.Max(glow.R, (byte)180),
                Math.Max(glow.G, (byte)180),
                Math.Max(glow.B, (byte)180)));
        }

        private UIElement BuildFallbackTitleOverlay(string title) {
            // Draws a dark strip 46 high along the bottom, with the title above it. The title
            // wraps, is capped at 34 high, and ends in an ellipsis when longer.
            return new Grid {
                Children = {
                    new Border {
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Height = 46,
                        Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                        CornerRadius = new CornerRadius(0)
                    },
                    new TextBlock {
                        Text = title ?? "",
                        FontSize = 15,
                        Foreground = Brushes.White,
                        TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxHeight = 34,
                        Margin = new Thickness(8, 0, 8, 8),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        TextAlignment = TextAlignment.Center
                    }
                }
            };
        }

        /// <summary>
        /// Prefers CanonicalTitle and falls back to Title, or "" when both are missing. The item
        /// must not be null, since its members are read directly.
        /// </summary>
        private string GetMovieDisplayTitle(MovieLibraryItem item) {
            if (!string.IsNullOrWhiteSpace(item.CanonicalTitle)) {
                return item.CanonicalTitle;
            }
            return item.Title ?? "";
        }
    }
}
