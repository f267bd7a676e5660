/*
 * Runs media search, the on-screen search keyboard, the settings screen with its screensaver and
 * library panes, and the idle timers for the cursor, video chrome and screensaver, all through
 * MainWindow's shared fields. Search either asks the host process for JSON results or walks the
 * libraries itself, movies first and then each section's collections depth-first, stopping at a
 * limit; opening a match rewrites the screen state and rebuilds the movies or library screen with
 * that item selected. Settings rows come from a fixed list, each setting change is saved to the
 * local config, and UpdateSettingsScreenVisuals then redraws the rows and swaps the detail pane. A
 * library scan runs the host off the UI thread while a timer polls a status file into a bubble.
 * Two dispatcher timers, made once in InitializeCursorBehavior, drive a 5-second inactivity
 * countdown and a 500 ms screensaver poll measured from the last recorded activity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MediaCenter.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Asks the host process for up to limit matches and turns its JSON reply into SearchMatch
    /// rows. A failed run, a blank reply, an unreadable reply or a reply without a result list all
    /// give an empty list, and failures also show a status line.
    /// </summary>
    private List<SearchMatch> LoadSearchMatchesFromHost(string term, int limit)
    {
        var results = new List<SearchMatch>();
        // The term is percent-encoded so it travels as one argument, and a null term becomes
        // empty: "star wars" with limit 25 becomes "search star%20wars 25".
        var commandResult = RunHostProcess("search " + Uri.EscapeDataString(term ?? string.Empty) + " " + limit);
        // A non-zero exit code and empty output are treated alike, since either way there is
        // nothing to parse; the host's stderr becomes the status text when it has any.
        if (commandResult.ExitCode != 0 || string.IsNullOrWhiteSpace(commandResult.StdOut))
        {
            AppendUiLog($"search failed: exit={commandResult.ExitCode} stderr={(commandResult.StdErr ?? "").Trim()}");
            _statusText.Text = string.IsNullOrWhiteSpace(commandResult.StdErr) ? "Search failed." : commandResult.StdErr;
            return results;
        }

        try
        {
            var serializer = new DataContractJsonSerializer(typeof(SearchHostResponse));
            // The output is passed through SanitizeHostJson before parsing, and the string is fed
            // to the serializer as UTF-8 bytes.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(SanitizeHostJson(commandResult.StdOut)));
            // A null result, or an object of another type, fails the pattern and ends with no
            // matches rather than an exception.
            if (serializer.ReadObject(stream) is not SearchHostResponse response || response.Results == null)
            {
                return results;
            }

            for (var resultIndex = 0; resultIndex < response.Results.Count; resultIndex++)
            {
                var searchResult = response.Results[resultIndex];
                // Null entries and entries without an item are skipped, so every returned match
                // has an Item that OpenSearchMatch can use.
                if (searchResult == null || searchResult.Item == null)
                {
                    continue;
                }
                // Blank fields become empty strings, the section is upper-cased to match the
                // screen names, and a missing header title falls back to that upper-cased section,
                // so "music" with no title shows as "MUSIC".
                results.Add(new SearchMatch
                {
                    Section = (searchResult.Section ?? string.Empty).ToUpperInvariant(),
                    Level = searchResult.Level ?? string.Empty,
                    ParentKey = searchResult.ParentKey ?? string.Empty,
                    HeaderTitle = string.IsNullOrWhiteSpace(searchResult.HeaderTitle) ? (searchResult.Section ?? string.Empty).ToUpperInvariant() : searchResult.HeaderTitle,
                    Item = searchResult.Item
                });
            }
        }
        catch (Exception ex)
        {
            AppendUiLog("search parse failed: " + ex.Message);
            _statusText.Text = "Search parse failed.";
        }

        return results;
    }

    /// <summary>
    /// Searches the libraries directly: movies first, then MUSIC, TV, AUDIOBOOKS and PHOTOS in that
    /// fixed order, so movies fill the result list before any other section is read.
    /// </summary>
    private List<SearchMatch> FindSearchMatches(string term, int limit)
    {
        var results = new List<SearchMatch>();

        var movieItems = LoadMoviesFromHost();
        for (var movieIndex = 0; movieIndex < movieItems.Count; movieIndex++)
        {
            var movie = movieItems[movieIndex];
            if (!ItemMatchesSearch(movie, term))
            {
                continue;
            }
            results.Add(new SearchMatch
            {
                Section = "MOVIES",
                Item = movie,
                Level = "items",
                ParentKey = string.Empty,
                HeaderTitle = "MOVIES"
            });
            // The limit is checked right after each add, so the list stops at exactly limit
            // entries; with a limit of zero or less the first matching movie is still added before
            // the check returns.
            if (results.Count >= limit)
            {
                return results;
            }
        }

        string[] sections = { "MUSIC", "TV", "AUDIOBOOKS", "PHOTOS" };
        // Each section is skipped once the shared list is full, so later sections are never loaded
        // from the host.
        for (var sectionIndex = 0; sectionIndex < sections.Length && results.Count < limit; sectionIndex++)
        {
            var section = sections[sectionIndex];
            // Every section search starts at its root level with no parent key, and the section
            // name doubles as the header title.
            CollectSearchMatches(section, GetRootLibraryLevel(section), string.Empty, section, term, results, limit);
        }

        return results;
    }

    /// <summary>
    /// Depth-first walk of one library level, appending to the shared results list until it holds
    /// limit entries. Each level is a separate host load, so deep collection trees cost one call
    /// per collection visited.
    /// </summary>
    private void CollectSearchMatches(string section, string level, string parentKey, string headerTitle, string term, List<SearchMatch> results, int limit)
    {
        var items = LoadLibraryItemsFromHost(section, level, parentKey);
        for (var i = 0; i < items.Count && results.Count < limit; i++)
        {
            var item = items[i];
            // A matching item is recorded with the level and parent key it was found under, which
            // OpenSearchMatch uses later to reopen that same level.
            if (ItemMatchesSearch(item, term))
            {
                results.Add(new SearchMatch
                {
                    Section = section,
                    Item = item,
                    Level = level,
                    ParentKey = parentKey,
                    HeaderTitle = headerTitle
                });
            }

            // A collection is descended into whether or not it matched itself, so an album whose
            // title does not match can still yield matching tracks; its children are listed under
            // its display title.
            if (string.Equals(item.ItemType, "collection", StringComparison.OrdinalIgnoreCase) && results.Count < limit)
            {
                CollectSearchMatches(section, item.ChildLevel, item.CollectionKey, GetMovieDisplayTitle(item), term, results, limit);
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring match on the display title, then on the subtitle; "beat" matches
    /// "The Beatles". A null item or a blank term never matches, so an empty query returns nothing.
    /// </summary>
    private bool ItemMatchesSearch(MovieLibraryItem item, string term)
    {
        if (item == null || string.IsNullOrWhiteSpace(term))
        {
            return false;
        }
        var title = GetMovieDisplayTitle(item);
        if (!string.IsNullOrWhiteSpace(title) && title.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(item.Subtitle) && item.Subtitle.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Leaves the search keyboard and jumps straight into the match's section, then selects the
    /// matched item. The screen, palette, breadcrumb and hosts are reset before the new screen is
    /// built, so nothing from the previous screen survives.
    /// </summary>
    private void OpenSearchMatch(SearchMatch match)
    {
        if (match?.Item == null)
        {
            return;
        }
        HideSearchKeyboardOverlay();
        _currentScreen = match.Section;
        _inScreen = true;
        _screenLogoFocused = false;
        _backButtonFocused = false;
        ApplyPalette(match.Section);
        ApplyPlaybackChromeState();
        _breadcrumbText.Text = "MEDIA CENTER > " + match.Section;
        _screenContentHost.Children.Clear();
        if (_screenOverlayHost != null)
        {
            _screenOverlayHost.Children.Clear();
        }
        // The overlay host is cleared above, so its standard children have to be put back before
        // the new screen is added.
        EnsureScreenOverlayChildren();

        if (string.Equals(match.Section, "MOVIES", StringComparison.OrdinalIgnoreCase))
        {
            _screenContentHost.Children.Add(BuildMoviesScreen());
            // Movies are matched by file path, case-insensitively; if no path matches, the
            // selection is left as the newly built screen set it.
            for (var i = 0; i < _movieItems.Count; i++)
            {
                if (string.Equals(_movieItems[i].Path, match.Item.Path, StringComparison.OrdinalIgnoreCase))
                {
                    _movieSelectedIndex = i;
                    UpdateMovieSelectionVisuals();
                    break;
                }
            }
        }
        else
        {
            // A collection opens one level down, showing its own contents under its title; any
            // other item opens the level it was found in, using the level, parent key and header
            // stored with the match.
            if (string.Equals(match.Item.ItemType, "collection", StringComparison.OrdinalIgnoreCase))
            {
                _librarySection = match.Section;
                _libraryBrowseLevel = match.Item.ChildLevel;
                _libraryParentKey = match.Item.CollectionKey;
                _libraryHeaderTitle = GetMovieDisplayTitle(match.Item);
            }
            else
            {
                _librarySection = match.Section;
                _libraryBrowseLevel = match.Level;
                _libraryParentKey = match.ParentKey;
                _libraryHeaderTitle = match.HeaderTitle;
            }
            // The browse stack is emptied so the opened level starts with no earlier levels
            // stacked beneath it.
            _libraryBrowseStack.Clear();
            // The browse fields are set before BuildLibraryRailScreen runs, and _libraryItems is
            // searched only after it.
            _screenContentHost.Children.Add(BuildLibraryRailScreen(match.Section));
            for (var i = 0; i < _libraryItems.Count; i++)
            {
                // An item counts as the match by path, or by collection key when that key is
                // non-blank; the blank check keeps two items with empty keys from matching each
                // other.
                if (string.Equals(_libraryItems[i].Path, match.Item.Path, StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(_libraryItems[i].CollectionKey, match.Item.CollectionKey, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(match.Item.CollectionKey)))
                {
                    _librarySelectedIndex = i;
                    UpdateLibrarySelectionVisuals();
                    break;
                }
            }
        }

        _statusText.Text = "Opened search result: " + GetMovieDisplayTitle(match.Item);
    }

    /// <summary>
    /// Shift or caps lock makes a key upper-case, and anything else is lower-case, so "a" gives "A"
    /// under shift. An empty or null label gives an empty string.
    /// </summary>
    private string ResolveSearchCharacter(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }
        if (_searchCapsLock || _searchShiftActive)
        {
            return label.ToUpperInvariant();
        }
        return label.ToLowerInvariant();
    }

    private void UpdateSearchQueryText()
    {
        if (_searchQueryText != null)
        {
            // A blank query shows the hint text in a dimmer brush (alpha 144 against 236), so the
            // hint is never mistaken for typed text.
            _searchQueryText.Text = string.IsNullOrWhiteSpace(_searchQuery) ? "Enter a title, artist, album, or series" : _searchQuery;
            _searchQueryText.Foreground = string.IsNullOrWhiteSpace(_searchQuery)
                ? new SolidColorBrush(Color.FromArgb(144, 214, 226, 214))
                : new SolidColorBrush(Color.FromArgb(236, 244, 248, 250));
        }
    }

    /// <summary>
    /// Redraws the search box and every keyboard key. While the box holds focus no key is
    /// highlighted; otherwise only the key at _searchKeyRow and _searchKeyColumn is.
    /// </summary>
    private void UpdateSearchFocusVisuals()
    {
        if (_searchBoxBorder != null)
        {
            _searchBoxBorder.Background = _searchBoxFocused
                ? new SolidColorBrush(Color.FromArgb(120, 248, 255, 248))
                : new SolidColorBrush(Color.FromArgb(52, 255, 255, 255));
            _searchBoxBorder.BorderBrush = _searchBoxFocused
                ? new SolidColorBrush(Color.FromArgb(150, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(44, 255, 255, 255));
        }

        // _searchKeyTexts has to have the same row and column shape as _searchKeyBorders, because
        // both are indexed with the same pair.
        for (var row = 0; row < _searchKeyBorders.Count; row++)
        {
            for (var column = 0; column < _searchKeyBorders[row].Count; column++)
            {
                var focused = !_searchBoxFocused && row == _searchKeyRow && column == _searchKeyColumn;
                var border = _searchKeyBorders[row][column];
                var text = _searchKeyTexts[row][column];
                border.Background = focused
                    ? new SolidColorBrush(Color.FromArgb(242, 255, 255, 255))
                    : new SolidColorBrush(Color.FromArgb(84, 233, 240, 233));
                border.BorderBrush = focused
                    ? new SolidColorBrush(Color.FromArgb(162, 255, 255, 255))
                    : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
                text.Foreground = focused
                    ? new SolidColorBrush(Color.FromRgb(34, 44, 38))
                    : new SolidColorBrush(Color.FromArgb(214, 230, 238, 230));
                // Only keys built with a ScaleTransform grow to 108% when focused; other keys
                // change colour only.
                var transform = border.RenderTransform as ScaleTransform;
                if (transform != null)
                {
                    transform.ScaleX = focused ? 1.08 : 1.0;
                    transform.ScaleY = focused ? 1.08 : 1.0;
                }
            }
        }
    }

    /// <summary>
    /// Key widths in WPF units; labels are compared case-sensitively here, unlike
    /// FormatSearchKeyLabel. Every letter, digit or symbol key gets the plain 58.
    /// </summary>
    private double GetSearchKeyWidth(string label)
    {
        if (label == "space")
        {
            return 990;
        }
        if (label == "delete")
        {
            return 128;
        }
        if (label == "done")
        {
            return 124;
        }
        if (label == "caps" || label == "shift")
        {
            return 106;
        }
        if (label == "tab")
        {
            return 96;
        }
        return 58;
    }

    /// <summary>
    /// Upper-cases the six command keys for display and returns any other label unchanged, so
    /// "delete" shows as "DELETE" and "q" stays "q".
    /// </summary>
    private string FormatSearchKeyLabel(string label)
    {
        if (string.Equals(label, "delete", StringComparison.OrdinalIgnoreCase))
        {
            return "DELETE";
        }
        if (string.Equals(label, "done", StringComparison.OrdinalIgnoreCase))
        {
            return "DONE";
        }
        if (string.Equals(label, "caps", StringComparison.OrdinalIgnoreCase))
        {
            return "CAPS";
        }
        if (string.Equals(label, "shift", StringComparison.OrdinalIgnoreCase))
        {
            return "SHIFT";
        }
        if (string.Equals(label, "space", StringComparison.OrdinalIgnoreCase))
        {
            return "SPACE";
        }
        if (string.Equals(label, "tab", StringComparison.OrdinalIgnoreCase))
        {
            return "TAB";
        }
        return label;
    }

    /// <summary>
    /// Reloads the local config if needed and rebuilds the six settings rows in a fixed order; that
    /// order is the index used by _settingsSelectedIndex and by the row borders and value texts.
    /// </summary>
    private void BuildSettingsItems()
    {
        EnsureLocalConfigLoaded();
        _settingsItems.Clear();
        // Values are left null because GetSettingsItemValue works each one out from live state
        // when it is drawn.
        _settingsItems.Add(new SettingsItem("sounds", "Navigation Sounds", "Turns menu move, select, and back sounds on or off for remote-style navigation.", null));
        _settingsItems.Add(new SettingsItem("hide_cursor", "Hide Cursor", "Hides the mouse cursor after five seconds of inactivity. Moving the mouse makes it reappear immediately.", null));
        _settingsItems.Add(new SettingsItem("screensaver", "Screensaver", "Configure whether audio playback can launch the screensaver, which visual style it uses, and how many idle seconds before it starts.", null));
        _settingsItems.Add(new SettingsItem("libraries", "Libraries", "Show the current media root paths on the right side so you can confirm what the native scan uses.", null));
        _settingsItems.Add(new SettingsItem("zip", "Weather ZIP", "Enter a 5-digit ZIP code for the Weather screen. Use number keys, Delete to erase, and Enter to save.", null));
        _settingsItems.Add(new SettingsItem("scan", "Scan Library", "Runs the native library scan against all configured media paths and refreshes the local SQLite data.", null));
        // After a rebuild the selection is clamped into range, and drops to 0 when there are no
        // rows.
        if (_settingsSelectedIndex >= _settingsItems.Count)
        {
            _settingsSelectedIndex = Math.Max(0, _settingsItems.Count - 1);
        }
    }

    /// <summary>
    /// Works out the text for a row's value column from current state rather than from the item. An
    /// unknown id falls back to the item's own value, and a null item gives an empty string.
    /// </summary>
    private string GetSettingsItemValue(SettingsItem item)
    {
        if (item == null)
        {
            return string.Empty;
        }
        if (item.Id == "sounds")
        {
            return _navigationSoundsEnabled ? "On" : "Off";
        }
        if (item.Id == "hide_cursor")
        {
            return _localConfig.HideCursor ? "On" : "Off";
        }
        if (item.Id == "zip")
        {
            if (_settingsZipEditing)
            {
                // While editing, the draft is shown with a trailing underscore as a cursor: a
                // draft of "021" reads "021_", and an empty draft reads "_".
                return string.IsNullOrWhiteSpace(_settingsZipDraft) ? "_" : _settingsZipDraft + "_";
            }
            return string.IsNullOrWhiteSpace(_localConfig.ZipCode) ? "Not Set" : _localConfig.ZipCode;
        }
        if (item.Id == "screensaver")
        {
            return "View";
        }
        if (item.Id == "scan")
        {
            return _scanInProgress ? "Running..." : "Run";
        }
        if (item.Id == "libraries")
        {
            return "View";
        }
        return item.Value ?? string.Empty;
    }

    /// <summary>
    /// Redraws every settings row and the detail pane for the selected row. _settingsRowBorders,
    /// _settingsValueTexts and _settingsItems must line up by index, and the selected index must be
    /// in range.
    /// </summary>
    private void UpdateSettingsScreenVisuals()
    {
        for (var index = 0; index < _settingsRowBorders.Count; index++)
        {
            var focused = index == _settingsSelectedIndex;
            // The background is the same for every row; focus is shown only by the brighter border
            // and the white glow below.
            _settingsRowBorders[index].Background = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
            _settingsRowBorders[index].BorderBrush = focused
                ? new SolidColorBrush(Color.FromArgb(82, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
            _settingsValueTexts[index].Text = GetSettingsItemValue(_settingsItems[index]);
            _settingsValueTexts[index].Foreground = new SolidColorBrush(Color.FromArgb(198, 232, 240, 246));
            var shadow = _settingsRowBorders[index].Effect as DropShadowEffect;
            if (shadow != null)
            {
                shadow.BlurRadius = focused ? 24 : 0;
                shadow.Color = focused ? Colors.White : Colors.Transparent;
            }
        }
        // The detail pane is skipped until its title block exists and there is at least one row.
        if (_settingsDescriptionTitle != null && _settingsItems.Count > 0)
        {
            var item = _settingsItems[_settingsSelectedIndex];
            if (item.Id == "libraries")
            {
                // Leaving the screensaver row, through the libraries branch or the generic branch,
                // drops focus from its options so a later Enter acts on the row itself.
                _settingsScreensaverOptionsFocused = false;
                BuildLibrariesDetailPane();
            }
            else if (item.Id == "screensaver")
            {
                // The screensaver pane is rebuilt on every redraw, so its rows and their mouse
                // handlers are recreated after each option change.
                BuildScreensaverDetailPane();
            }
            else
            {
                _settingsScreensaverOptionsFocused = false;
                // The shared title and body blocks are put back into the host, since a libraries
                // or screensaver pane may have replaced them.
                _settingsDetailHost.Children.Clear();
                _settingsDetailHost.Children.Add(_settingsDescriptionTitle);
                _settingsDetailHost.Children.Add(_settingsDescriptionBody);
                _settingsDescriptionTitle.Text = item.Label;
                _settingsDescriptionBody.Text = item.Description;
                if (_settingsZipEditing && item.Id == "zip")
                {
                    _settingsDescriptionBody.Text += "\n\nCurrent entry: " + (string.IsNullOrWhiteSpace(_settingsZipDraft) ? "_" : _settingsZipDraft + "_");
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the screensaver pane from scratch. The option lists are cleared first so that rows
    /// 0, 1 and 2 match _settingsScreensaverOptionIndex and the cases in
    /// ApplyScreensaverOptionDelta.
    /// </summary>
    private void BuildScreensaverDetailPane()
    {
        _settingsDetailHost.Children.Clear();
        _settingsScreensaverOptionBorders.Clear();
        _settingsScreensaverOptionValueTexts.Clear();

        _settingsDetailHost.Children.Add(new TextBlock
        {
            Text = "Screensaver",
            FontSize = 30,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12)
        });
        _settingsDetailHost.Children.Add(new TextBlock
        {
            Text = "These controls manage the music screensaver. Use Left/Right to change the selected option, Enter to cycle, and Up/Down to move between options.",
            FontSize = 18,
            Foreground = new SolidColorBrush(Color.FromArgb(200, 220, 232, 242)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });

        // Row order is fixed: on/off, style, then idle seconds.
        AddScreensaverDetailRow(0, "Music Screensaver", _localConfig.MusicScreensaver ? "On" : "Off");
        AddScreensaverDetailRow(1, "Screensaver Style", GetShortScreensaverStyleName());
        AddScreensaverDetailRow(2, "Screensaver Seconds", GetScreensaverSecondsDisplay());
        UpdateScreensaverDetailPaneVisuals();
    }

    /// <summary>
    /// Builds one option row with a fixed 240-unit label column and the value in the rest, and
    /// records the border and value block for later redraws.
    /// </summary>
    private void AddScreensaverDetailRow(int index, string label, string value)
    {
        var valueBlock = new TextBlock
        {
            Text = value,
            FontSize = 20,
            Foreground = new SolidColorBrush(Color.FromArgb(214, 232, 240, 246)),
            VerticalAlignment = VerticalAlignment.Center
        };
        var textContent = new Grid();
        textContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        textContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        textContent.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 21,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(valueBlock, 1);
        textContent.Children.Add(valueBlock);
        // The drop shadow starts with a blur of 0, so it is invisible until focus sets its blur to
        // 24.
        var border = new Border
        {
            Height = 66,
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            Effect = new DropShadowEffect
            {
                BlurRadius = 0,
                Color = Colors.White,
                ShadowDepth = 0,
                Opacity = 1.0
            },
            Child = textContent
        };
        // The closure captures index, so each row knows its position. Hovering over the row that
        // already has focus returns early and skips a needless redraw.
        border.MouseEnter += delegate
        {
            if (_settingsScreensaverOptionsFocused && _settingsScreensaverOptionIndex == index)
            {
                return;
            }
            _settingsScreensaverOptionsFocused = true;
            _settingsScreensaverOptionIndex = index;
            UpdateScreensaverDetailPaneVisuals();
        };
        // A click focuses the row and steps its option forward, the same as Enter, with the select
        // sound first.
        border.MouseLeftButtonUp += delegate
        {
            _settingsScreensaverOptionsFocused = true;
            _settingsScreensaverOptionIndex = index;
            PlaySoundFile(_selectSoundPath, "select", 560);
            ApplyScreensaverOptionDelta(1);
        };
        _settingsScreensaverOptionBorders.Add(border);
        _settingsScreensaverOptionValueTexts.Add(valueBlock);
        _settingsDetailHost.Children.Add(border);
    }

    /// <summary>
    /// Refreshes the option values and highlights without rebuilding the pane; values are written
    /// only once all three rows exist.
    /// </summary>
    private void UpdateScreensaverDetailPaneVisuals()
    {
        if (_settingsScreensaverOptionValueTexts.Count >= 3)
        {
            _settingsScreensaverOptionValueTexts[0].Text = _localConfig.MusicScreensaver ? "On" : "Off";
            _settingsScreensaverOptionValueTexts[1].Text = GetShortScreensaverStyleName();
            _settingsScreensaverOptionValueTexts[2].Text = GetScreensaverSecondsDisplay();
        }

        for (var index = 0; index < _settingsScreensaverOptionBorders.Count; index++)
        {
            // A row is highlighted only while focus is in the options and the index matches, so
            // leaving the options clears every highlight.
            var focused = _settingsScreensaverOptionsFocused && index == _settingsScreensaverOptionIndex;
            _settingsScreensaverOptionBorders[index].Background = focused
                ? new SolidColorBrush(Color.FromArgb(42, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(24, 255, 255, 255));
            _settingsScreensaverOptionBorders[index].BorderBrush = focused
                ? new SolidColorBrush(Color.FromArgb(110, 255, 255, 255))
                : new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
            var shadow = _settingsScreensaverOptionBorders[index].Effect as DropShadowEffect;
            if (shadow != null)
            {
                shadow.BlurRadius = focused ? 24 : 0;
                shadow.Color = Colors.White;
            }
        }
    }

    /// <summary>
    /// The idle times offered, in seconds; 20 is the default.
    /// </summary>
    private static readonly int[] ScreensaverSecondOptions = { 10, 20, 30, 60, 120, 300 };

    /// <summary>
    /// The styles ShowScreensaverOverlay can build, in cycling order; the first is the default.
    /// </summary>
    private static readonly string[] ScreensaverStyleOptions = { "Photo Collage", "Spectrum Bars", "Orbit", "Floating" };

    /// <summary>
    /// A blank or unknown saved style counts as the default, Photo Collage.
    /// </summary>
    private int GetCurrentScreensaverStyleIndex()
    {
        var style = _localConfig == null ? null : _localConfig.ScreensaverStyle;
        // FindIndex gives -1 for a blank or unknown style, and Math.Max turns that into 0; a saved
        // "orbit" matches "Orbit" without regard to case and gives 2.
        return Math.Max(0, Array.FindIndex(ScreensaverStyleOptions, option => string.Equals(option, style, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The value column shows the last word of the style, such as "Collage".
    /// </summary>
    private string GetShortScreensaverStyleName()
    {
        // Reads the current style name and takes the word after its last space, so "Spectrum Bars"
        // shows "Bars".
        return ScreensaverStyleOptions[GetCurrentScreensaverStyleIndex()].Split(' ').Last();
    }

    private void CycleScreensaverStyle(int direction)
    {
        // Wraps in both directions, as CycleScreensaverSeconds does.
        var currentIndex = (GetCurrentScreensaverStyleIndex() + direction + ScreensaverStyleOptions.Length) % ScreensaverStyleOptions.Length;
        // With Photo Collage saved and a direction of -1, (0 - 1 + 4) % 4 = 3 picks Floating. The
        // choice is saved at once, and the redraw rebuilds the pane with the new value.
        _localConfig.ScreensaverStyle = ScreensaverStyleOptions[currentIndex];
        SaveLocalConfig();
        UpdateSettingsScreenVisuals();
    }

    private string GetScreensaverSecondsDisplay()
    {
        // The current idle time followed by " sec", such as "20 sec".
        return GetCurrentScreensaverSeconds().ToString() + " sec";
    }

    private int GetCurrentScreensaverSeconds()
    {
        // A missing config, or a zero or negative saved value, counts as 20 seconds; any positive
        // value is returned as it is, even one that is not among the options.
        var value = _localConfig == null ? 20 : _localConfig.ScreensaverSeconds;
        if (value <= 0)
        {
            value = 20;
        }
        return value;
    }

    private void CycleScreensaverSeconds(int direction)
    {
        var currentSeconds = GetCurrentScreensaverSeconds();
        // A saved value that is not among the options, such as 45, restarts the cycle from 20's
        // position, so a forward step gives 30.
        var currentIndex = Array.IndexOf(ScreensaverSecondOptions, currentSeconds);
        if (currentIndex < 0)
        {
            currentIndex = Array.IndexOf(ScreensaverSecondOptions, 20);
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }
        }
        // Adding the length keeps the index from going negative: 10 stepped back gives 300, and
        // 300 stepped forward gives 10.
        currentIndex = (currentIndex + direction + ScreensaverSecondOptions.Length) % ScreensaverSecondOptions.Length;
        _localConfig.ScreensaverSeconds = ScreensaverSecondOptions[currentIndex];
        SaveLocalConfig();
        UpdateSettingsScreenVisuals();
        // The timer restart measures the new idle time from now, not from the last recorded
        // activity.
        RestartScreensaverTimer();
    }

    /// <summary>
    /// Applies one step to the focused screensaver option; any positive or zero direction counts as
    /// forward and any negative one as backward. An index outside 0 to 2 does nothing.
    /// </summary>
    private void ApplyScreensaverOptionDelta(int direction)
    {
        if (_settingsScreensaverOptionIndex == 0)
        {
            // Two values, so each step toggles it, wrapping as the other options do: Enter or a
            // click turns it off again once it is on.
            _localConfig.MusicScreensaver = !_localConfig.MusicScreensaver;
            SaveLocalConfig();
            UpdateSettingsScreenVisuals();
            RestartScreensaverTimer();
            return;
        }
        if (_settingsScreensaverOptionIndex == 1)
        {
            CycleScreensaverStyle(direction >= 0 ? 1 : -1);
            return;
        }
        if (_settingsScreensaverOptionIndex == 2)
        {
            CycleScreensaverSeconds(direction >= 0 ? 1 : -1);
        }
    }

    /// <summary>
    /// Acts on the selected settings row, as for Enter. Each row id has its own branch, and each
    /// branch returns except the one for libraries, which falls through to the end.
    /// </summary>
    private async Task ActivateSettingsItemAsync()
    {
        if (_settingsItems == null || _settingsItems.Count == 0)
        {
            return;
        }

        // The index is assumed to be in range, which BuildSettingsItems makes sure of when it
        // rebuilds the list.
        var item = _settingsItems[_settingsSelectedIndex];
        var onScreensaverTab = item.Id == "screensaver" && _settingsScreensaverOptionsFocused;

        // Once focus has moved into the screensaver options, Enter steps the focused option
        // instead of acting on the row.
        if (onScreensaverTab)
        {
            ApplyScreensaverOptionDelta(1);
            return;
        }

        if (item.Id == "sounds")
        {
            // Each toggle is written to the local config immediately, as the other settings are.
            _navigationSoundsEnabled = !_navigationSoundsEnabled;
            _localConfig.NavigationSounds = _navigationSoundsEnabled;
            SaveLocalConfig();
            _statusText.Text = _navigationSoundsEnabled ? "Navigation sounds turned on." : "Navigation sounds turned off.";
            UpdateSettingsScreenVisuals();
            BuildSettingsItems();
            return;
        }

        if (item.Id == "hide_cursor")
        {
            _localConfig.HideCursor = !_localConfig.HideCursor;
            SaveLocalConfig();
            ApplyCursorVisibility();
            _statusText.Text = _localConfig.HideCursor ? "Cursor will hide after 5 seconds of inactivity." : "Cursor will stay visible.";
            UpdateSettingsScreenVisuals();
            return;
        }

        // The first Enter on the screensaver row only moves focus into its options, starting at
        // the on/off row; the next Enter changes a value.
        if (item.Id == "screensaver")
        {
            _settingsScreensaverOptionsFocused = true;
            _settingsScreensaverOptionIndex = 0;
            _statusText.Text = "Screensaver controls focused.";
            UpdateSettingsScreenVisuals();
            return;
        }

        if (item.Id == "zip")
        {
            // Enter switches between two states: the first starts an edit, and the second saves
            // the draft.
            if (_settingsZipEditing)
            {
                CommitSettingsZipEdit();
            }
            else
            {
                _settingsZipEditing = true;
                // The draft starts from the saved ZIP, cut to its first five characters.
                _settingsZipDraft = _localConfig.ZipCode ?? string.Empty;
                if (_settingsZipDraft.Length > 5)
                {
                    _settingsZipDraft = _settingsZipDraft.Substring(0, 5);
                }
                _statusText.Text = "Enter 5 digits for Weather ZIP Code.";
                UpdateSettingsScreenVisuals();
            }
            return;
        }

        if (item.Id == "scan")
        {
            // The flag blocks a second scan while one is already running; a repeated Enter is
            // ignored.
            if (_scanInProgress)
            {
                return;
            }

            _statusText.Text = "Starting library scan...";
            _settingsDescriptionBody.Text = "Scanning your media libraries now." + Environment.NewLine + Environment.NewLine +
                "Please wait a moment. This can finish quickly or take a little while on larger folders.";
            BuildSettingsItems();
            // The flag is set before the redraw so the row's value already reads "Running...".
            _scanInProgress = true;
            UpdateSettingsScreenVisuals();
            BeginScanStatusPolling();
            // The host scan runs on a pool thread so the window stays responsive, and the code
            // after the await continues on the UI thread, where it can touch controls again.
            _statusText.Text = await Task.Run<string>(RunLibraryScan);
            // The flag is cleared before polling ends, so the bubble sees neither a running scan
            // nor a held message and collapses.
            _scanInProgress = false;
            EndScanStatusPolling();
            // The user may have moved to a library screen while the scan ran; it shows the new
            // data now.
            RefreshVisibleLibraryAfterScanRequest(delay: false);
            UpdateSettingsScreenVisuals();
            return;
        }

        if (item.Id != "libraries")
        {
            _statusText.Text = item.Label + " is not wired yet in the native shell.";
            return;
        }

        _settingsScreensaverOptionsFocused = false;
        BuildLibrariesDetailPane();
        BuildSettingsItems();
    }

    /// <summary>
    /// The library scan, run on a pool thread: it touches no UI and returns the status line.
    /// </summary>
    private string RunLibraryScan()
    {
        // A non-zero exit code returns the host's stderr as the status line, or a generic failure
        // message when stderr is blank.
        var commandResult = RunHostProcess("scan");
        if (commandResult.ExitCode != 0)
        {
            return string.IsNullOrWhiteSpace(commandResult.StdErr) ? "Library scan failed." : commandResult.StdErr;
        }
        return "Library scan complete.";
    }

    /// <summary>
    /// Shows the host's progress while a scan runs: the host writes its current stage to
    /// data/scan-status.txt, and the bubble shows it.
    /// </summary>
    private void BeginScanStatusPolling()
    {
        // The timer and its Tick handler are created only once, so later scans restart the same
        // timer without adding more handlers.
        if (_scanStatusTimer == null)
        {
            _scanStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(750)
            };
            _scanStatusTimer.Tick += delegate
            {
                try
                {
                    // The host rewrites the file at every stage, so it is read with shared access.
                    using var stream = new FileStream(Path.Combine(_projectRoot, "data", "scan-status.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var reader = new StreamReader(stream);
                    // Each tick replaces the message with the file's full trimmed text. When the
                    // file cannot be opened or read, the IOException is ignored and the last
                    // message stays.
                    _scanStatusMessage = reader.ReadToEnd().Trim();
                }
                catch (IOException)
                {
                }
                RefreshScanStatusBubble();
            };
        }
        // The first message is set and shown before the timer starts, so the bubble appears before
        // the first 750 ms tick.
        _scanStatusMessage = "Starting library scan...";
        RefreshScanStatusBubble();
        _scanStatusTimer.Start();
    }

    private void EndScanStatusPolling()
    {
        // Stopping the timer first keeps a late tick from bringing back a message after it is
        // cleared.
        _scanStatusTimer?.Stop();
        _scanStatusMessage = string.Empty;
        RefreshScanStatusBubble();
    }

    /// <summary>
    /// The bubble shows while a scan runs or a message is held, except under minimal video
    /// chrome. It never calls ApplyPlaybackChromeState, which calls it.
    /// </summary>
    private void RefreshScanStatusBubble()
    {
        if (_scanStatusBubble == null)
        {
            return;
        }
        // Visible while a scan runs or a message is held, except when video is playing with its
        // chrome hidden.
        var visible = (_scanInProgress || !string.IsNullOrWhiteSpace(_scanStatusMessage)) && !(IsVideoPlaybackActive() && _videoPlaybackChromeHidden);
        _scanStatusBubble.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // A blank message falls back to a generic line, so the bubble never shows empty text.
        _scanStatusText.Text = string.IsNullOrWhiteSpace(_scanStatusMessage) ? "Scanning library..." : _scanStatusMessage;
        // The spinner turns only while the bubble is visible.
        SpinForever(_scanStatusSpinnerRotate, visible);
    }

    /// <summary>
    /// Rebuilds the movies or library screen on show so it reads the scanned data, keeping the
    /// library's browse position and, clamped, its selection. Other screens are left alone.
    /// </summary>
    private async void RefreshVisibleLibraryAfterScanRequest(bool delay)
    {
        if (delay)
        {
            // The optional 1.5-second wait lets a caller ask for the refresh before the new data
            // is ready.
            await Task.Delay(1500);
        }
        // Nothing is rebuilt outside a screen, since the home menu is left alone.
        if (!_inScreen)
        {
            return;
        }
        if (string.Equals(_currentScreen, "MOVIES", StringComparison.OrdinalIgnoreCase))
        {
            _screenContentHost.Children.Clear();
            _screenContentHost.Children.Add(BuildMoviesScreen());
            UpdateMovieSelectionVisuals();
        }
        else if (_currentScreen is "MUSIC" or "TV" or "AUDIOBOOKS" or "PHOTOS")
        {
            // The library browse fields are left as they were, so the rebuild reopens the same
            // level; only the selection has to be restored. A saved selection of 12 with 8 items
            // now gives 7.
            var selectedIndex = _librarySelectedIndex;
            _screenContentHost.Children.Clear();
            _screenContentHost.Children.Add(BuildLibraryRailScreen(_currentScreen));
            if (_libraryItems.Count > 0)
            {
                _librarySelectedIndex = Math.Max(0, Math.Min(_libraryItems.Count - 1, selectedIndex));
                UpdateLibrarySelectionVisuals();
            }
        }
    }

    /// <summary>
    /// Lets synchronous key and click handlers start the async activation without waiting for it.
    /// </summary>
    private async void BeginActivateSettingsItem()
    {
        await ActivateSettingsItemAsync();
    }

    private void CommitSettingsZipEdit()
    {
        // The draft is saved as it stands; an empty draft clears the ZIP, and the status line says
        // which of the two happened.
        _settingsZipEditing = false;
        _localConfig.ZipCode = _settingsZipDraft ?? string.Empty;
        SaveLocalConfig();
        _statusText.Text = string.IsNullOrWhiteSpace(_localConfig.ZipCode) ? "Weather ZIP cleared." : "Weather ZIP set to " + _localConfig.ZipCode + ".";
        UpdateSettingsScreenVisuals();
    }

    /// <summary>
    /// Replaces the detail pane with one row per library key, showing its label and configured root
    /// path. _libraryPathLabels has to have at least as many entries as _libraryPathKeys, since
    /// both are read with the same index.
    /// </summary>
    private void BuildLibrariesDetailPane()
    {
        _settingsDetailHost.Children.Clear();
        _settingsDetailHost.Children.Add(new TextBlock
        {
            Text = "Libraries",
            FontSize = 30,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 12)
        });
        _settingsDetailHost.Children.Add(new TextBlock
        {
            Text = "These are the media roots the native scan uses for each library.",
            FontSize = 18,
            Foreground = new SolidColorBrush(Color.FromArgb(200, 220, 232, 242)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });

        for (var index = 0; index < _libraryPathKeys.Length; index++)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // A fixed 150-unit label column leaves the rest of the width to the path, which wraps
            // when it is long.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = _libraryPathLabels[index],
                FontSize = 20,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            var value = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4, 12, 4),
                Child = new TextBlock
                {
                    Text = GetLocalMediaPath(_libraryPathKeys[index]),
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Color.FromArgb(214, 232, 240, 246)),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Grid.SetColumn(value, 1);
            row.Children.Add(label);
            row.Children.Add(value);
            _settingsDetailHost.Children.Add(row);
        }
    }

    /// <summary>
    /// The media roots the host scan uses; a blank or unknown one shows as "Not Set".
    /// </summary>
    private string GetLocalMediaPath(string key)
    {
        EnsureLocalConfigLoaded();
        // A missing MediaPaths section is replaced with a new LocalMediaPaths so the lookup below
        // never reads from null.
        var paths = _localConfig.MediaPaths ?? new LocalMediaPaths();
        // Keys are matched without regard to case, so "TV" reads the Tv path; any other key gives
        // null and shows as "Not Set".
        var value = (key ?? string.Empty).ToLowerInvariant() switch
        {
            "movies" => paths.Movies,
            "tv" => paths.Tv,
            "music" => paths.Music,
            "audiobooks" => paths.Audiobooks,
            "photos" => paths.Photos,
            _ => null
        };
        return string.IsNullOrWhiteSpace(value) ? "Not Set" : value;
    }

    /// <summary>
    /// Creates the two idle timers once and then starts the cursor countdown. The screensaver poll
    /// is not started here; RestartScreensaverTimer starts it.
    /// </summary>
    private void InitializeCursorBehavior()
    {
        if (_cursorHideTimer == null)
        {
            _cursorHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _cursorHideTimer.Tick += delegate
            {
                // The countdown is one-shot: the tick stops its own timer, and only new activity
                // starts it again.
                _cursorHideTimer.Stop();
                if (_localConfig != null && _localConfig.HideCursor)
                {
                    // The cursor is hidden only when the setting is on, but the video chrome hides
                    // either way during video playback.
                    Mouse.OverrideCursor = Cursors.None;
                }
                if (IsVideoPlaybackActive())
                {
                    HideVideoPlaybackChrome();
                }
            };
        }
        if (_screensaverTimer == null)
        {
            _screensaverTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _screensaverTimer.Tick += delegate
            {
                // Each 500 ms tick shows the overlay once the idle seconds reach the threshold and
                // it is not already showing; when the screensaver no longer applies, the tick
                // stops the poll instead.
                if (ShouldShowScreensaver())
                {
                    if (_screensaverOverlay == null || _screensaverOverlay.Visibility != Visibility.Visible)
                    {
                        // Idle time is measured from _lastUserActivityUtc, which
                        // RestartScreensaverTimer sets; with 20 seconds set, a tick 20.3 seconds
                        // after the last activity shows the overlay.
                        var idleSeconds = (DateTime.UtcNow - _lastUserActivityUtc).TotalSeconds;
                        if (idleSeconds >= GetCurrentScreensaverSeconds())
                        {
                            ShowScreensaverOverlay();
                        }
                    }
                }
                else
                {
                    _screensaverTimer.Stop();
                }
            };
        }
        ApplyCursorVisibility();
    }

    /// <summary>
    /// Pointer movement over the screensaver does not wake it; the cursor stays hidden when that
    /// setting is on. Otherwise the cursor comes back, video chrome is revealed, and the 5-second
    /// countdown restarts.
    /// </summary>
    private void HandleMouseMoveActivity(object sender, MouseEventArgs e)
    {
        if (_screensaverOverlay != null && _screensaverOverlay.Visibility == Visibility.Visible)
        {
            if (_localConfig != null && _localConfig.HideCursor)
            {
                Mouse.OverrideCursor = Cursors.None;
            }
            return;
        }
        if (IsVideoPlaybackActive())
        {
            RevealPlaybackChrome();
        }
        // A move does not restart the screensaver timer, so moving the pointer alone does not push
        // the screensaver back during playback.
        Mouse.OverrideCursor = null;
        RestartPlaybackInactivityTimer();
    }
    private void HideMouseCursor()
    {
        // Hides the cursor at once, whatever the HideCursor setting says.
        Mouse.OverrideCursor = Cursors.None;
    }

    /// <summary>
    /// Restarts the 5-second one-shot inactivity timer, whose tick hides the cursor (when that is
    /// on) and the video chrome. Before InitializeCursorBehavior has made it there is nothing to
    /// restart.
    /// </summary>
    private void RestartPlaybackInactivityTimer()
    {
        if (_cursorHideTimer == null)
        {
            return;
        }
        // Stopping before starting resets the interval, so the 5 seconds count from this call.
        _cursorHideTimer.Stop();
        _cursorHideTimer.Start();
    }

    /// <summary>
    /// Shows the cursor at once unless hiding is on; either way the countdown restarts, because
    /// the timer also hides the video chrome.
    /// </summary>
    private void ApplyCursorVisibility()
    {
        // With hiding on, the cursor is not hidden here; the timer tick hides it 5 seconds later.
        if (_localConfig == null || !_localConfig.HideCursor)
        {
            Mouse.OverrideCursor = null;
        }
        RestartPlaybackInactivityTimer();
    }

    /// <summary>
    /// Records pointer use without touching selection or focus.
    /// </summary>
    private void MarkMouseInput()
    {
        Mouse.OverrideCursor = null;
        RestartPlaybackInactivityTimer();
    }

    private void HandleMouseClickActivity(object sender, MouseButtonEventArgs e)
    {
        // A click wakes the screensaver, unlike a move, and is used up by the wake.
        if (_screensaverOverlay != null && _screensaverOverlay.Visibility == Visibility.Visible)
        {
            HideScreensaverOverlay();
            e.Handled = true;
            return;
        }
        // Outside the screensaver, a click shows the cursor and restarts the 5-second countdown,
        // as a move does.
        MarkMouseInput();
        if (IsVideoPlaybackActive())
        {
            RevealPlaybackChrome();
        }
        // As with keys, a click during playback pushes the screensaver back.
        if (HasActivePlayback())
        {
            RestartScreensaverTimer();
        }
    }

    /// <summary>
    /// Resets the idle countdown and re-arms the 500 ms poll, which stops itself whenever the
    /// screensaver does not apply.
    /// </summary>
    private void RestartScreensaverTimer()
    {
        // The activity time is set even before the timer exists, so the first idle check after
        // InitializeCursorBehavior still uses it.
        _lastUserActivityUtc = DateTime.UtcNow;
        if (_screensaverTimer == null)
        {
            return;
        }
        _screensaverTimer.Stop();
        // The poll is started again only when the screensaver applies, so it does not run outside
        // music playback or with the setting off.
        if (ShouldShowScreensaver())
        {
            _screensaverTimer.Start();
        }
    }

    /// <summary>
    /// Only music playback launches the screensaver, and only while the setting allows it. The
    /// engine is tested rather than its state, because playback is armed before Play starts it.
    /// </summary>
    private bool ShouldShowScreensaver()
    {
        return _localConfig != null && _localConfig.MusicScreensaver && _audioOutput != null && _audioReader != null && !IsVideoPlaybackActive();
    }
}
