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
        private void StartScreensaverAnimation()
        {
            if (_screensaverAnimationTimer == null)
            {
                _screensaverAnimationTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(16)
                };
                _screensaverAnimationTimer.Tick += (s, e) => AnimateScreensaverFrame();
            }

            _screensaverAnimationTimer.Stop();
            if (_screensaverVisuals.Count > 0)
            {
                _screensaverAnimationTimer.Start();
            }
        }

        private void StopScreensaverAnimation()
        {
            if (_screensaverAnimationTimer != null)
            {
                _screensaverAnimationTimer.Stop();
            }
        }

        private void AnimateScreensaverFrame()
        {
            var seconds = Environment.TickCount / 1000.0;
            // The loop runs backwards because fade-once visuals remove themselves with RemoveAt(i)
            // mid-loop; going backwards keeps the indexes still to be visited valid.
            for (var i = _screensaverVisuals.Count - 1; i >= 0; i--)
            {
                var state = _screensaverVisuals[i];

                var sine = Math.Sin(seconds * state.Speed + state.Phase);
                var spectrum = 0.0f;

                if (state.UseSpectrum && _audioSpectrumLevels.Length > 0)
                {
                    // The modulo wraps SpectrumIndex onto however many spectrum levels exist, so
                    // index 9 with 8 levels reads level 1. The Length check above rules out a
                    // modulo by zero.
                    spectrum = _audioSpectrumLevels[state.SpectrumIndex % _audioSpectrumLevels.Length];
                }
                else if (state.UseSpectrumOpacity && _audioSpectrumLevels.Length > 0)
                {
                    spectrum = _audioSpectrumLevels[state.SpectrumIndex % _audioSpectrumLevels.Length];
                }

                if (state.Orbital)
                {
                    // A spectrum level of 1.0 widens the orbit radius by 35%, and silence leaves
                    // it at the base radius.
                    var pulse = state.UseSpectrumOpacity ? 1.0 + (spectrum * 0.35) : 1.0;
                    var centerX = state.OrbitCenterX + (Math.Cos((seconds * state.Speed) + state.Phase) * state.OrbitRadiusX * pulse);
                    var centerY = state.OrbitCenterY + (Math.Sin((seconds * state.Speed) + state.Phase) * state.OrbitRadiusY * pulse);
                    // Half the size is subtracted so the orbit point is the element's centre, not
                    // its top-left corner. An unset Width is NaN, which fails the > 0 test, so
                    // such elements are placed by their corner.
                    var width = state.Element.Width > 0 ? state.Element.Width / 2.0 : 0.0;
                    var height = state.Element.Height > 0 ? state.Element.Height / 2.0 : 0.0;
                    var left = centerX - width;
                    var top = centerY - height;
                    Canvas.SetLeft(state.Element, left);
                    Canvas.SetTop(state.Element, top);

                    if (state.UseSpectrumOpacity)
                    {
                        // Linear map of spectrum 0..1 onto MinOpacity..MaxOpacity. With 0.2 and
                        // 0.9, a level of 0.5 gives 0.55.
                        state.Element.Opacity = state.MinOpacity + (spectrum * (state.MaxOpacity - state.MinOpacity));
                    }

                    if (state.ScaleTransform != null)
                    {
                        // Scale runs from 0.82 at silence to 1.77 at a full spectrum level.
                        var scale = 0.82 + (spectrum * 0.95);
                        state.ScaleTransform.ScaleX = scale;
                        state.ScaleTransform.ScaleY = scale;
                    }
                }
                else if (state.AnimateHeight)
                {
                    // Spectrum-driven bars never shrink below 18 and sine-driven bars never below
                    // 26, so a bar stays visible even at zero or a negative sine.
                    var heightValue = state.UseSpectrum
                        ? Math.Max(18.0, state.BaseValue + (spectrum * state.Amplitude))
                        : Math.Max(26.0, state.BaseValue + (sine * state.Amplitude));
                    var border = state.Element as Border;
                    if (border != null)
                    {
                        border.Height = heightValue;
                        if (state.AnchorBottom > 0)
                        {
                            // When AnchorBottom is set, the bar grows upward: its top moves so the
                            // bottom edge stays at AnchorBottom. A bar whose top is already at or
                            // below the anchor is left where it is.
                            if (Canvas.GetTop(border) < state.AnchorBottom)
                            {
                                Canvas.SetTop(border, state.AnchorBottom - heightValue);
                            }
                        }
                        if (state.UseSpectrumOpacity)
                        {
                            // Bar opacity runs from 0.28 at silence to 1.0 at a full level.
                            border.Opacity = 0.28 + (spectrum * 0.72);
                        }
                    }
                }
                else if (state.AnimateOpacity)
                {
                    // Durations under one second are raised to one, which also keeps a zero
                    // duration from dividing by zero.
                    var duration = Math.Max(1.0, state.DurationSeconds);
                    var progress = (DateTime.UtcNow - state.StartUtc).TotalSeconds / duration;
                    // The visual expires once its lifetime is used up and is dropped from both the
                    // canvas and the list. continue skips the rest of the frame for that index.
                    if (progress >= 1.0)
                    {
                        _screensaverCanvas.Children.Remove(state.Element);
                        _screensaverVisuals.RemoveAt(i);
                        continue;
                    }

                    // Opacity envelope: fade in over the first 12% of the lifetime, hold until
                    // 82%, then fade out over the last 18%. At progress 0.06 the opacity is 0.5,
                    // and at 0.91 it is also 0.5.
                    double opacity;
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

                    // The clamp guards the ends of the ramps, such as a StartUtc later than now,
                    // which gives a negative progress.
                    state.Element.Opacity = Math.Max(0.0, Math.Min(1.0, opacity));
                    if (state.ScaleTransform != null)
                    {
                        // Scale grows steadily and meets itself at each stage boundary: 0.92 to
                        // 1.0 during the fade-in, 1.0 to 1.03 during the hold, 1.03 to 1.06 during
                        // the fade-out. At progress 0.47 the scale is 1.015.
                        double scale;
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
                    // Default motion is a vertical bob around BaseValue. The minus sign makes a
                    // positive sine move the element up.
                    Canvas.SetTop(state.Element, state.BaseValue - (sine * state.Amplitude));
                }
            }
        }

        private void ApplyPlaybackChromeState()
        {
            UpdateMediaControlsVisibility();
            // Minimal chrome applies only while video is playing and its chrome has been hidden.
            // Audio playback always shows the full chrome.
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
                // Outside minimal mode the bubble keeps its current visibility, and
                // RefreshScanStatusBubble decides whether it shows.
                _scanStatusBubble.Visibility = minimalVideoChrome ? Visibility.Collapsed : _scanStatusBubble.Visibility;
                if (!minimalVideoChrome)
                {
                    RefreshScanStatusBubble();
                }
            }
        }

        private void ToggleEqDrawer()
        {
            // The drawers open only while the media controls bar is showing.
            if (_eqDrawer == null || _mediaControlsBar == null || _mediaControlsBar.Visibility != Visibility.Visible)
            {
                return;
            }

            // A drawer still fading out is still Visible but has opacity at or below 0.5, so
            // toggling during a fade-out counts as closed and reopens it.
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

        private void ShowQueueDrawer()
        {
            if (_queueDrawer == null)
            {
                return;
            }

            // The EQ drawer is hidden at once, without animation, so the two drawers never show
            // together.
            HideEqDrawer(false);
            // Rows are rebuilt before the selection is chosen, because the selection is checked
            // against the new row count.
            RebuildQueueDrawerItems();
            _queueDrawerSelectedIndex = (_activePlaylistIndex >= 0 && _activePlaylistIndex < _queueDrawerRows.Count)
                ? _activePlaylistIndex
                : (_queueDrawerRows.Count > 0 ? 0 : -1);
            UpdateQueueDrawerVisuals();
            // The overlay windows must exist and be positioned before Show, so the drawer appears
            // in place without a jump.
            EnsureChromeWindows();
            _queueDrawer.Visibility = Visibility.Visible;
            UpdateChromeWindowPositions();
            if (_queueDrawerWindow != null && !_queueDrawerWindow.IsVisible)
            {
                _queueDrawerWindow.Show();
            }

            // Fade in and slide in 24 px from the right over 220 ms.
            _queueDrawer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });

            var translate = _queueDrawer.RenderTransform as TranslateTransform;
            if (translate != null)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
            UpdateChromeBackdropBlur();
        }

        /// <summary>
        /// animate=false hides the drawer at once, for example when the other drawer opens.
        /// </summary>
        private void HideQueueDrawer(bool animate = true)
        {
            if (_queueDrawer == null)
            {
                return;
            }

            if (!animate)
            {
                // The running animation must be removed first. Otherwise its held value overrides
                // the local Opacity and X set below.
                _queueDrawer.BeginAnimation(OpacityProperty, null);
                _queueDrawer.Opacity = 0;
                var immediateTranslate = _queueDrawer.RenderTransform as TranslateTransform;
                if (immediateTranslate != null)
                {
                    immediateTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                    // X is reset to 24 so the next show starts from the same offset it slides in
                    // from.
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

            // The fade starts from the current opacity so that cancelling a half-finished show
            // does not jump.
            var fade = new DoubleAnimation(_queueDrawer.Opacity, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The drawer collapses and its window hides only after the fade ends, so the fade
            // stays visible.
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
        /// Rows are added in playlist order, so a row's position in _queueDrawerRows always equals
        /// its index in _activePlaylistItems.
        /// </summary>
        private void RebuildQueueDrawerItems()
        {
            if (_queueDrawerItemsHost == null)
            {
                return;
            }

            _queueDrawerRows.Clear();
            _queueDrawerItemsHost.Children.Clear();

            // An empty queue shows a message instead of rows and clears the selection.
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

            // An existing selection is kept if it is still in range. Otherwise it moves to the
            // playing item, or to the first row.
            if (_queueDrawerSelectedIndex < 0 || _queueDrawerSelectedIndex >= _queueDrawerRows.Count)
            {
                _queueDrawerSelectedIndex = (_activePlaylistIndex >= 0 && _activePlaylistIndex < _queueDrawerRows.Count)
                    ? _activePlaylistIndex
                    : (_queueDrawerRows.Count > 0 ? 0 : -1);
            }
            UpdateQueueDrawerVisuals();
        }

        /// <summary>
        /// The click and remove handlers capture index, so the rows must be rebuilt whenever the
        /// playlist changes, or those indexes point at the wrong items.
        /// </summary>
        private Border BuildQueueDrawerRow(MovieLibraryItem item, int index)
        {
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
            // Some items get a second poster layer under a title overlay. Which ones is decided by
            // ShouldOverlayFallbackTitle.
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

            var removeButton = BuildMediaControlButton("\uE711", 38, false);
            removeButton.MouseLeftButtonUp += (s, e) => RemoveQueueItem(index);
            Grid.SetColumn(removeButton, 2);
            grid.Children.Add(removeButton);

            row.Child = grid;
            row.MouseLeftButtonUp += (s, e) =>
            {
                // A click makes the row both active and the playback target. Video and other
                // sections go to different players.
                _activePlaylistIndex = index;
                UpdateQueueDrawerVisuals();
                if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
                {
                    PlayVideoItem(item, true, _activePlaylistItems, index);
                }
                else
                {
                    PlayAudioItem(item, _activePlaybackSection, _activePlaylistItems, index);
                }
            };

            _queueDrawerRows.Add(row);
            return row;
        }

        /// <summary>
        /// Background and border alpha depend on row state: focused rows 72/132, the active item
        /// 60/92, all others 42/34. A focused row wins over the active one.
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

            if (_queueDrawerSelectedIndex >= 0 && _queueDrawerSelectedIndex < _queueDrawerRows.Count)
            {
                // BringIntoView keeps the keyboard-focused row on screen while stepping through a
                // long queue.
                _queueDrawerRows[_queueDrawerSelectedIndex].BringIntoView();
            }
        }

        private bool HandleQueueDrawerKey(KeyEventArgs e)
        {
            // A drawer under 0.4 opacity is treated as closed, so keys pressed during its fade-out
            // go to other handlers.
            if (_queueDrawer == null || _queueDrawer.Visibility != Visibility.Visible || _queueDrawer.Opacity < 0.4)
            {
                return false;
            }

            if (e.Key == Key.Escape || e.Key == Key.Back || e.Key == Key.Left)
            {
                HideQueueDrawer();
                // Closing the drawer returns focus to the queue button on the media controls bar.
                _mediaControlsFocused = true;
                _mediaControlFocusedIndex = _mediaControlButtons.IndexOf(_mediaQueueButton);
                UpdateMediaControlFocusVisuals();
                return true;
            }

            if (_queueDrawerRows.Count == 0)
            {
                // With no rows, activate and delete keys are still consumed so they do nothing
                // elsewhere.
                return e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Delete;
            }

            if (_queueDrawerSelectedIndex < 0 || _queueDrawerSelectedIndex >= _queueDrawerRows.Count)
            {
                // An out-of-range selection is pulled toward the playing item and clamped into
                // 0..Count-1.
                _queueDrawerSelectedIndex = Math.Max(0, Math.Min(_activePlaylistIndex, _queueDrawerRows.Count - 1));
                UpdateQueueDrawerVisuals();
            }

            if (e.Key == Key.Up)
            {
                // Up and Down stop at the ends of the list and do not wrap.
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

            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                var item = _activePlaylistItems[_queueDrawerSelectedIndex];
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

            if (e.Key == Key.Delete)
            {
                // RemoveQueueItem rebuilds the rows, so the selection is clamped afterwards.
                // Deleting the last row moves the selection to the new last row.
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

        private string GetQueueItemSubtitle(MovieLibraryItem item, int index)
        {
            if (!string.IsNullOrWhiteSpace(item.Subtitle))
            {
                return item.Subtitle;
            }

            if (string.Equals(_activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
            {
                // "00" pads the number to two digits, so index 0 shows as "Episode 01".
                return "Episode " + (index + 1).ToString("00");
            }

            if (string.Equals(_activePlaybackSection, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase))
            {
                return "Chapter " + (index + 1).ToString("00");
            }

            // Sections that are not recognised use the section name as the subtitle.
            return string.Equals(_activePlaybackSection, "MUSIC", StringComparison.OrdinalIgnoreCase)
                ? "Track " + (index + 1).ToString("00")
                : _activePlaybackSection;
        }

        private void RemoveQueueItem(int index)
        {
            if (index < 0 || index >= _activePlaylistItems.Count)
            {
                return;
            }

            // Whether the active item is being removed must be known before RemoveAt shifts the
            // indexes.
            var removingActive = index == _activePlaylistIndex;
            _activePlaylistItems.RemoveAt(index);

            // Removing the last item stops playback, and no other bookkeeping is done.
            if (_activePlaylistItems.Count == 0)
            {
                StopActiveMedia(true);
                return;
            }

            // Removing an item before the active one shifts the active index down. For example,
            // with active 3, removing 1 makes it 2.
            if (index < _activePlaylistIndex)
            {
                _activePlaylistIndex--;
            }
            else if (removingActive)
            {
                // If the active item was last in the list, the new last item plays; otherwise the
                // item that moved into its slot plays.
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

        private void ShowEqDrawer()
        {
            if (_eqDrawer == null)
            {
                return;
            }

            // Each time the EQ drawer opens, focus starts on the first control.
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
                // The EQ drawer slides up 18 px while it fades in.
                translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            }
            UpdateChromeBackdropBlur();
        }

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
        /// All three layers have their effect cleared whether or not a drawer is open.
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
        /// Windows are created once, on first need. Setting Content moves each element into its own
        /// owned window, which stays above the main window and follows it when minimised.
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

        private void UpdateChromeWindowPositions()
        {
            if (!IsLoaded)
            {
                return;
            }

            // An 18 px margin is kept on every side of the main window.
            var contentWidth = Math.Max(0, ActualWidth - 36);
            var left = Left + 18;

            if (_mediaControlsWindow != null)
            {
                _mediaControlsWindow.Left = left;
                // The controls bar is 84 high and sits on the bottom margin. In a 1920x1080 window
                // its top is Top+978.
                _mediaControlsWindow.Top = Top + Math.Max(0, ActualHeight - 18 - 84);
                _mediaControlsWindow.Width = contentWidth;
                _mediaControlsWindow.Height = 84;
            }

            if (_eqDrawerWindow != null)
            {
                _eqDrawerWindow.Left = left;
                // The EQ drawer sits above the controls bar, with 42 px of space. At 1080 high its
                // top is Top+524.
                _eqDrawerWindow.Top = Top + Math.Max(0, ActualHeight - 84 - 42 - 430);
                _eqDrawerWindow.Width = contentWidth;
                _eqDrawerWindow.Height = 430;
            }

            if (_queueDrawerWindow != null)
            {
                // The queue drawer is a fixed 446 wide, right-aligned, and fills the height inside
                // the margins.
                _queueDrawerWindow.Width = 446;
                _queueDrawerWindow.Height = Math.Max(0, ActualHeight - 36);
                _queueDrawerWindow.Left = Left + Math.Max(0, ActualWidth - 18 - _queueDrawerWindow.Width);
                _queueDrawerWindow.Top = Top + 18;
            }
            UpdateSearchKeyboardOverlay();
        }

        private void EnsureSearchKeyboardWindow()
        {
            if (_searchKeyboardWindow == null && _searchKeyboardBorder != null)
            {
                _searchKeyboardWindow = new ChromeOverlayWindow();
                _searchKeyboardWindow.Owner = this;
                _searchKeyboardWindow.Content = _searchKeyboardBorder;
            }
        }

        private void HideSearchKeyboardOverlay()
        {
            if (_searchKeyboardWindow != null)
            {
                _searchKeyboardWindow.Hide();
            }
        }
    }
}
