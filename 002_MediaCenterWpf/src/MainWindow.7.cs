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
        private sealed partial class t
        {
            public MainWindow ey;
            public string section;

            public void ez(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                ey.PlayCurrentLibraryCollection(section);
                e.Handled = true;
            }
        }
        private sealed class u
        {
            public string label;
            public int index;
            public MainWindow fa;
            public u() { }
            public void fb(object s, System.Windows.Input.MouseEventArgs e)
            {
                fa._movieJumpBarFocused = true;
                fa._movieJumpIndex = index;
                fa.UpdateMovieJumpBarVisuals();
            }
            public void fc(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                fa._movieJumpBarFocused = true;
                fa._movieJumpIndex = index;
                fa.JumpToMovieGroup(label);
                e.Handled = true;
            }
        }
        private sealed class v
        {
            public MainWindow fd;
            public int index;
            public v() { }
            public void fe(object s, System.Windows.Input.MouseEventArgs e)
            {
                // Hovering an already selected card does nothing, which avoids replaying the move
                // sound on every mouse movement over it.
                if (!(fd._movieSelectedIndex == index))
                {
                    fd._movieSelectedIndex = index;
                    fd.UpdateMovieSelectionVisuals();
                    fd.PlaySoundFile(fd._moveSoundPath, "move", 420);
                }
            }
            public void ff(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // A first click only selects the card; a click on the card that is already
                // selected opens its details overlay.
                if (!(fd._movieSelectedIndex == index))
                {
                    fd._movieSelectedIndex = index;
                    fd.UpdateMovieSelectionVisuals();
                    fd.PlaySoundFile(fd._selectSoundPath, "select", 560);
                }
                else
                {
                    fd.ShowMovieDetailsOverlay();
                }
            }
        }
        private sealed class w
        {
            public int index;
            public MainWindow fg;
            public w() { }
            public void fh(object s, System.Windows.Input.MouseEventArgs e)
            {
                fg._libraryDetailActionsFocused = true;
                fg._libraryDetailActionIndex = index;
                fg.UpdateLibraryDetailActionVisuals();
            }
            public void fi(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                fg._libraryDetailActionsFocused = true;
                fg._libraryDetailActionIndex = index;
                fg.UpdateLibraryDetailActionVisuals();
            }
        }
        private sealed class x
        {
            public MainWindow fj;
            public NAudio.Wave.StoppedEventArgs e;
            public x() { }
            public void fk()
            {
                // A stop requested by the app itself only clears the flag, so it is neither
                // reported as a failure nor treated as the end of a track and advanced.
                if (fj._manualAudioStop)
                {
                    fj._manualAudioStop = false;
                }
                else if (e != null && e.Exception != null)
                {
                    fj.AppendUiLog("audio failed: " + e.Exception);
                    fj._statusText.Text = "Audio playback failed: " + e.Exception.Message;
                    // A playback error tears down the active media instead of advancing, so a
                    // failing file does not cascade through the rest of the playlist.
                    fj.StopActiveMedia(true);
                }
                else
                {
                    // NAudio's Stopped event also fires on a natural end; a position within 120 ms
                    // of the total length counts as the track having finished, so a reader stopped
                    // earlier does not advance the playlist.
                    bool finishedNaturally = fj._audioReader != null
                        && fj._audioReader.CurrentTime >= fj._audioReader.TotalTime.Subtract(TimeSpan.FromMilliseconds(120));
                    if (finishedNaturally)
                    {
                        // Moves on to the next playlist entry only after a natural finish.
                        fj.AdvancePlaylist(1);
                    }
                }
            }
        }
        private sealed class y
        {
            public int rowIndex;
            public MainWindow fl;
            public y() { }
            public void fm(object s, System.Windows.Input.MouseEventArgs e)
            {
                // As with movie cards, hovering the current row neither redraws nor plays a sound.
                if (!(fl._settingsSelectedIndex == rowIndex))
                {
                    fl._settingsScreensaverOptionsFocused = false;
                    fl._settingsSelectedIndex = rowIndex;
                    fl.UpdateSettingsScreenVisuals();
                    fl.PlaySoundFile(fl._moveSoundPath, "move", 420);
                }
            }
            /// <summary>
            /// Async void because it is wired directly as a mouse event handler; exceptions from
            /// the awaited activation are not observed by the caller.
            /// </summary>
            public async void fn(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Clicking a row always leaves the screensaver option pane, even when the row was
                // already selected, and then activates it like a confirm key.
                fl._settingsScreensaverOptionsFocused = false;
                fl._settingsSelectedIndex = rowIndex;
                fl.UpdateSettingsScreenVisuals();
                fl.PlaySoundFile(fl._selectSoundPath, "select", 560);
                await fl.ActivateSettingsItemAsync();
            }
        }
        private sealed class aa
        {
            public string label;
            public int rowCapture;
            public int colCapture;
            public MainWindow ft;
            public aa() { }
            public void fu(object s, System.Windows.Input.MouseEventArgs e)
            {
                ft._searchBoxFocused = false;
                ft._searchKeyRow = rowCapture;
                ft._searchKeyColumn = colCapture;
                ft.UpdateSearchFocusVisuals();
            }
            public void fv(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                ft._searchBoxFocused = false;
                ft._searchKeyRow = rowCapture;
                ft._searchKeyColumn = colCapture;
                ft.UpdateSearchFocusVisuals();
                ft.PressSearchKey(label);
            }
        }
        private sealed class ab
        {
            public MainWindow fw;
            public int index;
            public ab() { }
            public void fx(object s, System.Windows.Input.MouseEventArgs e)
            {
                fw._settingsScreensaverOptionsFocused = true;
                fw._settingsScreensaverOptionIndex = index;
                fw.UpdateScreensaverDetailPaneVisuals();
            }
            public void fy(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                fw._settingsScreensaverOptionsFocused = true;
                fw._settingsScreensaverOptionIndex = index;
                // Clicking a screensaver option steps it forward by one, the same as a positive
                // adjustment from the keyboard.
                fw.ApplyScreensaverOptionDelta(1);
                fw.PlaySoundFile(fw._selectSoundPath, "select", 560);
                // Marks the click handled so it does not reach the enclosing settings row and
                // trigger its own activation.
                e.Handled = true;
            }
        }

        private sealed class ae
        {
            public MainWindow gm;
            public MovieLibraryItem item;
            public int index;
            public ae() { }
            public void gn(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                gm.RemoveQueueItem(index);
                e.Handled = true;
            }
            public void go(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                gm._queueDrawerSelectedIndex = index;
                gm.UpdateQueueDrawerVisuals();
                // The playback section decides whether the chosen queue entry restarts as video or
                // as audio; in both cases the playlist index is moved to it first.
                if (string.Equals(gm._activePlaybackSection, "video", StringComparison.OrdinalIgnoreCase))
                {
                    gm._activePlaylistIndex = index;
                    gm.PlayVideoItem(item, true, gm._activePlaylistItems, index);
                }
                else
                {
                    gm._activePlaylistIndex = index;
                    gm.PlayAudioItem(item, gm._activePlaybackSection, gm._activePlaylistItems, index);
                }
                e.Handled = true;
            }
        }
        private sealed class af
        {
            public DispatcherTimer settleTimer;
            public MainWindow gp;
            public af() { }
            /// <summary>
            /// One-shot timer: it stops itself, then eases the selected card back to scale 1 and
            /// vertical offset 0 over 240 ms.
            /// </summary>
            public void gq(object s, EventArgs e)
            {
                settleTimer.Stop();
                AnimateDouble(gp._selectedCardScale, ScaleTransform.ScaleXProperty, 1.0, 240);
                AnimateDouble(gp._selectedCardScale, ScaleTransform.ScaleYProperty, 1.0, 240);
                AnimateDouble(gp._selectedCardTranslate, TranslateTransform.YProperty, 0.0, 240);
            }
        }
    }
}
