/*
 * Small sealed handler classes capture a MainWindow plus values such as an index, label, grid
 * position or playlist item, and expose methods that WPF mouse events, a NAudio playback stop or a
 * DispatcherTimer tick invoke. Most handlers copy their captured values into the window's focus
 * and selection fields, then call the matching window Update...Visuals method so the screen
 * reflects the new state. Some also play a move or select sound, start playback or open an
 * overlay. The public fields are set after construction, so window and the captured values must be
 * assigned before a method is attached to an event.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MediaCenter.Wpf
{
    public partial class MainWindow : Window
    {
        private sealed class PlayAllClickHandler
        {
            public MainWindow window;
            public string section;

            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                window.PlayCurrentLibraryCollection(section);
                // Marking the event handled stops the routed mouse event from bubbling to
                // enclosing elements, which could otherwise react to the same click.
                e.Handled = true;
            }
        }
        private sealed class MovieJumpChipHandlers
        {
            public string label;
            public int index;
            public MainWindow window;
            /// <summary>
            /// Hovering a chip only moves jump-bar focus and redraws; unlike HandleClick, it does
            /// not jump to the group.
            /// </summary>
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                window._movieJumpBarFocused = true;
                window._movieJumpIndex = index;
                window.UpdateMovieJumpBarVisuals();
            }
            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                window._movieJumpBarFocused = true;
                window._movieJumpIndex = index;
                window.JumpToMovieGroup(label);
                e.Handled = true;
            }
        }
        private sealed class MovieTileHandlers
        {
            public MainWindow window;
            public int index;
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                // The index check means repeated MouseEnter events on the tile that is already
                // selected do not replay the move sound or redraw.
                if (window._movieSelectedIndex != index)
                {
                    window._movieSelectedIndex = index;
                    window.UpdateMovieSelectionVisuals();
                    window.PlaySoundFile(window._moveSoundPath, "move", 420);
                }
            }
            /// <summary>
            /// Clicking works in two steps: the first click on an unselected tile selects it with
            /// the select sound, and a second click on the now-selected tile opens the details
            /// overlay.
            /// </summary>
            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                if (window._movieSelectedIndex != index)
                {
                    window._movieSelectedIndex = index;
                    window.UpdateMovieSelectionVisuals();
                    window.PlaySoundFile(window._selectSoundPath, "select", 560);
                }
                else
                {
                    window.ShowMovieDetailsOverlay();
                }
            }
        }
        private sealed class LibraryDetailActionHandlers
        {
            public int index;
            public MainWindow window;
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                window._libraryDetailActionsFocused = true;
                window._libraryDetailActionIndex = index;
                window.UpdateLibraryDetailActionVisuals();
            }
            /// <summary>
            /// A click sets the same focus and index as hovering; it does not run the action
            /// itself.
            /// </summary>
            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                window._libraryDetailActionsFocused = true;
                window._libraryDetailActionIndex = index;
                window.UpdateLibraryDetailActionVisuals();
            }
        }
        private sealed class AudioPlaybackStoppedHandler
        {
            public MainWindow window;
            public NAudio.Wave.StoppedEventArgs e;
            /// <summary>
            /// The order of checks matters: a manual stop is tested first and its flag is cleared,
            /// so only the next stop after StopActiveMedia is ignored. A stop carrying an exception
            /// is reported before end-of-track detection is tried.
            /// </summary>
            public void Handle()
            {
                if (window._manualAudioStop)
                {
                    window._manualAudioStop = false;
                }
                else if (e != null && e.Exception != null)
                {
                    window.AppendUiLog("audio failed: " + e.Exception);
                    window._statusText.Text = "Audio playback failed: " + e.Exception.Message;
                    window.StopActiveMedia(true);
                }
                else
                {
                    // A stop counts as the natural end when the reader is within 120 ms of its
                    // total length. For example, with a TotalTime of 180.000 s, a CurrentTime of
                    // 179.900 s advances the playlist. A stop at 90 s with no exception does
                    // nothing.
                    bool finishedNaturally = window._audioReader != null
                        && window._audioReader.CurrentTime >= window._audioReader.TotalTime.Subtract(TimeSpan.FromMilliseconds(120));
                    if (finishedNaturally)
                    {
                        window.AdvancePlaylist(1);
                    }
                }
            }
        }
        private sealed class SettingsRowHandlers
        {
            public int rowIndex;
            public MainWindow window;
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                if (window._settingsSelectedIndex != rowIndex)
                {
                    // Clearing the screensaver-options focus returns focus to the settings rows
                    // before the row selection changes.
                    window._settingsScreensaverOptionsFocused = false;
                    window._settingsSelectedIndex = rowIndex;
                    window.UpdateSettingsScreenVisuals();
                    window.PlaySoundFile(window._moveSoundPath, "move", 420);
                }
            }
            /// <summary>
            /// This is async void because it is an event handler. The row selection, visual update
            /// and sound all happen before the awaited activation runs.
            /// </summary>
            public async void HandleClick(object s, MouseButtonEventArgs e)
            {
                window._settingsScreensaverOptionsFocused = false;
                window._settingsSelectedIndex = rowIndex;
                window.UpdateSettingsScreenVisuals();
                window.PlaySoundFile(window._selectSoundPath, "select", 560);
                await window.ActivateSettingsItemAsync();
            }
        }
        private sealed class SearchKeyHandlers
        {
            public string label;
            /// <summary>
            /// These fields hold the key's row and column in the on-screen keyboard grid, so
            /// hovering or clicking also moves keyboard-style focus to that key.
            /// </summary>
            public int rowCapture;
            public int colCapture;
            public MainWindow window;
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                // Pointing at a key takes focus away from the search box, so later focus visuals
                // highlight the key instead.
                window._searchBoxFocused = false;
                window._searchKeyRow = rowCapture;
                window._searchKeyColumn = colCapture;
                window.UpdateSearchFocusVisuals();
            }
            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                window._searchBoxFocused = false;
                window._searchKeyRow = rowCapture;
                window._searchKeyColumn = colCapture;
                window.UpdateSearchFocusVisuals();
                window.PressSearchKey(label);
            }
        }
        private sealed class ScreensaverOptionHandlers
        {
            public MainWindow window;
            public int index;
            public void HandleMouseEnter(object s, MouseEventArgs e)
            {
                window._settingsScreensaverOptionsFocused = true;
                window._settingsScreensaverOptionIndex = index;
                window.UpdateScreensaverDetailPaneVisuals();
            }
            public void HandleClick(object s, MouseButtonEventArgs e)
            {
                window._settingsScreensaverOptionsFocused = true;
                window._settingsScreensaverOptionIndex = index;
                // A click always applies a delta of +1 to the focused option. The click is also
                // marked handled so the settings row underneath does not receive it.
                window.ApplyScreensaverOptionDelta(1);
                window.PlaySoundFile(window._selectSoundPath, "select", 560);
                e.Handled = true;
            }
        }

        private sealed class QueueRowHandlers
        {
            public MainWindow window;
            public MovieLibraryItem item;
            public int index;
            /// <summary>
            /// The captured index is the row's position when the handler was created, so it must
            /// still match the queue when the remove click arrives.
            /// </summary>
            public void HandleRemoveClick(object s, MouseButtonEventArgs e)
            {
                window.RemoveQueueItem(index);
                e.Handled = true;
            }
            public void HandleRowClick(object s, MouseButtonEventArgs e)
            {
                window._queueDrawerSelectedIndex = index;
                window.UpdateQueueDrawerVisuals();
                // The section is compared case-insensitively. Only "video" plays through the video
                // path; any other section is treated as audio and passed on to PlayAudioItem.
                if (string.Equals(window._activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
                {
                    window._activePlaylistIndex = index;
                    window.PlayVideoItem(item, true, window._activePlaylistItems, index);
                }
                else
                {
                    window._activePlaylistIndex = index;
                    window.PlayAudioItem(item, window._activePlaybackSection, window._activePlaylistItems, index);
                }
                e.Handled = true;
            }
        }
        private sealed class CardSettleTimerHandler
        {
            public DispatcherTimer settleTimer;
            public MainWindow window;
            /// <summary>
            /// The timer is stopped first so the settle animation runs once per start. The
            /// animations then return the selected card's scale to 1.0 and its vertical offset to
            /// 0, each with a duration argument of 240.
            /// </summary>
            public void HandleTick(object s, EventArgs e)
            {
                settleTimer.Stop();
                AnimateDouble(window._selectedCardScale, ScaleTransform.ScaleXProperty, 1.0, 240);
                AnimateDouble(window._selectedCardScale, ScaleTransform.ScaleYProperty, 1.0, 240);
                AnimateDouble(window._selectedCardTranslate, TranslateTransform.YProperty, 0.0, 240);
            }
        }
    }
}
