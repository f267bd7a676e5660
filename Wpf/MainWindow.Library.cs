/*
 * Runs the library browsing screens of the main window. It asks a host process for library items
 * as JSON, keeps a drill-down stack for collection tiles, and moves the keyboard selection across
 * a column-major tile grid, a letter jump bar, list rows and detail action buttons.
 * LoadLibraryItemsFromHost builds a "browse" command, strips control characters from the output
 * and deserializes it; a failure gives an empty list and a status message. The key handler and the
 * visual refresh methods share fields such as _libraryItems, _librarySelectedIndex and the focus
 * flags, so selection and focus changes are paired with the matching refresh call. The settings
 * and search screens are built here too, and each clears its own row or key lists before filling
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MediaCenter.Wpf
{
    public partial class MainWindow : Window
    {
        // Translates the current library screen to its root tree level key.
        private static string GetRootLibraryLevel(string screenName)
        {
            // Null becomes an empty string, and trimming and upper-casing make the match tolerant,
            // so " music " maps to "artists" and any unknown name falls to "items".
            string key = (screenName ?? "").Trim().ToUpperInvariant();
            switch (key)
            {
                case "MUSIC": return "artists";
                case "TV": return "shows";
                case "AUDIOBOOKS": return "authors";
                default: return "items";
            }
        }

        // Pulls live library items for a rail screen from the host.
        private List<MovieLibraryItem> LoadLibraryItemsFromHost(string screenName)
        {
            // With blank level and parent key, neither optional argument is appended, so the
            // command is just "browse <category>".
            return LoadLibraryItemsFromHost(screenName, string.Empty, string.Empty);
        }

        // Drill-down overload: passes level/parent key through so collection tiles
        // expand into their children. A host/parse failure yields an empty list plus a status
        // message.
        private List<MovieLibraryItem> LoadLibraryItemsFromHost(string screenName, string level, string parentKey)
        {
            // The category is lower-cased here, while the failure message at the status bar keeps
            // the screen name as the caller passed it.
            string category = screenName.Trim().ToLowerInvariant();
            string args = "browse " + category;
            if (!string.IsNullOrWhiteSpace(level))
            {
                // Level and parent key are URI-escaped so that a value with spaces or slashes
                // stays one argument token; for example, a parent key "AC/DC Live" becomes
                // "AC%2FDC%20Live".
                args = args + " " + Uri.EscapeDataString(level);
            }
            if (!string.IsNullOrWhiteSpace(parentKey))
            {
                args = args + " " + Uri.EscapeDataString(parentKey);
            }

            // A non-zero exit code or blank stdout is treated as failure before any parsing is
            // tried, so the serializer never sees empty input.
            HostCommandResult result = RunHostProcess(args);
            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut))
            {
                AppendUiLog(category + " browse failed: args=\"" + args + "\" exit=" + result.ExitCode +
                            " stderr=" + (result.StdErr ?? "").Trim());
                // Stderr text is shown as it is when there is any; otherwise a generic message
                // names the screen.
                _statusText.Text = string.IsNullOrWhiteSpace(result.StdErr) ? "Unable to load " + screenName + "." : result.StdErr;
                return new List<MovieLibraryItem>();
            }

            try
            {
                DataContractJsonSerializer serializer = CreateBrowseSerializer();
                // The output is sanitized first and then re-encoded as UTF-8 bytes, because the
                // serializer reads from a stream rather than a string.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(SanitizeHostJson(result.StdOut))))
                {
                    BrowseLibraryResponse response = serializer.ReadObject(stream) as BrowseLibraryResponse;
                    AppendUiLog(category + " browse parsed: args=\"" + args + "\" count=" +
                                (response == null || response.Items == null ? 0 : response.Items.Count));
                    // On success the caller receives response.Items itself. A null response, such
                    // as when the cast fails, or a missing item array gives a new empty list
                    // instead of null.
                    return response == null || response.Items == null ? new List<MovieLibraryItem>() : response.Items;
                }
            }
            catch (Exception ex)
            {
                // Any deserialization exception is caught, logged in full with the arguments, and
                // turned into an empty list, so a bad payload never ends the key or screen flow.
                AppendUiLog(category + " browse parse failed: args=\"" + args + "\" " + ex);
                _statusText.Text = screenName + " response parsing failed: " + ex.Message;
                return new List<MovieLibraryItem>();
            }
        }

        private DataContractJsonSerializer CreateBrowseSerializer()
        {
            // MaxItemsInObjectGraph is raised to int.MaxValue so that very large libraries are not
            // cut off by the serializer's object limit. UseSimpleDictionaryFormat reads
            // dictionaries as plain JSON objects instead of arrays of key/value pairs.
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                MaxItemsInObjectGraph = int.MaxValue,
                UseSimpleDictionaryFormat = true
            };
            return new DataContractJsonSerializer(typeof(BrowseLibraryResponse), settings);
        }

        // DataContractJsonSerializer rejects raw control characters, so strip the C0 range
        // (except tab, CR and LF) before parsing.
        private static string SanitizeHostJson(string json)
        {
            // Null or empty input returns an empty string, which the caller then hands to the
            // serializer, and the serializer throws there.
            if (string.IsNullOrEmpty(json))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(json.Length);
            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];
                bool controlChar = !(ch == '\r' || ch == '\n' || ch == '\t') && ch < 0x20;
                if (!controlChar)
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        // Refresh tile/row borders, scales, glow, and shadows for the rail.
        private void UpdateLibrarySelectionVisuals()
        {
            // With no items, nothing is restyled, so tiles and rows left over from an earlier list
            // keep their look.
            if (_libraryItems.Count == 0)
            {
                return;
            }

            // An index past the end is clamped to the last item. A negative index is left as it
            // is, which means no tile or row is highlighted.
            if (_librarySelectedIndex >= _libraryItems.Count)
            {
                _librarySelectedIndex = _libraryItems.Count - 1;
            }

            Color cyanColor = Colors.White;
            // The border brush for the selected tile or row is shared across the loops. The other
            // brushes are created fresh for each element on every call.
            SolidColorBrush cyanBrush = new SolidColorBrush(Color.FromArgb(154, 255, 255, 255));

            for (int i = 0; i < _libraryTileBorders.Count; i++)
            {
                // Tiles and rows are indexed by the same _librarySelectedIndex. Whichever list the
                // current screen filled gets the highlight, and the other list is usually empty.
                bool selected = i == _librarySelectedIndex;
                _libraryTileBorders[i].Background = selected ? new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)) :
                    new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                _libraryTileBorders[i].BorderBrush = selected ? cyanBrush : new SolidColorBrush(Color.FromArgb(18, 255, 255, 255));
                DropShadowEffect tileShadow = _libraryTileBorders[i].Effect as DropShadowEffect;
                // Only tiles that already carry a DropShadowEffect get the glow; for other tiles
                // the shadow step is skipped.
                if (tileShadow != null)
                {
                    tileShadow.BlurRadius = selected ? 42 : 0;
                    tileShadow.Opacity = selected ? 1 : 0;
                    tileShadow.Color = cyanColor;
                }
                // The selected tile is scaled to 1.028, about 2.8% larger. Every other tile is
                // reset to 1.0, so an earlier selection does not stay enlarged.
                _libraryTileScales[i].ScaleX = selected ? 1.028 : 1.0;
                _libraryTileScales[i].ScaleY = selected ? 1.028 : 1.0;
            }

            for (int i = 0; i < _libraryRowBorders.Count; i++)
            {
                bool selected = i == _librarySelectedIndex;
                _libraryRowBorders[i].Background = selected ? new SolidColorBrush(Color.FromArgb(42, 255, 255, 255)) :
                    new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                _libraryRowBorders[i].BorderBrush = selected ? cyanBrush : new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
                DropShadowEffect rowShadow = _libraryRowBorders[i].Effect as DropShadowEffect;
                if (rowShadow != null)
                {
                    rowShadow.BlurRadius = selected ? 36 : 0;
                    rowShadow.Color = Colors.White;
                }
            }

            if (_libraryJumpBorders.Count > 0)
            {
                // The jump bar is refreshed as part of every selection refresh, which is how
                // leaving the bar in JumpToLibraryGroup clears its highlight.
                UpdateLibraryJumpBarVisuals();
            }

            // The tile list is checked first for scrolling; the row list is used only when the
            // index is beyond the tile count, for example on a list-mode screen with no tiles.
            if (_librarySelectedIndex >= 0 && _librarySelectedIndex < _libraryTileBorders.Count)
            {
                _libraryTileBorders[_librarySelectedIndex].BringIntoView();
            }
            else if (_librarySelectedIndex >= 0 && _librarySelectedIndex < _libraryRowBorders.Count)
            {
                _libraryRowBorders[_librarySelectedIndex].BringIntoView();
            }

            // Detail actions are restyled on every selection change, so their focus highlight
            // always follows _libraryDetailActionsFocused.
            UpdateLibraryDetailActionVisuals();
        }

        private void UpdateLibraryDetailActionVisuals()
        {
            Color cyanColor = Colors.White;

            for (int i = 0; i < _libraryDetailActionButtons.Count; i++)
            {
                // An action button shows as selected only while focus is in the actions column, so
                // the stored index can stay unchanged while the list has focus.
                bool selected = _libraryDetailActionsFocused && (i == _libraryDetailActionIndex);
                _libraryDetailActionButtons[i].BorderBrush = selected ? new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)) :
                    new SolidColorBrush(Color.FromArgb(42, 255, 255, 255));
                // A new shadow effect replaces the button's effect on each call, instead of an
                // existing effect being changed in place as for tiles.
                _libraryDetailActionButtons[i].Effect = new DropShadowEffect
                {
                    BlurRadius = selected ? 24 : 0,
                    Color = cyanColor,
                    ShadowDepth = 0,
                    Opacity = 1
                };
            }
        }

        // --------------------------- Library jump bar ---------------------------

        private void UpdateLibraryJumpBarVisuals()
        {
            // The highlight brushes depend on _librarySection and are looked up once for each
            // refresh, not once for each label.
            Brush activeBrush = GetJumpBarActiveBrush(_librarySection);
            Brush frameBrush = GetJumpBarBorderBrush(_librarySection);
            for (int i = 0; i < _libraryJumpBorders.Count; i++)
            {
                // A label is lit only while the bar itself has focus, so moving down into the grid
                // turns off all of them.
                bool labelFocused = _libraryJumpBarFocused && i == _libraryJumpIndex;
                _libraryJumpBorders[i].Background = labelFocused ? activeBrush : new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
                _libraryJumpBorders[i].BorderBrush = labelFocused ? frameBrush : new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
            }
        }

        private void JumpToLibraryGroup(string label)
        {
            if (_libraryItems.Count == 0)
            {
                return;
            }

            // The scan stops at the first item whose jump label matches, case-insensitively, which
            // assumes items are grouped by label. With no match, selection and bar focus stay as
            // they were.
            int match = -1;
            for (int i = 0; i < _libraryItems.Count; i++)
            {
                string itemLabel = GetMovieJumpLabel(_libraryItems[i]);
                if (string.Equals(itemLabel, label, StringComparison.OrdinalIgnoreCase))
                {
                    match = i;
                    break;
                }
            }

            if (match >= 0)
            {
                _librarySelectedIndex = match;
                // A successful jump hands focus back to the grid; the bar highlight is cleared by
                // the jump-bar refresh inside UpdateLibrarySelectionVisuals.
                _libraryJumpBarFocused = false;
                UpdateLibrarySelectionVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
            }
        }

        // Keyboard handling for the library rail (grid, jump bar, detail rows).
        private bool HandleLibraryScreenKey(string screenName, KeyEventArgs e)
        {
            // List mode and grid mode have separate navigation below; only Back/Escape and the
            // empty-list check are shared.
            bool listMode = IsLibraryListMode(screenName);

            // Esc / Backspace pops the drill-down stack one level.
            if (e.Key == Key.Back || e.Key == Key.Escape)
            {
                // When the stack is empty, the method returns false, so the caller can leave the
                // screen itself.
                if (_libraryBrowseStack.Count > 0)
                {
                    LibraryBrowseState prior = _libraryBrowseStack.Pop();
                    _librarySection = prior.Section;
                    _libraryBrowseLevel = prior.Level;
                    _libraryParentKey = prior.ParentKey;
                    _libraryHeaderTitle = prior.HeaderTitle;
                    // The saved section, level, parent key and header are restored before the
                    // screen is rebuilt, so the rebuild works from the popped level.
                    _screenContentHost.Children.Clear();
                    _screenContentHost.Children.Add(BuildLibraryRailScreen(screenName));
                    if (_libraryItems.Count > 0)
                    {
                        // The saved index is clamped to the reloaded list. For example, a saved
                        // index of 12 with 5 items now gives 4.
                        _librarySelectedIndex = Math.Max(0, Math.Min(_libraryItems.Count - 1, prior.SelectedIndex));
                        UpdateLibrarySelectionVisuals();
                    }
                    PlaySoundFile(_backSoundPath, "back", 500);
                    return true;
                }
                // empty stack: leave the key to the caller
                return false;
            }

            // With no items, every key except Back/Escape is passed to the caller.
            if (_libraryItems.Count == 0)
            {
                return false;
            }

            // The jump bar is only reachable in grid mode, where Up from the top row of a column
            // gives it focus.
            if (!listMode && _libraryJumpBarFocused)
            {
                if (e.Key == Key.Left && _libraryJumpIndex > 0)
                {
                    _libraryJumpIndex--;
                    UpdateLibraryJumpBarVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                if (e.Key == Key.Right && _libraryJumpIndex < _libraryJumpBorders.Count - 1)
                {
                    _libraryJumpIndex++;
                    UpdateLibraryJumpBarVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    // Index 0 is the "#" group and index n stands for the nth letter. For example,
                    // index 3 gives 'A' + 2 = "C", and index 26 gives "Z".
                    string label = _libraryJumpIndex == 0 ? "#" : ((char)('A' + (_libraryJumpIndex - 1))).ToString();
                    JumpToLibraryGroup(label);
                    return true;
                }
                // Leaving the bar downward keeps the current tile selection and only picks the
                // first item when nothing was selected.
                if (e.Key == Key.Down)
                {
                    _libraryJumpBarFocused = false;
                    UpdateLibraryJumpBarVisuals();
                    if (_librarySelectedIndex < 0 && _libraryItems.Count > 0)
                    {
                        _librarySelectedIndex = 0;
                        UpdateLibrarySelectionVisuals();
                    }
                    return true;
                }
                // Left at index 0 passes the first Left check, because it needs an index above 0,
                // and reaches this one, which sends focus to the back button.
                if (e.Key == Key.Left && _libraryJumpIndex == 0)
                {
                    _backButtonFocused = true;
                    SetBackButtonHighlight(true);
                    return true;
                }
                // Other keys while the bar has focus are not handled, so the grid does not move
                // behind the bar.
                return false;
            }

            if (listMode)
            {
                if (_libraryDetailActionsFocused)
                {
                    // Up from the first action leaves the actions column for the back button and
                    // clears the action highlight.
                    if (e.Key == Key.Up)
                    {
                        if (_libraryDetailActionIndex > 0)
                        {
                            _libraryDetailActionIndex--;
                            UpdateLibraryDetailActionVisuals();
                            PlaySoundFile(_moveSoundPath, "move", 420);
                            return true;
                        }

                        _libraryDetailActionsFocused = false;
                        _backButtonFocused = true;
                        SetBackButtonHighlight(true);
                        UpdateLibraryDetailActionVisuals();
                        return true;
                    }

                    if (e.Key == Key.Down)
                    {
                        // Down on the last action does nothing but still returns true, so the key
                        // is not passed on.
                        if (_libraryDetailActionIndex < _libraryDetailActionButtons.Count - 1)
                        {
                            _libraryDetailActionIndex++;
                            UpdateLibraryDetailActionVisuals();
                            PlaySoundFile(_moveSoundPath, "move", 420);
                        }
                        return true;
                    }

                    if (e.Key == Key.Right)
                    {
                        _libraryDetailActionsFocused = false;
                        UpdateLibraryDetailActionVisuals();
                        // Returning to the list picks the first row when nothing was selected,
                        // then refreshes.
                        if (_librarySelectedIndex < 0 && _libraryItems.Count > 0)
                        {
                            _librarySelectedIndex = 0;
                        }
                        UpdateLibrarySelectionVisuals();
                        return true;
                    }

                    if (e.Key == Key.Return || e.Key == Key.Space)
                    {
                        if (_libraryDetailActionIndex >= 0 && _libraryDetailActionIndex < _libraryDetailActionButtons.Count)
                        {
                            Border actionBorder = _libraryDetailActionButtons[_libraryDetailActionIndex];
                            // Enter sends a synthetic left-button-up event to the action's border,
                            // so the keyboard runs the same click handler as the mouse. The
                            // timestamp 0 is never checked here.
                            actionBorder.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                            {
                                RoutedEvent = Border.MouseLeftButtonUpEvent,
                                Source = actionBorder
                            });
                            return true;
                        }
                    }

                    // When the action index is out of range, Enter falls through to here and is
                    // passed to the caller.
                    return false;
                }

                // Up from the first row moves focus to the back button.
                if (e.Key == Key.Up)
                {
                    if (_librarySelectedIndex > 0)
                    {
                        _librarySelectedIndex--;
                        UpdateLibrarySelectionVisuals();
                        PlaySoundFile(_moveSoundPath, "move", 420);
                        return true;
                    }

                    _backButtonFocused = true;
                    SetBackButtonHighlight(true);
                    return true;
                }

                // Down stops at the last row. There the key is not consumed and goes back to the
                // caller.
                if (e.Key == Key.Down && _librarySelectedIndex < _libraryItems.Count - 1)
                {
                    _librarySelectedIndex++;
                    UpdateLibrarySelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                if (e.Key == Key.Left && _libraryDetailActionButtons.Count > 0)
                {
                    _libraryDetailActionsFocused = true;
                    // A negative stored action index becomes 0 so that the first action lights up;
                    // a valid index from an earlier visit is kept.
                    _libraryDetailActionIndex = Math.Max(0, _libraryDetailActionIndex);
                    UpdateLibraryDetailActionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }

                // In list mode Right also opens the item, because Left is taken by the detail
                // actions.
                if (e.Key == Key.Return || e.Key == Key.Space || e.Key == Key.Right)
                {
                    ActivateLibraryItem(screenName);
                    return true;
                }

                return false;
            }

            // _libraryRailRows is how many tiles stack in one column. Tiles run down each column
            // first, so index i sits in column i / grid and row i % grid; the Max guard keeps the
            // division and modulo safe when the row count is 0.
            int grid = Math.Max(1, _libraryRailRows);

            // Left/Right step a whole column, not a single tile.
            if (e.Key == Key.Left && _librarySelectedIndex - grid >= 0)
            {
                // For example, with 3 rows, index 4 (column 1, row 1) moves Left to 1 and Right to
                // 7, and Right only moves when index 7 exists.
                _librarySelectedIndex -= grid;
                UpdateLibrarySelectionVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
                return true;
            }

            if (e.Key == Key.Right && _librarySelectedIndex + grid < _libraryItems.Count)
            {
                _librarySelectedIndex += grid;
                UpdateLibrarySelectionVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
                return true;
            }

            if (e.Key == Key.Up)
            {
                // With 3 rows, index 4 moves Up to 3. Index 3 is row 0, so Up there moves focus to
                // the jump bar instead.
                if (_librarySelectedIndex % grid > 0)
                {
                    _librarySelectedIndex--;
                    UpdateLibrarySelectionVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                    return true;
                }
                _libraryJumpBarFocused = true;
                // The bar opens on the letter of the current tile, clamped to the label range.
                // With no jump labels the clamp gives 0.
                _libraryJumpIndex = Math.Max(0, Math.Min(_libraryJumpBorders.Count - 1, GetJumpIndexForMovie(_libraryItems[_librarySelectedIndex])));
                UpdateLibraryJumpBarVisuals();
                return true;
            }

            // Down moves within the column only. With 3 rows, index 4 moves to 5, but index 5 is
            // the bottom row and stays, and a short last column stops at its last item.
            if (e.Key == Key.Down && _librarySelectedIndex % grid < grid - 1
                && _librarySelectedIndex + 1 < _libraryItems.Count
                && (_librarySelectedIndex + 1) / grid == _librarySelectedIndex / grid)
            {
                _librarySelectedIndex++;
                UpdateLibrarySelectionVisuals();
                PlaySoundFile(_moveSoundPath, "move", 420);
                return true;
            }

            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                ActivateLibraryItem(screenName);
                return true;
            }

            return false;
        }

        // Enter on the selected rail item - expand a collection tile, or start playback
        // for the current screen.
        private void ActivateLibraryItem(string screenName)
        {
            // An out-of-range selection, including -1 when nothing is selected, does nothing.
            if (_librarySelectedIndex < 0 || _librarySelectedIndex >= _libraryItems.Count)
            {
                return;
            }

            MovieLibraryItem item = _libraryItems[_librarySelectedIndex];

            // Collection tiles (artist/show/author) drill into their children instead of playing.
            if (string.Equals(item.ItemType, "collection", StringComparison.OrdinalIgnoreCase))
            {
                // The current level, parent, header and selection are pushed before anything
                // changes, so Back can restore this exact view and tile.
                _libraryBrowseStack.Push(new LibraryBrowseState
                {
                    Section = _librarySection,
                    Level = _libraryBrowseLevel,
                    ParentKey = _libraryParentKey,
                    HeaderTitle = _libraryHeaderTitle,
                    SelectedIndex = _librarySelectedIndex
                });

                // The child level and collection key on the item become the next browse arguments,
                // so the rebuild asks the host for that collection's children.
                _libraryBrowseLevel = item.ChildLevel;
                _libraryParentKey = item.CollectionKey;
                _libraryHeaderTitle = GetMovieDisplayTitle(item);

                _screenContentHost.Children.Clear();
                _screenContentHost.Children.Add(BuildLibraryRailScreen(screenName));
                PlaySoundFile(_selectSoundPath, "select", 560);
                return;
            }

            // Leaf playback: MUSIC/AUDIOBOOKS play audio.
            if (string.Equals(screenName, "MUSIC", StringComparison.OrdinalIgnoreCase)
                || string.Equals(screenName, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase))
            {
                // Audio playback is passed the screen name so music and audiobooks are told apart;
                // the null and -1 arguments are passed as they are.
                PlayAudioItem(item, screenName, null, -1);
                return;
            }

            if (string.Equals(screenName, "PHOTOS", StringComparison.OrdinalIgnoreCase))
            {
                // The photo viewer receives the list index rather than the item, so it opens at
                // the selected position.
                ShowPhotoViewer(_librarySelectedIndex);
            }
            else if (string.Equals(screenName, "TV", StringComparison.OrdinalIgnoreCase))
            {
                // Any other screen name falls through, and this method takes no action for it.
                PlayVideoItem(item, true, null, -1);
            }
        }

        private UIElement BuildSettingsScreen()
        {
            // The row border and value text lists are cleared and refilled in step with
            // _settingsItems, so the same index addresses a row, its value text and its settings
            // item.
            BuildSettingsItems();
            _settingsRowBorders.Clear();
            _settingsValueTexts.Clear();

            Grid layout = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            // The columns are a fixed 500-pixel list, a 36-pixel gap, and a detail panel that
            // takes the remaining width.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(500) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel settingsList = new StackPanel();
            Grid.SetColumn(settingsList, 0);
            layout.Children.Add(settingsList);

            settingsList.Children.Add(new TextBlock
            {
                Text = "SETTINGS",
                FontSize = 34,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 24)
            });

            for (int i = 0; i < _settingsItems.Count; i++)
            {
                // The index is copied inside the loop so each row's handler object keeps its own
                // row number.
                int rowIndex = i;
                SettingsItem item = _settingsItems[i];
                // The value text is stored separately so a setting's displayed value can be
                // updated without rebuilding the row.
                TextBlock valueText = new TextBlock
                {
                    Text = GetSettingsItemValue(item),
                    FontSize = 21,
                    Foreground = new SolidColorBrush(Color.FromArgb(198, 232, 240, 246)),
                    VerticalAlignment = VerticalAlignment.Center
                };

                Grid content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                content.Children.Add(new TextBlock
                {
                    Text = item.Label,
                    FontSize = 23,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });

                Grid.SetColumn(valueText, 1);
                content.Children.Add(valueText);

                // Each row starts with a zero-radius white shadow, which lets later refreshes show
                // a glow by changing the radius.
                Border border = new Border
                {
                    Height = 72,
                    CornerRadius = new CornerRadius(14),
                    Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(20, 0, 20, 0),
                    Margin = new Thickness(0, 0, 0, 10),
                    Cursor = Cursors.Hand,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 0,
                        Color = Colors.White,
                        ShadowDepth = 0,
                        Opacity = 1
                    },
                    Child = content
                };

                // Hover and click first take focus off the screensaver options (SettingsRowHandlers).
                SettingsRowHandlers rowHandlers = new SettingsRowHandlers { window = this, rowIndex = rowIndex };
                border.MouseEnter += rowHandlers.HandleMouseEnter;
                border.MouseLeftButtonUp += rowHandlers.HandleClick;

                _settingsRowBorders.Add(border);
                _settingsValueTexts.Add(valueText);
                settingsList.Children.Add(border);
            }

            Border detailPanel = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(28, 24, 28, 24),
                Margin = new Thickness(0, 54, 0, 0)
            };
            Grid.SetColumn(detailPanel, 2);
            layout.Children.Add(detailPanel);

            // The detail title and body start empty here; the fields are stored so
            // UpdateSettingsScreenVisuals and later refreshes can fill them.
            _settingsDetailHost = new StackPanel();
            _settingsDescriptionTitle = new TextBlock
            {
                FontSize = 30,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 12)
            };
            _settingsDescriptionBody = new TextBlock
            {
                FontSize = 21,
                Foreground = new SolidColorBrush(Color.FromArgb(210, 233, 242, 248)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 31
            };

            _settingsDetailHost.Children.Add(_settingsDescriptionTitle);
            _settingsDetailHost.Children.Add(_settingsDescriptionBody);
            detailPanel.Child = _settingsDetailHost;

            // The visual refresh runs last, when every row border, value text and detail field
            // already exists.
            UpdateSettingsScreenVisuals();
            return layout;
        }

        private UIElement BuildSearchScreen()
        {
            // Key lists are cleared and focus is reset to the search box at key row 0, column 0,
            // so each rebuild starts fresh.
            _searchKeyBorders.Clear();
            _searchKeyTexts.Clear();
            _searchBoxFocused = true;
            _searchKeyRow = 0;
            _searchKeyColumn = 0;

            Grid outer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Grid rows hold the header, the search box, the keyboard space and the helper text;
            // only the last row stretches.
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock headerText = new TextBlock
            {
                Text = "SEARCH",
                FontSize = 28,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 12)
            };
            outer.Children.Add(headerText);

            _searchBoxBorder = new Border
            {
                Width = 720,
                Height = 70,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(52, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(44, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 20),
                Padding = new Thickness(22, 0, 22, 0),
                Cursor = Cursors.Hand
            };
            // Hovering or clicking the box moves focus back to it, keeping mouse and keyboard
            // focus in the same state.
            _searchBoxBorder.MouseEnter += delegate
            {
                _searchBoxFocused = true;
                UpdateSearchFocusVisuals();
            };
            _searchBoxBorder.MouseLeftButtonUp += delegate
            {
                _searchBoxFocused = true;
                UpdateSearchFocusVisuals();
            };
            Grid.SetRow(_searchBoxBorder, 1);

            Grid boxContent = new Grid();
            boxContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            boxContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            boxContent.Children.Add(new TextBlock
            {
                Text = "SEARCH LIBRARY",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(140, 228, 238, 244)),
                Margin = new Thickness(0, 10, 0, 0)
            });

            // A blank query shows placeholder text instead; a query kept from an earlier visit is
            // shown again on rebuild.
            _searchQueryText = new TextBlock
            {
                Text = String.IsNullOrWhiteSpace(_searchQuery) ? "Enter a title, artist, album, or series" : _searchQuery,
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromArgb(236, 244, 248, 250)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(_searchQueryText, 1);
            boxContent.Children.Add(_searchQueryText);

            _searchBoxBorder.Child = boxContent;
            outer.Children.Add(_searchBoxBorder);

            // The keyboard panel is built and stored in its own field, apart from the anchor that
            // is placed in the grid.
            _searchKeyboardBorder = BuildSearchKeyboardPanel();

            // An invisible anchor in layout flow reserves the keyboard's space.
            _searchKeyboardAnchor = new Border
            {
                Height = 360,
                Background = Brushes.Transparent
            };
            Grid.SetRow(_searchKeyboardAnchor, 2);
            outer.Children.Add(_searchKeyboardAnchor);

            _searchHelperText = new TextBlock
            {
                Text = "Use arrows to move across the keyboard. Press Enter on DONE to search.",
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromArgb(180, 218, 235, 226)),
                Margin = new Thickness(0, 22, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_searchHelperText, 3);
            outer.Children.Add(_searchHelperText);

            // The focus styling is applied once all search elements exist, showing the box as
            // focused from the start.
            UpdateSearchFocusVisuals();
            return outer;
        }
    }
}
