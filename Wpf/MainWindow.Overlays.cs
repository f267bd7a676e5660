/*
 * Builds and runs the window's overlay layers: a full-window screensaver, a media controls bar, an
 * equalizer drawer, a queue drawer and a floating search keyboard. Each of the bar, the drawers
 * and the keyboard is hosted in its own owned ChromeOverlayWindow, placed from the main window's
 * on-screen origin. Screensaver visuals are ScreensaverVisualState records in _screensaverVisuals,
 * kept alongside the canvas children. A 16 ms tick recomputes each visual from the clock and
 * _audioSpectrumLevels. Focus on the bar, the EQ and the queue is held in index fields that the
 * key handlers move and the Update...Visuals methods paint. Queue edits change
 * _activePlaylistItems and _activePlaylistIndex and then rebuild the drawer rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MediaCenter.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the animation timer on first use and runs it only while there is something to
        /// animate. Both ShowScreensaverOverlay and SpawnScreensaverPhoto call this after adding
        /// visuals.
        /// </summary>
        private void StartScreensaverAnimation()
        {
            if (_screensaverAnimationTimer == null)
            {
                // 16 ms gives roughly 62 ticks a second. Each tick redraws every visual from the
                // current time, so a late tick shifts nothing.
                _screensaverAnimationTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                // The handler is attached once, when the timer is created. Later calls reuse the
                // timer and do not stack handlers.
                _screensaverAnimationTimer.Tick += (s, e) => AnimateScreensaverFrame();
            }

            // Stopping first makes the call idempotent. A running timer is restarted rather than
            // started twice, and with no visuals it is left stopped.
            _screensaverAnimationTimer.Stop();
            if (_screensaverVisuals.Count > 0)
            {
                _screensaverAnimationTimer.Start();
            }
        }

        /// <summary>
        /// Stops only the per-frame timer. The photo spawn timer has its own Stop in
        /// HideScreensaverOverlay.
        /// </summary>
        private void StopScreensaverAnimation()
        {
            if (_screensaverAnimationTimer != null)
            {
                _screensaverAnimationTimer.Stop();
            }
        }

        /// <summary>
        /// A collapsed full-window layer; ShowScreensaverOverlay fills its canvas with the visuals
        /// of the configured style.
        /// </summary>
        private Grid BuildScreensaverOverlay()
        {
            // Clipping keeps photos scaled up to 1.06 and orbiting dots that pulse outward from
            // drawing past the overlay's edges.
            _screensaverCanvas = new Canvas { ClipToBounds = true };
            // A new photo every 1.8 s, with each photo living 9 s, keeps about five photos on
            // screen at once (9 / 1.8 = 5). The timer is only started by the photo style in
            // ShowScreensaverOverlay.
            _screensaverSpawnTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
            _screensaverSpawnTimer.Tick += (s, e) => SpawnScreensaverPhoto();
            // Returned collapsed. The caller places it, and ShowScreensaverOverlay and
            // HideScreensaverOverlay toggle only its Visibility.
            return new Grid
            {
                Visibility = Visibility.Collapsed,
                Background = Brushes.Black,
                Children = { _screensaverCanvas }
            };
        }

        /// <summary>
        /// Fills the canvas with one of four styles, picked by GetCurrentScreensaverStyleIndex.
        /// Index 0 gives a photo collage, 1 spectrum bars, 2 orbiting dots, and any other value the
        /// drifting title. It then starts the animation and hides the floating chrome.
        /// </summary>
        private void ShowScreensaverOverlay()
        {
            // Returns if the overlay is already up, so a second call cannot add a second set of
            // visuals. It also returns before the overlay is built.
            if (_screensaverOverlay == null || _screensaverOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            // Clears any leftovers from a previous session before building, so the list and the
            // canvas children stay in step.
            _screensaverVisuals.Clear();
            _screensaverCanvas.Children.Clear();
            _screensaverOverlay.Visibility = Visibility.Visible;
            // The canvas has no size while collapsed, and the visuals are placed from its size.
            _screensaverOverlay.UpdateLayout();
            // The visuals are placed in canvas coordinates from these sizes. A 1920x1080 canvas is
            // used in the examples below.
            var width = _screensaverCanvas.ActualWidth;
            var height = _screensaverCanvas.ActualHeight;
            var style = GetCurrentScreensaverStyleIndex();
            if (style == 0)
            {
                // The pool is filled only while empty. Once loaded it is kept across screensaver
                // sessions, because HideScreensaverOverlay does not clear it.
                if (_screensaverPhotoPool.Count == 0)
                {
                    // Photos from the library first, then the art of whatever is queued.
                    _screensaverPhotoPool.AddRange(LoadLibraryItemsFromHost("PHOTOS", string.Empty, string.Empty)
                        .Select(item => item.Thumb)
                        .Where(thumb => !string.IsNullOrWhiteSpace(thumb)));
                    if (_screensaverPhotoPool.Count == 0)
                    {
                        // Only entries with a non-blank Thumb are kept. If both sources are empty
                        // the pool stays empty and SpawnScreensaverPhoto does nothing.
                        _screensaverPhotoPool.AddRange(_activePlaylistItems.Select(item => item.Thumb).Where(thumb => !string.IsNullOrWhiteSpace(thumb)));
                    }
                }
                // One photo appears at once, without waiting 1.8 s for the first timer tick.
                SpawnScreensaverPhoto();
                _screensaverSpawnTimer.Start();
            }
            else if (style == 1)
            {
                // 32 bars, one per spectrum level, growing up from a common baseline.
                var barWidth = width / 40;
                // Bars are centred as a group. With 32 levels at 1920 wide, barWidth is 48 and the
                // group spans 1536, so the first bar starts at 192 and each is drawn 38.4 wide.
                for (var i = 0; i < _audioSpectrumLevels.Length; i++)
                {
                    // Every bar starts 18 high, the same floor AnimateScreensaverFrame keeps for
                    // spectrum bars.
                    var bar = new Border { Width = barWidth * 0.8, Height = 18, CornerRadius = new CornerRadius(barWidth * 0.2), Background = Brushes.White };
                    Canvas.SetLeft(bar, (width - (barWidth * _audioSpectrumLevels.Length)) / 2 + (i * barWidth));
                    // The initial top puts each bar's bottom on the baseline at 80% of the height:
                    // 864 at 1080 high, so the top is 846.
                    Canvas.SetTop(bar, (height * 0.8) - 18);
                    // Amplitude 0.55 of the height (594 at 1080) is the extra height at full
                    // level. AnchorBottom makes the frame code grow the bar upward from 864.
                    AddScreensaverVisual(new ScreensaverVisualState
                    {
                        Element = bar,
                        AnimateHeight = true,
                        UseSpectrum = true,
                        UseSpectrumOpacity = true,
                        SpectrumIndex = i,
                        BaseValue = 18,
                        Amplitude = height * 0.55,
                        AnchorBottom = height * 0.8
                    });
                }
            }
            else if (style == 2)
            {
                // Glowing dots circling the centre; each follows its own spectrum level.
                for (var i = 0; i < 12; i++)
                {
                    // Each dot gets its own ScaleTransform, so the frame code can pulse its size
                    // without touching layout.
                    var scale = new ScaleTransform(1, 1);
                    var dot = new Border
                    {
                        Width = 34,
                        Height = 34,
                        CornerRadius = new CornerRadius(17),
                        Background = Brushes.White,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = scale,
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 24,
                            ShadowDepth = 0,
                            Color = Colors.White
                        }
                    };
                    // The radius cycles through 0.18, 0.24 and 0.30 of the screen size as i % 3
                    // runs 0, 1, 2, giving three rings.
                    var radius = 0.18 + (0.06 * (i % 3));
                    // Phases are 30 degrees apart (i·π/6), so the 12 dots start spread around a
                    // full circle. Speed cycles through 0.30 to 0.45 rad/s by i % 4. SpectrumIndex
                    // takes every second level, 0 to 22.
                    AddScreensaverVisual(new ScreensaverVisualState
                    {
                        Element = dot,
                        Orbital = true,
                        OrbitCenterX = width / 2,
                        OrbitCenterY = height / 2,
                        OrbitRadiusX = width * radius,
                        OrbitRadiusY = height * radius,
                        Speed = 0.3 + (0.05 * (i % 4)),
                        Phase = i * Math.PI / 6,
                        UseSpectrumOpacity = true,
                        SpectrumIndex = i * 2,
                        MinOpacity = 0.25,
                        MaxOpacity = 1.0,
                        ScaleTransform = scale
                    });
                }
            }
            else
            {
                // The playing title drifts gently up and down in the middle of the screen.
                var caption = new TextBlock
                {
                    Text = _mediaControlsTitle.Text,
                    FontSize = 54,
                    Foreground = Brushes.White,
                    Width = width,
                    TextAlignment = TextAlignment.Center
                };
                // The caption spans the full canvas width from left 0, so its TextAlignment
                // centres it. Only its top moves.
                Canvas.SetLeft(caption, 0);
                // At 1080 high the base top is 500. With amplitude 36 the caption moves between
                // 464 and 536, with a period of 2π/0.6, about 10.5 s.
                AddScreensaverVisual(new ScreensaverVisualState { Element = caption, BaseValue = height / 2 - 40, Amplitude = 36, Speed = 0.6 });
            }

            // Starts the frame timer now that the visuals exist. For the photo style
            // SpawnScreensaverPhoto has already started it.
            StartScreensaverAnimation();
            // The chrome windows float above the main window, so they are hidden while it shows.
            UpdateMediaControlsVisibility();
            UpdateSearchKeyboardOverlay();
            // Hides the pointer only when configured. Hiding the overlay does not clear
            // Mouse.OverrideCursor here.
            if (_localConfig != null && _localConfig.HideCursor)
            {
                Mouse.OverrideCursor = Cursors.None;
            }
        }

        /// <summary>
        /// Adds the element to the canvas and to the state list in one place, which keeps the two
        /// collections in step.
        /// </summary>
        private void AddScreensaverVisual(ScreensaverVisualState state)
        {
            _screensaverCanvas.Children.Add(state.Element);
            _screensaverVisuals.Add(state);
        }

        /// <summary>
        /// One collage photo at a random spot; it fades in, holds and fades out over nine seconds,
        /// then AnimateScreensaverFrame removes it.
        /// </summary>
        private void SpawnScreensaverPhoto()
        {
            // With an empty pool each spawn tick does nothing, so the photo style shows a black
            // screen.
            if (_screensaverPhotoPool.Count == 0)
            {
                return;
            }

            // The photo starts at opacity 0 and scale 1. The frame code sets both from the first
            // tick, so it never shows at full opacity before its fade-in.
            var scale = new ScaleTransform(1, 1);
            var photo = new Border
            {
                Width = 360,
                Height = 240,
                Background = CreateMoviePosterBrush(_screensaverPhotoPool[_random.Next(_screensaverPhotoPool.Count)]),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(4),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = scale,
                Opacity = 0
            };
            // The photo is placed fully inside the canvas. At 1920x1080 the left is random in [0,
            // 1560) and the top in [0, 840). Math.Max gives 0 on a canvas smaller than the photo.
            Canvas.SetLeft(photo, _random.NextDouble() * Math.Max(0, _screensaverCanvas.ActualWidth - photo.Width));
            Canvas.SetTop(photo, _random.NextDouble() * Math.Max(0, _screensaverCanvas.ActualHeight - photo.Height));
            // StartUtc and the 9 s duration drive its whole life in AnimateScreensaverFrame, which
            // also removes it when done.
            AddScreensaverVisual(new ScreensaverVisualState
            {
                Element = photo,
                AnimateOpacity = true,
                StartUtc = DateTime.UtcNow,
                DurationSeconds = 9,
                ScaleTransform = scale
            });
            // Restarts the frame timer in case it was idle.
            StartScreensaverAnimation();
        }

        /// <summary>
        /// Safe to call when nothing shows. Hiding counts as activity, so the idle countdown starts
        /// again instead of bringing the screensaver straight back.
        /// </summary>
        private void HideScreensaverOverlay()
        {
            // Returns unless the overlay is showing, so repeated calls do nothing.
            if (_screensaverOverlay == null || _screensaverOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            // Both timers stop before the visuals are cleared, so no spawn or frame tick runs
            // against the emptied canvas.
            _screensaverSpawnTimer.Stop();
            StopScreensaverAnimation();
            _screensaverCanvas.Children.Clear();
            _screensaverVisuals.Clear();
            _screensaverOverlay.Visibility = Visibility.Collapsed;
            // RestartScreensaverTimer runs only after the overlay is collapsed.
            RestartScreensaverTimer();
            // The bar and the search keyboard are shown again where their conditions allow, now
            // that the overlay no longer counts as visible.
            UpdateMediaControlsVisibility();
            UpdateSearchKeyboardOverlay();
        }

        /// <summary>
        /// Recomputes every visual from the current time. Each state takes exactly one branch,
        /// checked in this order: orbital, height, opacity life cycle, then plain vertical drift.
        /// </summary>
        private void AnimateScreensaverFrame()
        {
            // Tick time in seconds is the shared clock, so all visuals using Speed and Phase stay
            // in phase with one another between frames.
            var seconds = Environment.TickCount / 1000.0;
            // The loop walks backwards, so RemoveAt on an expired photo does not shift the entries
            // still to be visited.
            for (var i = _screensaverVisuals.Count - 1; i >= 0; i--)
            {
                var state = _screensaverVisuals[i];

                // Computed for every state, but used only by the non-spectrum height branch and
                // the drift branch.
                var sine = Math.Sin(seconds * state.Speed + state.Phase);
                var spectrum = 0.0f;

                // Both flags read the same level. SpectrumIndex is taken modulo the level count,
                // so index 22 still works on a shorter array. With no levels the value stays 0.
                if (state.UseSpectrum && _audioSpectrumLevels.Length > 0)
                {
                    spectrum = _audioSpectrumLevels[state.SpectrumIndex % _audioSpectrumLevels.Length];
                }
                else if (state.UseSpectrumOpacity && _audioSpectrumLevels.Length > 0)
                {
                    spectrum = _audioSpectrumLevels[state.SpectrumIndex % _audioSpectrumLevels.Length];
                }

                // The dot's centre moves on an ellipse around the orbit centre. Cos gives x and
                // Sin gives y of the same angle, so the motion is circular when the two radii
                // match.
                if (state.Orbital)
                {
                    // Loud audio widens the orbit by up to 35%. A level of 1 turns a 0.18 ring
                    // into 0.243 of the screen size.
                    var pulse = state.UseSpectrumOpacity ? 1.0 + (spectrum * 0.35) : 1.0;
                    var centerX = state.OrbitCenterX + (Math.Cos((seconds * state.Speed) + state.Phase) * state.OrbitRadiusX * pulse);
                    var centerY = state.OrbitCenterY + (Math.Sin((seconds * state.Speed) + state.Phase) * state.OrbitRadiusY * pulse);
                    // Half the element's size is subtracted so the computed point is the dot's
                    // centre. A 34 px dot is offset by 17.
                    var width = state.Element.Width > 0 ? state.Element.Width / 2.0 : 0.0;
                    var height = state.Element.Height > 0 ? state.Element.Height / 2.0 : 0.0;
                    var left = centerX - width;
                    var top = centerY - height;
                    Canvas.SetLeft(state.Element, left);
                    Canvas.SetTop(state.Element, top);

                    if (state.UseSpectrumOpacity)
                    {
                        // Opacity maps the level linearly from MinOpacity to MaxOpacity. With 0.25
                        // and 1.0, a level of 0.5 gives 0.625.
                        state.Element.Opacity = state.MinOpacity + (spectrum * (state.MaxOpacity - state.MinOpacity));
                    }

                    if (state.ScaleTransform != null)
                    {
                        // The scale runs from 0.82 at silence to 1.77 at a level of 1, around the
                        // dot's centre set by RenderTransformOrigin.
                        var scale = 0.82 + (spectrum * 0.95);
                        state.ScaleTransform.ScaleX = scale;
                        state.ScaleTransform.ScaleY = scale;
                    }
                }
                else if (state.AnimateHeight)
                {
                    // Spectrum bars never drop below 18 and reach 18 + 594 = 612 at full level on
                    // a 1080-high canvas. Sine-driven bars have a floor of 26.
                    var heightValue = state.UseSpectrum
                        ? Math.Max(18.0, state.BaseValue + (spectrum * state.Amplitude))
                        : Math.Max(26.0, state.BaseValue + (sine * state.Amplitude));
                    var border = state.Element as Border;
                    if (border != null)
                    {
                        border.Height = heightValue;
                        // Moving the top by the new height keeps the bottom on the anchor line. A
                        // 300-high bar gets top 864 − 300 = 564. The check applies only while the
                        // top is above the anchor.
                        if (state.AnchorBottom > 0)
                        {
                            if (Canvas.GetTop(border) < state.AnchorBottom)
                            {
                                Canvas.SetTop(border, state.AnchorBottom - heightValue);
                            }
                        }
                        if (state.UseSpectrumOpacity)
                        {
                            // Bar opacity runs from 0.28 at silence to 1.0 at full level.
                            border.Opacity = 0.28 + (spectrum * 0.72);
                        }
                    }
                }
                else if (state.AnimateOpacity)
                {
                    // The duration is floored at 1 s, so a zero or negative DurationSeconds cannot
                    // give an infinite or negative progress.
                    var duration = Math.Max(1.0, state.DurationSeconds);
                    // Progress is the fraction of the life elapsed. At 4.5 s into a 9 s photo it
                    // is 0.5.
                    var progress = (DateTime.UtcNow - state.StartUtc).TotalSeconds / duration;
                    if (progress >= 1.0)
                    {
                        // An expired photo leaves both the canvas and the list. The continue skips
                        // the drawing code for the removed entry.
                        _screensaverCanvas.Children.Remove(state.Element);
                        _screensaverVisuals.RemoveAt(i);
                        continue;
                    }

                    double opacity;
                    // Opacity fades in over the first 12% (1.08 s of 9), holds at 1 until 82%
                    // (7.38 s), then fades out over the last 18%. At progress 0.91 the opacity is
                    // 0.5.
                    if (progress <= 0.12)
                    {
                        opacity = progress / 0.12;
                    }
                    else if (progress <= 0.82)
                    {
                        opacity = 1.0;
                    }
                    else
                    {
                        opacity = 1.0 - ((progress - 0.82) / 0.18);
                    }

                    state.Element.Opacity = Math.Max(0.0, Math.Min(1.0, opacity));
                    if (state.ScaleTransform != null)
                    {
                        double scale;
                        // The scale grows in three linear pieces: 0.92 to 1.0 while fading in, 1.0
                        // to 1.03 while holding, and 1.03 to 1.06 while fading out. At progress
                        // 0.5 it is 1 + 0.03·0.38/0.70, about 1.016.
                        if (progress <= 0.12)
                        {
                            scale = 0.92 + (0.08 * (progress / 0.12));
                        }
                        else if (progress <= 0.82)
                        {
                            scale = 1.0 + (0.03 * ((progress - 0.12) / 0.70));
                        }
                        else
                        {
                            scale = 1.03 + (0.03 * ((progress - 0.82) / 0.18));
                        }

                        state.ScaleTransform.ScaleX = scale;
                        state.ScaleTransform.ScaleY = scale;
                    }
                }
                else
                {
                    // Plain drift: the top swings by Amplitude around BaseValue. Subtracting the
                    // sine moves the element up while the sine is positive.
                    Canvas.SetTop(state.Element, state.BaseValue - (sine * state.Amplitude));
                }
            }
        }

        /// <summary>
        /// Applies the current chrome flags to the header chrome. The back button, logo and
        /// breadcrumb show only inside a screen and outside minimal video chrome.
        /// </summary>
        private void ApplyPlaybackChromeState()
        {
            UpdateMediaControlsVisibility();
            // Minimal chrome needs both an active video and the hidden flag. Stopping the video
            // lifts it, even if _videoPlaybackChromeHidden is still set.
            var minimalVideoChrome = IsVideoPlaybackActive() && _videoPlaybackChromeHidden;

            if (_backButton != null)
            {
                _backButton.Visibility = (_inScreen && !minimalVideoChrome) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_screenLogoButton != null)
            {
                _screenLogoButton.Visibility = (_inScreen && !minimalVideoChrome) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_breadcrumbText != null)
            {
                _breadcrumbText.Visibility = (_inScreen && !minimalVideoChrome) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_scanStatusBubble != null)
            {
                // Under minimal chrome the bubble is forced collapsed. Otherwise its current
                // visibility is kept, and RefreshScanStatusBubble decides.
                _scanStatusBubble.Visibility = minimalVideoChrome ? Visibility.Collapsed : _scanStatusBubble.Visibility;
                if (!minimalVideoChrome)
                {
                    RefreshScanStatusBubble();
                }
            }
        }

        /// <summary>
        /// The only place that shows the media controls bar: it shows while something plays or
        /// the bar is pinned in the settings, except under minimal video chrome or the
        /// screensaver. It never calls ApplyPlaybackChromeState, which calls it.
        /// </summary>
        private void UpdateMediaControlsVisibility()
        {
            // Nothing happens before the bar exists or the window has loaded.
            if (_mediaControlsBar == null || !IsLoaded)
            {
                return;
            }

            // The bar shows if chrome is requested, something plays, or the settings pin it.
            // Minimal video chrome and a visible screensaver each veto it.
            var show = (_playbackChromeVisible || HasActivePlayback() || (_localConfig != null && _localConfig.MediaControlsVisible))
                && !(IsVideoPlaybackActive() && _videoPlaybackChromeHidden)
                && (_screensaverOverlay == null || _screensaverOverlay.Visibility != Visibility.Visible);
            if (show)
            {
                // The overlay window is created on first show, then positioned before Show so it
                // does not appear at a default place.
                EnsureChromeWindows();
                _mediaControlsBar.Visibility = Visibility.Visible;
                UpdateChromeWindowPositions();
                if (!_mediaControlsWindow.IsVisible)
                {
                    _mediaControlsWindow.Show();
                }
                return;
            }

            // Hiding the bar also closes both drawers at once and drops logical focus from it. A
            // drawer cannot stay open without the bar, and keys would otherwise still go to
            // invisible buttons.
            _mediaControlsBar.Visibility = Visibility.Collapsed;
            if (_mediaControlsWindow != null)
            {
                _mediaControlsWindow.Hide();
            }
            HideEqDrawer(false);
            HideQueueDrawer(false);
            _mediaControlsFocused = false;
            _mediaControlFocusedIndex = -1;
            UpdateMediaControlFocusVisuals();
        }

        private bool IsVideoPlaybackActive()
        {
            // The section name is matched case-insensitively, and a player must exist with a
            // loaded Source. A paused video still counts.
            return string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase) && _moviePlayer != null && _moviePlayer.Source != null;
        }

        /// <summary>
        /// True while an engine is loaded, playing or paused; a queue that is not playing does not
        /// count.
        /// </summary>
        private bool HasActivePlayback()
        {
            return (_audioOutput != null && _audioReader != null) || (_moviePlayer != null && _moviePlayer.Source != null);
        }

        /// <summary>
        /// Minimal video chrome: the bar, drawers and header chrome go away until the user moves
        /// the mouse or presses a key.
        /// </summary>
        private void HideVideoPlaybackChrome()
        {
            // Returns when no video is active or the chrome is already hidden, so repeated hide
            // calls do nothing.
            if (!IsVideoPlaybackActive() || !_playbackChromeVisible)
            {
                return;
            }

            // _playbackChromeVisible is cleared and _videoPlaybackChromeHidden set together.
            // UpdateMediaControlsVisibility then finds both the request gone and the
            // minimal-chrome veto active.
            _playbackChromeVisible = false;
            _videoPlaybackChromeHidden = true;
            HideEqDrawer(false);
            HideQueueDrawer(false);
            _mediaControlsFocused = false;
            ApplyPlaybackChromeState();
        }

        /// <summary>
        /// Called on every mouse move during video, so it does nothing while the chrome shows.
        /// </summary>
        private void RevealPlaybackChrome()
        {
            // Returns only when the chrome is fully shown, that is, requested and not hidden. Any
            // other combination during video is repaired.
            if (!IsVideoPlaybackActive() || (_playbackChromeVisible && !_videoPlaybackChromeHidden))
            {
                return;
            }

            _playbackChromeVisible = true;
            _videoPlaybackChromeHidden = false;
            ApplyPlaybackChromeState();
        }

        private bool HasVisibleMediaControls()
        {
            // Counts as visible only if the bar is shown and has registered buttons, so focus code
            // never indexes an empty list.
            return _mediaControlsBar != null && _mediaControlsBar.Visibility == Visibility.Visible && _mediaControlButtons.Count > 0;
        }

        /// <summary>
        /// Focus on the bar is logical only: its window never takes keyboard focus from the main
        /// window.
        /// </summary>
        private void FocusMediaControls(int index)
        {
            if (!HasVisibleMediaControls())
            {
                return;
            }

            _mediaControlsFocused = true;
            // The index is clamped to the button range. With eight buttons, 99 becomes 7 and −1
            // becomes 0.
            _mediaControlFocusedIndex = Math.Max(0, Math.Min(_mediaControlButtons.Count - 1, index));
            // The logo and back-button highlights are cleared so only one element looks focused.
            _screenLogoFocused = false;
            SetScreenLogoGlow(false);
            _backButtonFocused = false;
            SetBackButtonHighlight(false);
            UpdateMediaControlFocusVisuals();
            PlaySoundFile(_moveSoundPath, "move", 420);
        }

        /// <summary>
        /// Left and Right move along the bar, Enter or Space press the focused button, and Up,
        /// Escape or Back leave the bar. Returns true when the key was consumed.
        /// </summary>
        private bool HandleMediaControlsKey(KeyEventArgs e)
        {
            // Returns false so the caller can handle the key when the bar has no focus.
            if (!_mediaControlsFocused)
            {
                return false;
            }

            // If the bar vanished while focused, the stale focus is dropped and the key passes on
            // unconsumed.
            if (!HasVisibleMediaControls())
            {
                _mediaControlsFocused = false;
                _mediaControlFocusedIndex = -1;
                return false;
            }

            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // The move is clamped at both ends. Left on the first button keeps index 0 and
                // plays no sound, but the key is still consumed.
                var next = Math.Max(0, Math.Min(_mediaControlButtons.Count - 1, _mediaControlFocusedIndex + (e.Key == Key.Left ? -1 : 1)));
                if (next != _mediaControlFocusedIndex)
                {
                    _mediaControlFocusedIndex = next;
                    UpdateMediaControlFocusVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                }
                return true;
            }

            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                // The range check covers index −1, so Enter with no focused button is swallowed
                // without effect.
                if (_mediaControlFocusedIndex >= 0 && _mediaControlFocusedIndex < _mediaControlButtons.Count)
                {
                    var button = _mediaControlButtons[_mediaControlFocusedIndex];
                    PlaySoundFile(_selectSoundPath, "select", 560);
                    // A synthetic left-button-up runs the same handler as a mouse click.
                    button.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                        Source = button
                    });
                }
                return true;
            }

            // Leaving the bar only clears focus. It does not hand focus to any other element.
            if (e.Key == Key.Up || e.Key == Key.Escape || IsBackNavigationKey(e.Key))
            {
                _mediaControlsFocused = false;
                _mediaControlFocusedIndex = -1;
                UpdateMediaControlFocusVisuals();
                return true;
            }

            // There is nothing below the bar.
            return e.Key == Key.Down;
        }

        private void UpdateMediaControlFocusVisuals()
        {
            // Each button is repainted from the two focus fields: border alpha 170 and glow 22
            // when focused, alpha 60 and glow 0 otherwise.
            for (var i = 0; i < _mediaControlButtons.Count; i++)
            {
                var focused = _mediaControlsFocused && i == _mediaControlFocusedIndex;
                // The glow is a DropShadowEffect set up by BuildMediaControlButton with BlurRadius
                // 0. Buttons with another effect only get the border change.
                _mediaControlButtons[i].BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(focused ? 170 : 60), 255, 255, 255));
                var glow = _mediaControlButtons[i].Effect as DropShadowEffect;
                if (glow != null)
                {
                    glow.BlurRadius = focused ? 22 : 0;
                }
            }
        }

        /// <summary>
        /// The bar: now playing, eight buttons (previous, play/pause, stop, next, volume down and
        /// up, equalizer, queue), the progress track with its times and the volume track. It is
        /// hosted by its own window, so it is returned without a parent.
        /// </summary>
        private Border BuildMediaControlsBar()
        {
            // Four columns: now-playing text on 1 star, buttons on auto, progress on 1.4 stars and
            // the volume track on auto. At any width the progress column is 1.4 times the text
            // column.
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _mediaControlsTitle = new TextBlock
            {
                Text = "Nothing Playing",
                FontSize = 20,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _mediaControlsSubtitle = new TextBlock
            {
                Text = "Select media to begin playback",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromArgb(174, 220, 232, 242)),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            layout.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 16, 0),
                Children = { _mediaControlsTitle, _mediaControlsSubtitle }
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Buttons are registered in this order, and the order is their focus index from 0 to
            // 7. HandleQueueDrawerKey finds the queue button by IndexOf, not by a fixed number.
            _mediaPrevButton = AddMediaControlButton(buttons, "\uE892", false, () => AdvancePlaylist(-1));
            _mediaPlayPauseButton = AddMediaControlButton(buttons, "\uE768", true, TogglePlayPause);
            _mediaStopButton = AddMediaControlButton(buttons, "\uE71A", false, () => StopActiveMedia(true));
            _mediaNextButton = AddMediaControlButton(buttons, "\uE893", false, () => AdvancePlaylist(1));
            // Each press moves the volume by 0.08, as passed to AdjustVolume.
            _mediaVolDownButton = AddMediaControlButton(buttons, "\uE993", false, () => AdjustVolume(-0.08));
            _mediaVolUpButton = AddMediaControlButton(buttons, "\uE995", false, () => AdjustVolume(0.08));
            _mediaControlsEqButton = AddMediaControlButton(buttons, "\uE9E9", false, ToggleEqDrawer);
            _mediaQueueButton = AddMediaControlButton(buttons, "\uE8FD", false, ToggleQueueDrawer);
            Grid.SetColumn(buttons, 1);
            layout.Children.Add(buttons);

            // UpdateMediaProgress sizes the fill from its parent Grid's width.
            _mediaProgressFill = new Border
            {
                Width = 0,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White
            };
            // Both times sit in one Grid cell. Current time is left-aligned by default and total
            // time is set to the right, so they share a row without columns.
            _mediaCurrentTimeText = new TextBlock { Text = "0:00", FontSize = 13, Foreground = Brushes.White };
            _mediaTotalTimeText = new TextBlock { Text = "0:00", FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right };
            var progress = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 22, 0) };
            progress.Children.Add(new Grid
            {
                Height = 6,
                Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
                Children = { _mediaProgressFill }
            });
            progress.Children.Add(new Grid { Margin = new Thickness(0, 6, 0, 0), Children = { _mediaCurrentTimeText, _mediaTotalTimeText } });
            Grid.SetColumn(progress, 2);
            layout.Children.Add(progress);

            // A 92 px track, as UpdateVolumeVisual expects.
            _mediaVolumeFill = new Border
            {
                Height = 6,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White
            };
            _mediaVolumeThumb = new Border
            {
                Width = 12,
                Height = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White
            };
            // The track is a fixed 92 wide, 12 high. The 6-high background, the fill and the 12 px
            // thumb stack in one cell, in that order, so the thumb draws on top.
            var volume = new Grid { Width = 92, Height = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            volume.Children.Add(new Border
            {
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255))
            });
            volume.Children.Add(_mediaVolumeFill);
            volume.Children.Add(_mediaVolumeThumb);
            Grid.SetColumn(volume, 3);
            layout.Children.Add(volume);

            // At 84 high the border matches the window height that UpdateChromeWindowPositions
            // sets for the bar.
            var bar = new Border
            {
                Height = 84,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromArgb(210, 12, 16, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 8, 18, 8),
                Child = layout
            };
            // These run last, once the volume fill, thumb and play/pause button fields have been
            // assigned.
            UpdateVolumeVisual();
            UpdateMediaControlGlyph();
            return bar;
        }

        /// <summary>
        /// A bar button whose click (or Enter on the focused button) runs the action.
        /// </summary>
        private Border AddMediaControlButton(Panel parent, string glyph, bool primary, Action action)
        {
            // The primary button is 56 and the others 46.
            var button = BuildMediaControlButton(glyph, primary ? 56 : 46, primary);
            button.Margin = new Thickness(5, 0, 5, 0);
            // Marking the event handled stops the click from bubbling further up the visual tree
            // once the action has run.
            button.MouseLeftButtonUp += (s, e) =>
            {
                action();
                e.Handled = true;
            };
            parent.Children.Add(button);
            // Registration in _mediaControlButtons makes the button reachable by keyboard focus
            // and by UpdateMediaControlFocusVisuals.
            _mediaControlButtons.Add(button);
            return button;
        }

        /// <summary>
        /// A round glyph button. Its child is a Grid whose last child is a Viewbox holding the
        /// glyph TextBlock, the layout UpdateMediaControlGlyph looks for.
        /// </summary>
        private Border BuildMediaControlButton(string glyph, double size, bool primary)
        {
            // The Viewbox margin is 28% of the size. A 56 button leaves about 24.6 px for the
            // glyph, a 46 button about 20.2, and a 38 remove button about 16.7.
            var content = new Grid();
            content.Children.Add(new Viewbox
            {
                Margin = new Thickness(size * 0.28),
                Child = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = Brushes.White }
            });
            // Corner radius half the size makes the border a circle. The effect starts with
            // BlurRadius 0 so focus code can light it by raising the blur alone.
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = primary
                    ? (Brush)new LinearGradientBrush(Color.FromRgb(126, 93, 255), Color.FromRgb(63, 176, 255), 0)
                    : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Effect = new DropShadowEffect { BlurRadius = 0, ShadowDepth = 0, Color = Colors.White, Opacity = 1 },
                Child = content
            };
        }

        /// <summary>
        /// Ten bands with knob and value, then RESET and CLOSE. Key focus runs 0-9 over the bands
        /// and 10-11 over the two buttons, the indexes HandleKeyDown uses.
        /// </summary>
        private Border BuildEqDrawer()
        {
            // Ten band labels. Their count fixes the number of knobs, and focus indexes 10 and 11
            // address RESET and CLOSE.
            string[] labels = { "31", "62", "125", "250", "500", "1K", "2K", "4K", "8K", "16K" };
            var bands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            for (var i = 0; i < labels.Length; i++)
            {
                // A fresh copy per iteration, so each MouseEnter handler focuses its own band
                // rather than the loop's last value.
                var index = i;
                var offset = new TranslateTransform();
                var knob = new Border
                {
                    Width = 30,
                    Height = 30,
                    CornerRadius = new CornerRadius(15),
                    Background = Brushes.White,
                    RenderTransform = offset,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 0,
                        ShadowDepth = 0,
                        Color = Colors.White
                    }
                };
                var valueText = new TextBlock { FontSize = 15, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
                // The knob has a fixed height inside a taller stretched Grid, so it is centred
                // vertically. Zero offset means 0 dB at the track's middle, and the extra 30 fits
                // the knob at either end.
                var track = new Grid { Height = EqTrackHeight + 30, Margin = new Thickness(0, 10, 0, 10) };
                track.Children.Add(new Border
                {
                    Width = 4,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255))
                });
                track.Children.Add(knob);
                var column = new StackPanel
                {
                    Width = 80,
                    Background = Brushes.Transparent,
                    Children =
                    {
                        valueText,
                        track,
                        new TextBlock
                        {
                            Text = labels[i],
                            FontSize = 15,
                            Foreground = new SolidColorBrush(Color.FromArgb(190, 220, 232, 242)),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                };
                // Hovering a column focuses that band the same way keys do. The transparent
                // background makes the whole column take mouse hits.
                column.MouseEnter += delegate
                {
                    _eqFocusedIndex = index;
                    UpdateEqVisuals();
                };
                // Knob, offset and value text are added in parallel at the same index.
                // UpdateEqVisuals reads all three by one index.
                _eqBandKnobs.Add(knob);
                _eqBandKnobOffsets.Add(offset);
                _eqBandValueTexts.Add(valueText);
                bands.Children.Add(column);
            }

            // The action buttons take focus indexes after the last band, in the order they are
            // added to _eqActionButtons: reset is 10, close is 11.
            var reset = BuildMovieActionButton("RESET", false);
            reset.MouseLeftButtonUp += (s, e) =>
            {
                ResetEqBands();
                e.Handled = true;
            };
            var close = BuildMovieActionButton("CLOSE", false);
            close.Margin = new Thickness(16, 0, 0, 0);
            close.MouseLeftButtonUp += (s, e) =>
            {
                HideEqDrawer(true);
                e.Handled = true;
            };
            _eqActionButtons.Add(reset);
            _eqActionButtons.Add(close);

            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = "EQUALIZER", FontSize = 26, Foreground = Brushes.White });
            content.Children.Add(new TextBlock
            {
                Text = "LEFT/RIGHT TO CHOOSE A BAND • UP/DOWN TO ADJUST • ENTER ON RESET OR CLOSE",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 220, 232, 242)),
                Margin = new Thickness(0, 4, 0, 8)
            });
            content.Children.Add(bands);
            content.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { reset, close }
            });
            // Knobs and labels are painted from the current band values before the drawer is first
            // shown.
            UpdateEqVisuals();
            return new Border
            {
                Height = 430,
                CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(Color.FromArgb(222, 12, 16, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(28, 18, 28, 18),
                // ShowEqDrawer and HideEqDrawer slide this offset between 18 and 0.
                RenderTransform = new TranslateTransform(0, 18),
                Child = content
            };
        }

        private void UpdateEqVisuals()
        {
            // The loop stops at the shorter of the values and the knobs, so it does nothing before
            // the drawer is built.
            for (var i = 0; i < Math.Min(_eqBandValues.Length, _eqBandKnobs.Count); i++)
            {
                var value = _eqBandValues[i];
                // ±12 dB spans 24 units over the track. +12 lifts the knob by half of
                // EqTrackHeight and −12 lowers it by half. The Y axis points down, hence the minus
                // sign.
                _eqBandKnobOffsets[i].Y = -value * EqTrackHeight / 24;
                // Positive values get an explicit plus and negative values keep their minus from
                // the format, giving "+3 dB", "0 dB" or "-3 dB".
                _eqBandValueTexts[i].Text = (value > 0 ? "+" : "") + value.ToString("0") + " dB";
                ((DropShadowEffect)_eqBandKnobs[i].Effect).BlurRadius = i == _eqFocusedIndex ? 22 : 0;
            }

            for (var j = 0; j < _eqActionButtons.Count; j++)
            {
                // A button is focused when the focus index equals the band count plus its
                // position: 10 for RESET and 11 for CLOSE with ten bands.
                var focused = _eqFocusedIndex == _eqBandValues.Length + j;
                _eqActionButtons[j].BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(focused ? 150 : 42), 255, 255, 255));
                // The effect is replaced rather than edited, because BuildMovieActionButton's own
                // effect is not known to be a DropShadowEffect.
                _eqActionButtons[j].Effect = new DropShadowEffect { BlurRadius = focused ? 24 : 0, Color = Colors.White, ShadowDepth = 0, Opacity = 1 };
            }
        }

        /// <summary>
        /// One decibel a step within ±12 dB. The array is changed in place, because the playing
        /// equalizer reads it live. On RESET or CLOSE the key does nothing.
        /// </summary>
        private void AdjustEqBand(int direction)
        {
            // Only band indexes pass. With focus on RESET, CLOSE or nowhere, Up and Down change
            // nothing.
            if (_eqFocusedIndex < 0 || _eqFocusedIndex >= _eqBandValues.Length)
            {
                return;
            }

            // Clamped to ±12. At +12, another step up stays 12 but still repaints and plays the
            // move sound.
            _eqBandValues[_eqFocusedIndex] = Math.Max(-12, Math.Min(12, _eqBandValues[_eqFocusedIndex] + direction));
            UpdateEqVisuals();
            PlaySoundFile(_moveSoundPath, "move", 420);
        }

        private void ResetEqBands()
        {
            // All bands go to 0 dB in the same array, so an equalizer reading it picks up the flat
            // curve at once.
            Array.Clear(_eqBandValues, 0, _eqBandValues.Length);
            UpdateEqVisuals();
            PlaySoundFile(_selectSoundPath, "select", 560);
            _statusText.Text = "Equalizer reset.";
        }

        /// <summary>
        /// The queue panel: a header, the key hint and a scrolling list that
        /// RebuildQueueDrawerItems fills.
        /// </summary>
        private Border BuildQueueDrawer()
        {
            // The rows live in a StackPanel inside a ScrollViewer whose bar is hidden.
            // UpdateQueueDrawerVisuals scrolls with BringIntoView.
            _queueDrawerItemsHost = new StackPanel();
            _queueDrawerScrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = _queueDrawerItemsHost };
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.Children.Add(new TextBlock { Text = "QUEUE", FontSize = 30, Foreground = Brushes.White });
            var hint = new TextBlock
            {
                Text = "UP/DOWN TO MOVE • ENTER TO PLAY • DELETE TO REMOVE • LEFT TO CLOSE",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(160, 220, 232, 242)),
                Margin = new Thickness(0, 4, 0, 16)
            };
            Grid.SetRow(hint, 1);
            layout.Children.Add(hint);
            Grid.SetRow(_queueDrawerScrollViewer, 2);
            layout.Children.Add(_queueDrawerScrollViewer);
            // The list is filled now, so the drawer is not empty the first time it opens.
            RebuildQueueDrawerItems();
            return new Border
            {
                CornerRadius = new CornerRadius(26),
                Background = new SolidColorBrush(Color.FromArgb(222, 12, 16, 24)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22),
                // ShowQueueDrawer and HideQueueDrawer slide this offset between 24 and 0.
                RenderTransform = new TranslateTransform(24, 0),
                Child = layout
            };
        }

        /// <summary>
        /// Does nothing unless the bar is visible, so the drawer can only open from a shown bar.
        /// </summary>
        private void ToggleEqDrawer()
        {
            if (_eqDrawer == null || _mediaControlsBar == null || _mediaControlsBar.Visibility != Visibility.Visible)
            {
                return;
            }

            // Open means visible with opacity above 0.5. A drawer halfway through fading out
            // counts as closed, so toggling it reopens it.
            if (_eqDrawer.Visibility == Visibility.Visible && _eqDrawer.Opacity > 0.5)
            {
                HideEqDrawer(true);
            }
            else
            {
                ShowEqDrawer();
            }
        }

        private void ToggleQueueDrawer()
        {
            // Same rule as the equalizer toggle: the bar must be visible, and opacity above 0.5
            // means open.
            if (_queueDrawer == null || _mediaControlsBar == null || _mediaControlsBar.Visibility != Visibility.Visible)
            {
                return;
            }

            if (_queueDrawer.Visibility == Visibility.Visible && _queueDrawer.Opacity > 0.5)
            {
                HideQueueDrawer(true);
            }
            else
            {
                ShowQueueDrawer();
            }
        }

        /// <summary>
        /// Opening the queue closes the equalizer at once, so at most one drawer is open.
        /// </summary>
        private void ShowQueueDrawer()
        {
            if (_queueDrawer == null)
            {
                return;
            }

            HideEqDrawer(false);
            // The rows are rebuilt from the current queue on every open, so changes made while
            // closed appear.
            RebuildQueueDrawerItems();
            // Selection starts on the playing entry if its index is valid, otherwise on the first
            // row, or −1 for an empty queue.
            _queueDrawerSelectedIndex = (_activePlaylistIndex >= 0 && _activePlaylistIndex < _queueDrawerRows.Count)
                ? _activePlaylistIndex
                : (_queueDrawerRows.Count > 0 ? 0 : -1);
            UpdateQueueDrawerVisuals();
            EnsureChromeWindows();
            _queueDrawer.Visibility = Visibility.Visible;
            UpdateChromeWindowPositions();
            if (_queueDrawerWindow != null && !_queueDrawerWindow.IsVisible)
            {
                _queueDrawerWindow.Show();
            }

            // The fade always starts from 0, even if the drawer was still partly visible.
            _queueDrawer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            var translate = _queueDrawer.RenderTransform as TranslateTransform;
            if (translate != null)
            {
                // The drawer slides in 24 px from the right while fading, both over 220 ms.
                translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
            UpdateChromeBackdropBlur();
        }

        /// <summary>
        /// With animate false the drawer disappears in the same call. With animate true it fades
        /// and slides out over 180 ms and collapses when the fade ends.
        /// </summary>
        private void HideQueueDrawer(bool animate = true)
        {
            if (_queueDrawer == null)
            {
                return;
            }

            if (!animate)
            {
                // The running animation is removed first. An active animation overrides a locally
                // set value, so Opacity = 0 would not take effect without this.
                _queueDrawer.BeginAnimation(OpacityProperty, null);
                _queueDrawer.Opacity = 0;
                var immediateTranslate = _queueDrawer.RenderTransform as TranslateTransform;
                if (immediateTranslate != null)
                {
                    immediateTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                    // The offset is reset to 24, the start point that ShowQueueDrawer's slide-in
                    // expects.
                    immediateTranslate.X = 24;
                }
                _queueDrawer.Visibility = Visibility.Collapsed;
                if (_queueDrawerWindow != null)
                {
                    _queueDrawerWindow.Hide();
                }
                UpdateChromeBackdropBlur();
                return;
            }

            // Fading from the current opacity avoids a jump when hiding during the fade-in.
            var fade = new DoubleAnimation(_queueDrawer.Opacity, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Collapsing and hiding the window wait for the fade to finish, so the drawer stays
            // visible while it fades.
            fade.Completed += (s, e) =>
            {
                _queueDrawer.Visibility = Visibility.Collapsed;
                if (_queueDrawerWindow != null)
                {
                    _queueDrawerWindow.Hide();
                }
                UpdateChromeBackdropBlur();
            };
            _queueDrawer.BeginAnimation(OpacityProperty, fade);

            var translateOut = _queueDrawer.RenderTransform as TranslateTransform;
            if (translateOut != null)
            {
                translateOut.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(translateOut.X, 24, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
        }

        /// <summary>
        /// Recreates one row per queue entry. Selection is kept when still in range and otherwise
        /// falls back to the playing entry or the first row.
        /// </summary>
        private void RebuildQueueDrawerItems()
        {
            if (_queueDrawerItemsHost == null)
            {
                return;
            }

            // Row borders are cleared with the visual children. BuildQueueDrawerRow appends each
            // new row to _queueDrawerRows, so the row index matches the queue index.
            _queueDrawerRows.Clear();
            _queueDrawerItemsHost.Children.Clear();

            // An empty queue shows a message instead of rows, and selection is −1.
            if (_activePlaylistItems.Count == 0)
            {
                _queueDrawerSelectedIndex = -1;
                _queueDrawerItemsHost.Children.Add(new TextBlock
                {
                    Text = "Queue is empty.",
                    FontSize = 22,
                    Foreground = new SolidColorBrush(Color.FromArgb(196, 226, 235, 242)),
                    Margin = new Thickness(8, 12, 8, 0)
                });
                return;
            }

            for (var i = 0; i < _activePlaylistItems.Count; i++)
            {
                _queueDrawerItemsHost.Children.Add(BuildQueueDrawerRow(_activePlaylistItems[i], i));
            }

            // Example: with selection 5 and a queue cut to 3 entries, selection moves to the
            // playing entry if it is valid, else to row 0.
            if (_queueDrawerSelectedIndex < 0 || _queueDrawerSelectedIndex >= _queueDrawerRows.Count)
            {
                _queueDrawerSelectedIndex = (_activePlaylistIndex >= 0 && _activePlaylistIndex < _queueDrawerRows.Count)
                    ? _activePlaylistIndex
                    : (_queueDrawerRows.Count > 0 ? 0 : -1);
            }
            UpdateQueueDrawerVisuals();
        }

        /// <summary>
        /// Builds one queue row for the entry at index. UpdateQueueDrawerVisuals later repaints its
        /// background, border and glow.
        /// </summary>
        private Border BuildQueueDrawerRow(MovieLibraryItem item, int index)
        {
            // The initial look marks the playing entry: alpha 60/92 with an 18 glow in the
            // screen's glow colour, against 42/34 and no glow for the rest.
            var row = new Border
            {
                Height = 88,
                Margin = new Thickness(0, 0, 0, 16),
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromArgb((byte)(index == _activePlaylistIndex ? 60 : 42), 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(index == _activePlaylistIndex ? 92 : 34), 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Cursor = Cursors.Hand,
                Effect = new DropShadowEffect
                {
                    BlurRadius = index == _activePlaylistIndex ? 18 : 0,
                    Color = GetGlowColor(_currentScreen),
                    ShadowDepth = 0,
                    Opacity = 1
                }
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var poster = new Border
            {
                Width = 66,
                Height = 66,
                CornerRadius = new CornerRadius(10),
                Background = CreateMoviePosterBrush(item.Thumb)
            };
            // When a title overlay is needed, the poster holds a Grid with the same brush plus the
            // overlay, so the text draws over the artwork.
            if (ShouldOverlayFallbackTitle(item))
            {
                var posterGrid = new Grid();
                posterGrid.Children.Add(new Border
                {
                    Background = CreateMoviePosterBrush(item.Thumb)
                });
                posterGrid.Children.Add(BuildFallbackTitleOverlay(GetMovieDisplayTitle(item)));
                poster.Child = posterGrid;
            }
            grid.Children.Add(poster);

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 12, 0)
            };
            textPanel.Children.Add(new TextBlock
            {
                Text = GetMovieDisplayTitle(item),
                FontSize = 18,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = GetQueueItemSubtitle(item, index),
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(Color.FromArgb(174, 220, 232, 242)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // QueueRowHandlers holds both click handlers. The remove click is marked handled, so it
            // does not also reach the row and play the entry that moved into this index.
            var handlers = new QueueRowHandlers { window = this, item = item, index = index };
            // The remove button reuses the round button look. It is not added to
            // _mediaControlButtons, so bar focus never reaches it.
            var removeButton = BuildMediaControlButton("\uE711", 38, false);
            removeButton.MouseLeftButtonUp += handlers.HandleRemoveClick;
            Grid.SetColumn(removeButton, 2);
            grid.Children.Add(removeButton);

            row.Child = grid;
            row.MouseLeftButtonUp += handlers.HandleRowClick;

            _queueDrawerRows.Add(row);
            return row;
        }

        /// <summary>
        /// Focus wins over playing. A focused row gets alpha 72/132, the playing row 60/92 and the
        /// rest 42/34, and the first two also glow white with blur 18.
        /// </summary>
        private void UpdateQueueDrawerVisuals()
        {
            for (var i = 0; i < _queueDrawerRows.Count; i++)
            {
                var isFocused = i == _queueDrawerSelectedIndex;
                var isActive = i == _activePlaylistIndex;
                _queueDrawerRows[i].Background = new SolidColorBrush(Color.FromArgb((byte)(isFocused ? 72 : (isActive ? 60 : 42)), 255, 255, 255));
                _queueDrawerRows[i].BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(isFocused ? 132 : (isActive ? 92 : 34)), 255, 255, 255));
                _queueDrawerRows[i].Effect = new DropShadowEffect
                {
                    BlurRadius = isFocused || isActive ? 18 : 0,
                    Color = Colors.White,
                    ShadowDepth = 0,
                    Opacity = 1
                };
            }

            // Scrolls the selected row into view in the ScrollViewer, so key moves never leave the
            // selection off screen.
            if (_queueDrawerSelectedIndex >= 0 && _queueDrawerSelectedIndex < _queueDrawerRows.Count)
            {
                _queueDrawerRows[_queueDrawerSelectedIndex].BringIntoView();
            }
        }

        /// <summary>
        /// Handles keys while the queue drawer is open and returns true when the key is consumed. A
        /// drawer below 0.4 opacity, such as one fading out, lets keys pass.
        /// </summary>
        private bool HandleQueueDrawerKey(KeyEventArgs e)
        {
            if (_queueDrawer == null || _queueDrawer.Visibility != Visibility.Visible || _queueDrawer.Opacity < 0.4)
            {
                return false;
            }

            // Closing hands logical focus back to the queue button on the bar, so Right or Enter
            // continues from there.
            if (e.Key == Key.Escape || e.Key == Key.Back || e.Key == Key.Left)
            {
                HideQueueDrawer();
                _mediaControlsFocused = true;
                _mediaControlFocusedIndex = _mediaControlButtons.IndexOf(_mediaQueueButton);
                UpdateMediaControlFocusVisuals();
                return true;
            }

            // With no rows, Enter, Space and Delete are swallowed and other keys pass through.
            if (_queueDrawerRows.Count == 0)
            {
                return e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Delete;
            }

            // An out-of-range selection is repaired before any move. Math.Max turns an active
            // index of −1 into row 0.
            if (_queueDrawerSelectedIndex < 0 || _queueDrawerSelectedIndex >= _queueDrawerRows.Count)
            {
                _queueDrawerSelectedIndex = Math.Max(0, Math.Min(_activePlaylistIndex, _queueDrawerRows.Count - 1));
                UpdateQueueDrawerVisuals();
            }

            if (e.Key == Key.Up)
            {
                _queueDrawerSelectedIndex = Math.Max(0, _queueDrawerSelectedIndex - 1);
                UpdateQueueDrawerVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
                return true;
            }

            if (e.Key == Key.Down)
            {
                _queueDrawerSelectedIndex = Math.Min(_queueDrawerRows.Count - 1, _queueDrawerSelectedIndex + 1);
                UpdateQueueDrawerVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
                return true;
            }

            // Enter plays the selected entry with the whole queue, in the video player when the
            // section is video and in the audio player otherwise.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                var item = _activePlaylistItems[_queueDrawerSelectedIndex];
                // The active index is set and repainted before playback starts, so the highlight
                // moves even before the player reports back.
                _activePlaylistIndex = _queueDrawerSelectedIndex;
                UpdateQueueDrawerVisuals();

                if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
                {
                    PlayVideoItem(item, true, _activePlaylistItems, _queueDrawerSelectedIndex);
                }
                else
                {
                    PlayAudioItem(item, _activePlaybackSection, _activePlaylistItems, _queueDrawerSelectedIndex);
                }

                PlaySoundFile(_selectSoundPath, "select", 560);
                return true;
            }

            // Delete removes the selected entry, then clamps the selection to the rebuilt rows.
            // Deleting row 4 of 5 leaves 4 rows and selection 3.
            if (e.Key == Key.Delete)
            {
                RemoveQueueItem(_queueDrawerSelectedIndex);
                if (_queueDrawerRows.Count > 0)
                {
                    _queueDrawerSelectedIndex = Math.Max(0, Math.Min(_queueDrawerSelectedIndex, _queueDrawerRows.Count - 1));
                    UpdateQueueDrawerVisuals();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// A stored subtitle wins. Otherwise a numbered label from the section: index 0 in video
        /// gives "Episode 01", index 11 in music gives "Track 12".
        /// </summary>
        private string GetQueueItemSubtitle(MovieLibraryItem item, int index)
        {
            if (!string.IsNullOrWhiteSpace(item.Subtitle))
            {
                return item.Subtitle;
            }

            if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
            {
                // The 1-based number uses the "00" format, so 1 to 9 get a leading zero and 100
                // and up print in full.
                return "Episode " + (index + 1).ToString("00");
            }

            if (string.Equals(_activePlaybackSection, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase))
            {
                return "Chapter " + (index + 1).ToString("00");
            }

            return string.Equals(_activePlaybackSection, "MUSIC", StringComparison.OrdinalIgnoreCase)
                ? "Track " + (index + 1).ToString("00")
                : _activePlaybackSection;
        }

        /// <summary>
        /// Removes one entry and keeps the active index on the same item where possible.
        /// Out-of-range indexes are ignored.
        /// </summary>
        private void RemoveQueueItem(int index)
        {
            if (index < 0 || index >= _activePlaylistItems.Count)
            {
                return;
            }

            // Whether the removed entry was playing is decided before RemoveAt shifts the indexes.
            var removingActive = index == _activePlaylistIndex;
            _activePlaylistItems.RemoveAt(index);

            // Removing the last entry stops playback and returns before the rows are rebuilt.
            if (_activePlaylistItems.Count == 0)
            {
                StopActiveMedia(true);
                return;
            }

            // Removing an earlier entry shifts the playing one down by one. With five entries
            // playing index 2, removing index 1 leaves index 1, the same item.
            if (index < _activePlaylistIndex)
            {
                _activePlaylistIndex--;
            }
            else if (removingActive)
            {
                // Removing the playing entry starts the entry that moved into its index, or the
                // new last entry if it was last. Removing index 4 of 5 plays index 3.
                if (_activePlaylistIndex >= _activePlaylistItems.Count)
                {
                    _activePlaylistIndex = _activePlaylistItems.Count - 1;
                }

                if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
                {
                    PlayVideoItem(_activePlaylistItems[_activePlaylistIndex], true, _activePlaylistItems, _activePlaylistIndex);
                }
                else
                {
                    PlayAudioItem(_activePlaylistItems[_activePlaylistIndex], _activePlaybackSection, _activePlaylistItems, _activePlaylistIndex);
                }
            }

            RebuildQueueDrawerItems();
            _statusText.Text = "Removed item from queue.";
        }

        /// <summary>
        /// Every open puts focus on the first band and repaints before the slide-in.
        /// </summary>
        private void ShowEqDrawer()
        {
            if (_eqDrawer == null)
            {
                return;
            }

            _eqFocusedIndex = 0;
            UpdateEqVisuals();
            EnsureChromeWindows();
            _eqDrawer.Visibility = Visibility.Visible;
            UpdateChromeWindowPositions();
            if (_eqDrawerWindow != null && !_eqDrawerWindow.IsVisible)
            {
                _eqDrawerWindow.Show();
            }

            _eqDrawer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            var translate = _eqDrawer.RenderTransform as TranslateTransform;
            if (translate != null)
            {
                translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
            UpdateChromeBackdropBlur();
        }

        /// <summary>
        /// Same structure as HideQueueDrawer on the Y axis: an immediate reset to offset 18 with
        /// animate false, otherwise a 180 ms fade and slide that collapses the drawer at its end.
        /// </summary>
        private void HideEqDrawer(bool animate = true)
        {
            if (_eqDrawer == null)
            {
                return;
            }

            if (!animate)
            {
                _eqDrawer.BeginAnimation(OpacityProperty, null);
                _eqDrawer.Opacity = 0;
                var immediateTranslate = _eqDrawer.RenderTransform as TranslateTransform;
                if (immediateTranslate != null)
                {
                    immediateTranslate.BeginAnimation(TranslateTransform.YProperty, null);
                    immediateTranslate.Y = 18;
                }
                _eqDrawer.Visibility = Visibility.Collapsed;
                if (_eqDrawerWindow != null)
                {
                    _eqDrawerWindow.Hide();
                }
                UpdateChromeBackdropBlur();
                return;
            }

            var fade = new DoubleAnimation(_eqDrawer.Opacity, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            fade.Completed += (s, e) =>
            {
                _eqDrawer.Visibility = Visibility.Collapsed;
                if (_eqDrawerWindow != null)
                {
                    _eqDrawerWindow.Hide();
                }
                UpdateChromeBackdropBlur();
            };
            _eqDrawer.BeginAnimation(OpacityProperty, fade);

            var translateOut = _eqDrawer.RenderTransform as TranslateTransform;
            if (translateOut != null)
            {
                translateOut.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(translateOut.Y, 18, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
        }

        /// <summary>
        /// Clears any effect on the home view, screen view and background layer. It runs after
        /// every drawer show and hide, so these three carry no effect after any drawer change.
        /// </summary>
        private void UpdateChromeBackdropBlur()
        {
            if (_homeView != null)
            {
                _homeView.Effect = null;
            }

            if (_screenView != null)
            {
                _screenView.Effect = null;
            }

            if (_backgroundLayer != null)
            {
                _backgroundLayer.Effect = null;
            }
        }

        /// <summary>
        /// Creates each overlay window once, when its content exists. Owned windows stay above the
        /// main window and minimize with it.
        /// </summary>
        private void EnsureChromeWindows()
        {
            if (_mediaControlsWindow == null && _mediaControlsBar != null)
            {
                _mediaControlsWindow = new ChromeOverlayWindow();
                _mediaControlsWindow.Owner = this;
                _mediaControlsWindow.Content = _mediaControlsBar;
            }

            if (_eqDrawerWindow == null && _eqDrawer != null)
            {
                _eqDrawerWindow = new ChromeOverlayWindow();
                _eqDrawerWindow.Owner = this;
                _eqDrawerWindow.Content = _eqDrawer;
            }

            if (_queueDrawerWindow == null && _queueDrawer != null)
            {
                _queueDrawerWindow = new ChromeOverlayWindow();
                _queueDrawerWindow.Owner = this;
                _queueDrawerWindow.Content = _queueDrawer;
            }
        }

        /// <summary>
        /// Places the floating windows in DIPs inside an 18 px margin of the main window. It ends
        /// by re-placing the search keyboard.
        /// </summary>
        private void UpdateChromeWindowPositions()
        {
            // Before load there is no presentation source to convert coordinates through.
            if (!IsLoaded)
            {
                return;
            }

            // An 18 px margin is kept on every side of the main window. The window is maximized,
            // so Left and Top hold its restore position; its on-screen origin, in DIPs, is used.
            var origin = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));
            // Content width is the window width less both margins: 1884 for a 1920-wide window.
            var contentWidth = Math.Max(0, ActualWidth - 36);
            var left = origin.X + 18;

            if (_mediaControlsWindow != null)
            {
                _mediaControlsWindow.Left = left;
                // The controls bar is 84 high and sits on the bottom margin. In a 1920x1080 window
                // its top is origin.Y+978.
                _mediaControlsWindow.Top = origin.Y + Math.Max(0, ActualHeight - 18 - 84);
                _mediaControlsWindow.Width = contentWidth;
                _mediaControlsWindow.Height = 84;
            }

            if (_eqDrawerWindow != null)
            {
                _eqDrawerWindow.Left = left;
                // The EQ drawer sits above the controls bar, with 42 px of space. At 1080 high its
                // top is origin.Y+524.
                _eqDrawerWindow.Top = origin.Y + Math.Max(0, ActualHeight - 84 - 42 - 430);
                _eqDrawerWindow.Width = contentWidth;
                _eqDrawerWindow.Height = 430;
            }

            if (_queueDrawerWindow != null)
            {
                // The queue drawer is a 446-wide column on the right, full height inside the
                // margins. At 1920x1080 its left is origin.X+1456 and its height 1044.
                _queueDrawerWindow.Width = 446;
                _queueDrawerWindow.Height = Math.Max(0, ActualHeight - 36);
                _queueDrawerWindow.Left = origin.X + Math.Max(0, ActualWidth - 18 - _queueDrawerWindow.Width);
                _queueDrawerWindow.Top = origin.Y + 18;
            }
            // The keyboard follows its anchor, which can move with the window, so it is re-placed
            // on every position update.
            UpdateSearchKeyboardOverlay();
        }

        /// <summary>
        /// Created once. Its Content is swapped later in UpdateSearchKeyboardOverlay when a new
        /// keyboard is built.
        /// </summary>
        private void EnsureSearchKeyboardWindow()
        {
            if (_searchKeyboardWindow == null && _searchKeyboardBorder != null)
            {
                _searchKeyboardWindow = new ChromeOverlayWindow();
                _searchKeyboardWindow.Owner = this;
                _searchKeyboardWindow.Content = _searchKeyboardBorder;
            }
        }

        /// <summary>
        /// Only hides the window. The window is kept for the next search screen.
        /// </summary>
        private void HideSearchKeyboardOverlay()
        {
            if (_searchKeyboardWindow != null)
            {
                _searchKeyboardWindow.Hide();
            }
        }

        /// <summary>
        /// Floats the search keyboard in its own window exactly over its placeholder, but only on
        /// a shown search screen with the window up and no screensaver.
        /// </summary>
        private void UpdateSearchKeyboardOverlay()
        {
            // Any failed condition hides the keyboard window. A null presentation source means the
            // anchor is not in a shown visual tree, so it cannot be converted to screen
            // coordinates.
            if (!_inScreen || !string.Equals(_currentScreen, "SEARCH", StringComparison.OrdinalIgnoreCase)
                || _searchKeyboardAnchor == null || _searchKeyboardBorder == null
                || PresentationSource.FromVisual(_searchKeyboardAnchor) == null || !_searchKeyboardAnchor.IsVisible
                || WindowState == WindowState.Minimized
                || (_screensaverOverlay != null && _screensaverOverlay.Visibility == Visibility.Visible))
            {
                HideSearchKeyboardOverlay();
                return;
            }

            // The window is created on first need, using the keyboard border checked as non-null
            // just above.
            EnsureSearchKeyboardWindow();
            // Each search render builds a new keyboard, while the window keeps the first one.
            if (_searchKeyboardWindow.Content != _searchKeyboardBorder)
            {
                _searchKeyboardWindow.Content = _searchKeyboardBorder;
            }

            // The anchor's device-pixel screen point becomes DIPs, the unit Window.Left and Top
            // use. At 150% scaling a point at device x 2880 becomes 1920.
            var topLeft = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice
                .Transform(_searchKeyboardAnchor.PointToScreen(new Point(0, 0)));
            _searchKeyboardWindow.Left = topLeft.X;
            _searchKeyboardWindow.Top = topLeft.Y;
            _searchKeyboardWindow.Width = _searchKeyboardAnchor.ActualWidth;
            _searchKeyboardWindow.Height = _searchKeyboardAnchor.ActualHeight;
            if (!_searchKeyboardWindow.IsVisible)
            {
                _searchKeyboardWindow.Show();
            }
        }
    }
}
