/*
 * Builds the library and movie screens of the main window: poster rails in a horizontally
 * scrolling viewer, A–Z jump bars, detail pages for a TV season, book or album, and collapsed
 * overlays for movie details, video playback and photos. Each screen builder first clears the
 * shared lists (items, tile borders, scale transforms, rows, chips), then refills them in build
 * order. Because of that, an index into the items also picks out that item's visuals. Mouse
 * handlers write the selected index and focus flags, then call the Update*Visuals methods, which
 * repaint highlight, glow and scale from that state. BuildLibraryRailScreen loads items from the
 * host before it chooses between a detail page and a rail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.Wave;

namespace MediaCenter.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the season page as three grid columns: poster and Play All on the left, then a
        /// gap, then one row per episode on the right. It reads _libraryItems[0] for the poster, so
        /// the items must be loaded and non-empty first; BuildLibraryRailScreen only calls it after
        /// its empty check.
        /// </summary>
        private UIElement BuildTvSeasonDetailLayout(string section)
        {
            Grid seasonLayout = new Grid
            {
                Margin = new Thickness(22, 10, 54, 18)
            };
            // The 338-pixel left column holds the 278-pixel poster plus its 10 and 18 pixel
            // margins and the stack's 14-pixel left margin (320 pixels in all). The 26-pixel
            // column is a plain gap, and the star column gives the episode list all the remaining
            // width.
            seasonLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(338, GridUnitType.Pixel) });
            seasonLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Pixel) });
            seasonLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel leftColumn = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(14, 14, 0, 0)
            };

            // The page poster uses the first item's thumbnail. The drop shadow has zero depth, so
            // it shows as an even halo in the section's glow colour around all four sides.
            Border poster = new Border
            {
                Width = 278,
                Height = 396,
                Background = CreateMoviePosterBrush(_libraryItems[0].Thumb),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 28,
                    Color = GetGlowColor(section),
                    ShadowDepth = 0,
                    Opacity = 1.0
                },
                Margin = new Thickness(10, 10, 18, 0)
            };
            // When the thumbnail needs a printed title, the poster gets a child grid: a second
            // border with the same brush, and the overlay above it. The overlay text is the page
            // header title, not the first item's own title.
            if (ShouldOverlayFallbackTitle(_libraryItems[0]))
            {
                Grid posterStack = new Grid();
                posterStack.Children.Add(new Border
                {
                    Background = CreateMoviePosterBrush(_libraryItems[0].Thumb)
                });
                posterStack.Children.Add(BuildFallbackTitleOverlay(_libraryHeaderTitle));
                poster.Child = posterStack;
            }
            leftColumn.Children.Add(poster);

            // A non-primary action button is 180 by 56 pixels with a translucent fill, the smaller
            // of the two styles BuildMovieActionButton makes.
            Border playButton = BuildMovieActionButton("PLAY ALL", false);
            playButton.Margin = new Thickness(0, 34, 0, 14);
            playButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            RegisterLibraryDetailActionButton(playButton);
            // A click on Play All plays the whole season through PlayCurrentVideoCollection, not
            // just the selected episode.
            playButton.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                PlayCurrentVideoCollection();
                // Marking the routed event handled stops it from bubbling up to MouseLeftButtonUp
                // handlers on the button's parents.
                e.Handled = true;
            };
            leftColumn.Children.Add(playButton);

            Grid.SetColumn(leftColumn, 0);
            seasonLayout.Children.Add(leftColumn);

            StackPanel rightRail = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Rows are built with the same index as their item, so _libraryRowBorders[i] and
            // _libraryItems[i] describe the same episode and the row label counts from 01.
            for (int i = 0; i < _libraryItems.Count; i++)
            {
                rightRail.Children.Add(BuildLibraryListRow(_libraryItems[i], i, section));
            }
            // The list goes in column 2, which leaves column 1 as the 26-pixel gap beside the
            // poster column.
            Grid.SetColumn(rightRail, 2);
            seasonLayout.Children.Add(rightRail);

            return seasonLayout;
        }

        /// <summary>
        /// Builds the same layout as the TV season page, with the same poster, Play All button and
        /// list rail, but plays audio; it serves the music album page too. It has the same need
        /// for a non-empty _libraryItems. Any change to one page will usually need matching in the
        /// other.
        /// </summary>
        private UIElement BuildAudiobookDetailLayout(string section)
        {
            Grid detailLayout = new Grid
            {
                Margin = new Thickness(22, 10, 54, 18)
            };
            detailLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(338, GridUnitType.Pixel) });
            detailLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Pixel) });
            detailLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel leftColumn = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(14, 14, 0, 0)
            };

            Border poster = new Border
            {
                Width = 278,
                Height = 396,
                Background = CreateMoviePosterBrush(_libraryItems[0].Thumb),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 28,
                    Color = GetGlowColor(section),
                    ShadowDepth = 0,
                    Opacity = 1.0
                },
                Margin = new Thickness(10, 10, 18, 0)
            };
            if (ShouldOverlayFallbackTitle(_libraryItems[0]))
            {
                Grid posterStack = new Grid();
                posterStack.Children.Add(new Border
                {
                    Background = CreateMoviePosterBrush(_libraryItems[0].Thumb)
                });
                posterStack.Children.Add(BuildFallbackTitleOverlay(_libraryHeaderTitle));
                poster.Child = posterStack;
            }
            leftColumn.Children.Add(poster);

            Border playButton = BuildMovieActionButton("PLAY ALL", false);
            playButton.Margin = new Thickness(0, 34, 0, 14);
            playButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            RegisterLibraryDetailActionButton(playButton);
            // PlayAllClickHandler plays the whole list as audio, as a row click does.
            playButton.MouseLeftButtonUp += new PlayAllClickHandler { window = this, section = section }.HandleClick;
            leftColumn.Children.Add(playButton);

            Grid.SetColumn(leftColumn, 0);
            detailLayout.Children.Add(leftColumn);

            StackPanel rightRail = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0)
            };
            for (int i = 0; i < _libraryItems.Count; i++)
            {
                rightRail.Children.Add(BuildLibraryListRow(_libraryItems[i], i, section));
            }
            Grid.SetColumn(rightRail, 2);
            detailLayout.Children.Add(rightRail);

            return detailLayout;
        }

        /// <summary>
        /// Lays out itemCount tiles column by column in a grid with rowCount auto-height rows.
        /// tileBuilder is called once per index, in order from 0, which is why the tile lists
        /// filled by the builders end up in item order.
        /// </summary>
        private Grid BuildPosterRail(int itemCount, int rowCount, Func<int, UIElement> tileBuilder)
        {
            Grid rail = new Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 28, 12)
            };

            // A rowCount of zero or less is treated as one row, so the grid always has at least
            // one row and the division below never divides by zero.
            for (int r = 0; r < Math.Max(1, rowCount); r++)
            {
                rail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            int safeRows = Math.Max(1, rowCount);
            // This is a ceiling division. For example, 7 items in 2 rows give (7 + 1) / 2 = 4
            // columns. With 0 items it still adds one empty column because of the Math.Max.
            int columns = Math.Max(1, (itemCount + safeRows - 1) / safeRows);
            for (int c = 0; c < columns; c++)
            {
                rail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // Tiles fill down a column first, then move right. With 2 rows, item 5 lands at row 5
            // % 2 = 1 and column 5 / 2 = 2.
            for (int i = 0; i < itemCount; i++)
            {
                UIElement tile = tileBuilder(i);
                Grid.SetRow(tile, i % safeRows);
                Grid.SetColumn(tile, i / safeRows);
                rail.Children.Add(tile);
            }

            return rail;
        }

        /// <summary>
        /// Music and photo rails stack three rows of tiles; every other screen, movies included,
        /// stacks two. The name comparison ignores case.
        /// </summary>
        private int GetLibraryRailRows(string screenName)
        {
            return (string.Equals(screenName, "MUSIC", StringComparison.OrdinalIgnoreCase) || string.Equals(screenName, "PHOTOS", StringComparison.OrdinalIgnoreCase))
                ? 3
                : 2;
        }

        /// <summary>
        /// Music and photo rails, which have three rows, get 4 pixels less top padding and 4 more
        /// bottom padding than two-row rails.
        /// </summary>
        private Thickness GetLibraryRailPadding(string screenName)
        {
            return (string.Equals(screenName, "MUSIC", StringComparison.OrdinalIgnoreCase) || string.Equals(screenName, "PHOTOS", StringComparison.OrdinalIgnoreCase))
                ? new Thickness(18, 34, 36, 40)
                : new Thickness(18, 38, 36, 36);
        }

        /// <summary>
        /// True on the items level of the TV, audiobook and music sections, the same cases in which
        /// BuildLibraryRailScreen builds a detail page with list rows instead of a poster rail.
        /// </summary>
        private bool IsLibraryListMode(string screenName)
        {
            return string.Equals(_libraryBrowseLevel, "items", StringComparison.OrdinalIgnoreCase) &&
                   (string.Equals(screenName, "TV", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(screenName, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(screenName, "MUSIC", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Music at the items level is shown as an album page with track rows.
        /// </summary>
        private bool IsMusicAlbumDetailMode(string screenName)
        {
            return string.Equals(screenName, "MUSIC", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(_libraryBrowseLevel, "items", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// TV at the items level is shown as a season page with episode rows.
        /// </summary>
        private bool IsTvSeasonDetailMode(string screenName)
        {
            return string.Equals(screenName, "TV", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(_libraryBrowseLevel, "items", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Audiobooks at the items level are shown as a book page with chapter rows.
        /// </summary>
        private bool IsAudiobookBookDetailMode(string screenName)
        {
            return string.Equals(screenName, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(_libraryBrowseLevel, "items", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the movie jump bar with 27 chips, "#" followed by A to Z, and adds each chip to
        /// _movieJumpBorders in label order, so a chip's list index equals its position in labels.
        /// </summary>
        private UIElement BuildMovieJumpBar()
        {
            StackPanel jumpPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // "#" comes first, so index 0 is "#" and index 1 is "A".
            List<string> labels = new List<string>();
            labels.Add("#");
            for (char letter = 'A'; letter <= 'Z'; letter++)
            {
                labels.Add(letter.ToString());
            }

            for (int i = 0; i < labels.Count; i++)
            {
                string label = labels[i];
                // A for loop has one shared variable, so i is copied here; without the copy every
                // handler would see the final value, 27.
                int index = i;
                Border chip = BuildJumpChip(label);
                // Hover only moves _movieJumpIndex. The chip lights up only while
                // _movieJumpBarFocused is already true, because UpdateMovieJumpBarVisuals checks
                // both the flag and the index.
                chip.MouseEnter += delegate(object s, MouseEventArgs e)
                {
                    _movieJumpIndex = index;
                    UpdateMovieSelectionVisuals();
                };
                // A click jumps to the letter's group, hands focus back to the tile grid and
                // pulses whichever tile is selected after the jump.
                chip.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    JumpToMovieGroup(label);
                    _movieJumpBarFocused = false;
                    UpdateMovieSelectionVisuals();
                    BeginTileGridFocusAnimation();
                };
                _movieJumpBorders.Add(chip);
                jumpPanel.Children.Add(chip);
            }

            return jumpPanel;
        }

        /// <summary>
        /// One round letter chip of a jump bar, used by the movie and library bars alike.
        /// </summary>
        private static Border BuildJumpChip(string label)
        {
            // The 36-pixel square with an 18-pixel corner radius draws a circle. It has no Effect,
            // so UpdateMovieJumpBarVisuals adds the glow the first time it runs over the chip.
            return new Border
            {
                Width = 36,
                Height = 36,
                Margin = new Thickness(0, 0, 6, 0),
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 17,
                    Foreground = new SolidColorBrush(Color.FromArgb(218, 236, 243, 248)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                }
            };
        }

        /// <summary>
        /// Builds the collapsed movie details overlay. It stores the poster, title, meta, summary
        /// and Watch button in fields, and PopulateMovieDetailsOverlay later fills those fields for
        /// the selected movie.
        /// </summary>
        private Grid BuildMovieDetailsOverlay()
        {
            // The root starts collapsed and, with alpha 224 over black, darkens most of the screen
            // behind the panel when it is shown.
            Grid root = new Grid
            {
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(224, 0, 0, 0)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };

            Border panel = new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromArgb(236, 18, 19, 28)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(42),
                Margin = new Thickness(54, 64, 54, 84)
            };
            root.Children.Add(panel);

            Grid content = new Grid();
            // The fixed 430-pixel column holds the 360-pixel poster; 42 pixels separate it from
            // the text column, which takes the remaining width.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.Child = content;

            Grid leftColumn = new Grid();
            leftColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.Children.Add(leftColumn);

            // The poster starts as a plain translucent fill until PopulateMovieDetailsOverlay sets
            // the movie's artwork brush.
            _movieDetailsPoster = new Border
            {
                Width = 360,
                Height = 540,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255))
            };
            leftColumn.Children.Add(_movieDetailsPoster);

            // There are six auto rows: label, title, meta, summary, Watch button and key hint,
            // which rows 0 to 5 below place in that order.
            Grid rightColumn = new Grid();
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(rightColumn, 2);
            content.Children.Add(rightColumn);

            TextBlock selectionLabel = new TextBlock
            {
                Text = "FEATURED SELECTION",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromArgb(164, 198, 211, 224)),
                Margin = new Thickness(0, 4, 0, 16)
            };
            rightColumn.Children.Add(selectionLabel);

            // The title wraps rather than trims, so a long title pushes the rows below it
            // downward.
            _movieDetailsTitle = new TextBlock
            {
                FontSize = 60,
                Foreground = Brushes.White,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 22, 0, 18),
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetRow(_movieDetailsTitle, 1);
            rightColumn.Children.Add(_movieDetailsTitle);

            _movieDetailsMeta = new TextBlock
            {
                FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromArgb(182, 214, 231, 243)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(_movieDetailsMeta, 2);
            rightColumn.Children.Add(_movieDetailsMeta);

            // MaxHeight caps the summary at 420 pixels; with a 38-pixel line height that is about
            // eleven lines before the rest is cut off.
            _movieDetailsSummary = new TextBlock
            {
                FontSize = 20,
                Foreground = new SolidColorBrush(Color.FromArgb(224, 238, 244, 248)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                MaxHeight = 420,
                LineHeight = 38
            };
            Grid.SetRow(_movieDetailsSummary, 3);
            rightColumn.Children.Add(_movieDetailsSummary);

            // Watch is the primary button style, and a click on it plays the selected movie
            // through PlaySelectedMovie.
            _movieWatchButton = BuildMovieActionButton("WATCH", true);
            _movieWatchButton.Margin = new Thickness(0, 28, 0, 0);
            _movieWatchButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _movieWatchButton.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                PlaySelectedMovie();
                e.Handled = true;
            };
            Grid.SetRow(_movieWatchButton, 4);
            rightColumn.Children.Add(_movieWatchButton);

            // The hint text names the Enter and Backspace keys; the key handling itself is not in
            // these methods.
            TextBlock hint = new TextBlock
            {
                Text = "ENTER TO WATCH • BACKSPACE TO RETURN",
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromArgb(142, 191, 202, 214)),
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(hint, 5);
            rightColumn.Children.Add(hint);

            return root;
        }

        /// <summary>
        /// Returns a pill-shaped button whose corner radius is half its height: 36 for the 72-pixel
        /// primary style, 28 for the 56-pixel secondary one. Primary buttons get a violet-to-blue
        /// horizontal gradient; secondary ones get a faint white fill.
        /// </summary>
        private Border BuildMovieActionButton(string label, bool primary)
        {
            return new Border
            {
                Width = primary ? 232 : 180,
                Height = primary ? 72 : 56,
                CornerRadius = new CornerRadius(primary ? 36 : 28),
                Background = primary
                    ? (Brush)new LinearGradientBrush(
                        new GradientStopCollection
                        {
                            new GradientStop(Color.FromRgb(126, 93, 255), 0),
                            new GradientStop(Color.FromRgb(63, 176, 255), 1)
                        }, 0)
                    : new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
                BorderBrush = primary ? new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)) : new SolidColorBrush(Color.FromArgb(42, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = primary ? 22 : 21,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                }
            };
        }

        /// <summary>
        /// Builds one movie poster tile and appends its border and scale transform to the tile
        /// lists. The list positions equal index only because BuildMoviesScreen clears the lists
        /// and BuildPosterRail builds tiles in order.
        /// </summary>
        private Border BuildMovieTile(MovieLibraryItem item, int index)
        {
            ScaleTransform scale = new ScaleTransform(1.0, 1.0);
            Border border = new Border
            {
                Width = 138,
                Height = 242,
                Margin = new Thickness(0, 0, 10, 12),
                CornerRadius = new CornerRadius(0),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = scale,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = index
            };
            // The glow starts with zero blur, so it stays invisible until
            // UpdateMovieSelectionVisuals selects the tile. That method also replaces this colour
            // with white.
            DropShadowEffect glow = new DropShadowEffect
            {
                BlurRadius = 0,
                Color = GetGlowColor("MOVIES"),
                ShadowDepth = 0,
                Opacity = 1.0
            };
            border.Effect = glow;

            Grid content = new Grid();
            Border poster = new Border
            {
                CornerRadius = new CornerRadius(0),
                Background = CreateMoviePosterBrush(item.Thumb)
            };
            content.Children.Add(poster);

            // The fallback title overlay sits above the poster brush in the same grid cell, so the
            // title is drawn on top of the artwork.
            if (ShouldOverlayFallbackTitle(item))
            {
                content.Children.Add(BuildFallbackTitleOverlay(GetMovieDisplayTitle(item)));
            }

            border.Child = content;
            // Hover selects the tile, repaints the grid and takes focus off the jump bar, logo and
            // back button.
            border.MouseEnter += delegate(object s, MouseEventArgs e)
            {
                _movieSelectedIndex = index;
                UpdateMovieSelectionVisuals();
                SetTileGridFocus();
            };
            // A click repaints with the index the hover set, then plays that movie; the details
            // overlay is not opened here.
            border.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                UpdateMovieSelectionVisuals();
                PlaySelectedMovie();
                e.Handled = true;
            };

            // Border and scale are added in the same call, so both lists keep the same count and
            // the same index order.
            _movieTileBorders.Add(border);
            _movieTileScales.Add(scale);
            return border;
        }

        /// <summary>
        /// Builds the collapsed video overlay around one MediaElement stored in _moviePlayer; its
        /// three events drive the start, end and failure of playback.
        /// </summary>
        private Grid BuildMoviePlaybackOverlay()
        {
            Grid overlay = new Grid
            {
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0))
            };

            // Manual loaded and unloaded behaviour means the element neither plays on load nor
            // stops on unload by itself; playback starts only from the explicit Play call in
            // MediaOpened.
            _moviePlayer = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            _moviePlayer.MediaOpened += delegate(object s, RoutedEventArgs e)
            {
                AppendUiLog("video opened: " + (_moviePlayer.Source == null ? "" : _moviePlayer.Source.ToString()));
                // The chrome flag is set to true just before HideVideoPlaybackChrome is called,
                // which returns early unless the chrome is visible, so the hide runs in full.
                _playbackChromeVisible = true;
                HideScreensaverOverlay();
                _moviePlayer.Play();
                HideVideoPlaybackChrome();
                _statusText.Text = "Video playback started.";
            };
            // When the video reaches its end, playback is stopped by the same path used for a
            // failure.
            _moviePlayer.MediaEnded += delegate(object s, RoutedEventArgs e)
            {
                StopMoviePlayback();
            };
            _moviePlayer.MediaFailed += delegate(object s, ExceptionRoutedEventArgs e)
            {
                // A failure event can arrive without an exception, so "Unknown error." stands in
                // for the message. A null Source is logged as an empty string.
                string message = e.ErrorException == null ? "Unknown error." : e.ErrorException.Message;
                AppendUiLog("video failed: " + (_moviePlayer.Source == null ? "" : _moviePlayer.Source.ToString()) + " :: " + message);
                _statusText.Text = "Movie playback failed: " + message;
                StopMoviePlayback();
            };

            overlay.Children.Add(_moviePlayer);
            return overlay;
        }

        /// <summary>
        /// The full-screen photo viewer, collapsed until ShowPhotoViewer fills it.
        /// </summary>
        private Grid BuildPhotoViewerOverlay()
        {
            // The 130-pixel bottom margin keeps the picture above the caption strip, which sits 36
            // pixels from the bottom edge.
            _photoViewerImage = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(60, 40, 60, 130) };
            _photoViewerCaption = new TextBlock { FontSize = 22, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            Border captionStrip = new Border
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 36),
                Padding = new Thickness(22, 10, 22, 10),
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                Child = new StackPanel
                {
                    Children =
                    {
                        _photoViewerCaption,
                        new TextBlock
                        {
                            Text = "← → TO BROWSE • BACKSPACE TO RETURN",
                            FontSize = 15,
                            Foreground = new SolidColorBrush(Color.FromArgb(142, 191, 202, 214)),
                            Margin = new Thickness(0, 6, 0, 0)
                        }
                    }
                }
            };
            // The caption strip is added after the image, so it is drawn on top of it.
            return new Grid
            {
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(240, 0, 0, 0)),
                Children = { _photoViewerImage, captionStrip }
            };
        }

        /// <summary>
        /// The movies screen: the host's "list movies" as a poster rail under an A-Z jump bar. The
        /// tile and chip lists are refilled from empty, so their indexes match the new items.
        /// </summary>
        private UIElement BuildMoviesScreen()
        {
            // All four movie lists are emptied before the reload, so tile, scale and chip indexes
            // start again at 0 for the new items.
            _movieItems.Clear();
            _movieTileBorders.Clear();
            _movieTileScales.Clear();
            _movieJumpBorders.Clear();
            _movieItems.AddRange(LoadMoviesFromHost());
            _movieSelectedIndex = 0;
            _movieJumpBarFocused = false;
            _movieJumpIndex = 0;
            // GetLibraryRailRows returns 2 for "MOVIES", so the movie rail has two rows.
            _movieRailRows = GetLibraryRailRows("MOVIES");

            StackPanel layout = new StackPanel();
            layout.Children.Add(BuildLibraryHeader("MOVIES"));
            // With no movies the screen is just the header and a smaller message; no jump bar,
            // scroll viewer or tiles are built.
            if (_movieItems.Count == 0)
            {
                layout.Children.Add(BuildLibraryHeader("No movies found. Run Scan Library in Settings.", 22));
                return layout;
            }

            // The jump bar is built before the rail, so _movieJumpBorders is full when
            // UpdateMovieJumpBarVisuals runs at the end.
            layout.Children.Add(BuildMovieJumpBar());
            _movieScrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = GetLibraryRailPadding("MOVIES"),
                Content = BuildPosterRail(_movieItems.Count, _movieRailRows, i => BuildMovieTile(_movieItems[i], i))
            };
            layout.Children.Add(_movieScrollViewer);
            // _movieJumpBarFocused was just reset to false, so this draws every chip in its
            // unfocused look.
            UpdateMovieJumpBarVisuals();
            return layout;
        }

        /// <summary>
        /// Returns a white, single-line header whose text trims with an ellipsis. It uses 34 points
        /// by default; the empty-library messages pass 22.
        /// </summary>
        private static TextBlock BuildLibraryHeader(string text, double fontSize = 34)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 14)
            };
        }

        /// <summary>
        /// A library screen at the current browse position (section, level, parent key), a blank
        /// position meaning the section's root. Items are a season, book or album page, or a
        /// poster rail with a jump bar for collections and photos. Every per-page list and focus
        /// value is reset first, so the lists the keys and visuals index in pairs stay aligned.
        /// </summary>
        private UIElement BuildLibraryRailScreen(string screenName)
        {
            // The section, level and header title are filled only when empty, so values set
            // earlier, while browsing into a collection, are kept across the rebuild.
            if (string.IsNullOrEmpty(_librarySection)) _librarySection = screenName;
            if (string.IsNullOrEmpty(_libraryBrowseLevel)) _libraryBrowseLevel = GetRootLibraryLevel(screenName);
            if (string.IsNullOrEmpty(_libraryHeaderTitle)) _libraryHeaderTitle = screenName;
            // Items, tiles, scales, rows, chips and detail buttons are all cleared together. The
            // builders below append to them from index 0 again.
            _libraryItems.Clear();
            _libraryTileBorders.Clear();
            _libraryTileScales.Clear();
            _libraryRowBorders.Clear();
            _libraryJumpBorders.Clear();
            _libraryDetailActionButtons.Clear();
            _librarySelectedIndex = 0;
            _libraryJumpBarFocused = false;
            _libraryJumpIndex = 0;
            _libraryDetailActionsFocused = false;
            // -1 marks that no detail action button is selected.
            _libraryDetailActionIndex = -1;
            _libraryDetailMode = string.Empty;
            _libraryRailRows = GetLibraryRailRows(screenName);
            // The items are fetched for the current section, level and parent key before any
            // layout is built. The detail layouts read _libraryItems[0] and the rail reads the
            // count.
            _libraryItems.AddRange(LoadLibraryItemsFromHost(screenName, _libraryBrowseLevel, _libraryParentKey));

            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.Children.Add(BuildLibraryHeader(_libraryHeaderTitle));
            // With no items the message goes into row 1, the row the jump bar would use, and no
            // scroll viewer is built.
            if (_libraryItems.Count == 0)
            {
                TextBlock empty = BuildLibraryHeader("No items found. Run Scan Library in Settings.", 22);
                Grid.SetRow(empty, 1);
                layout.Children.Add(empty);
                return layout;
            }

            // TV at the items level gets the season page. Audiobooks or music at the items level
            // get the book/album page. Anything else gets null, which leads to the poster rail.
            UIElement detailPage = IsTvSeasonDetailMode(screenName) ? BuildTvSeasonDetailLayout(screenName)
                : IsAudiobookBookDetailMode(screenName) || IsMusicAlbumDetailMode(screenName) ? BuildAudiobookDetailLayout(screenName)
                : null;
            if (detailPage != null)
            {
                // The upper-case section name, for example "TV", records which detail page is
                // showing; it stays empty for rails.
                _libraryDetailMode = screenName.ToUpperInvariant();
                // A detail page scrolls vertically with a hidden scroll bar. It has no jump bar,
                // so row 1 of the grid stays empty.
                _libraryScrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = detailPage };
            }
            else
            {
                StackPanel jumpPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                // 27 chips: "#" and the 26 letters A to Z.
                for (int i = 0; i < 27; i++)
                {
                    // The shared loop variable is copied, so each chip's handler keeps its own
                    // slot number.
                    int index = i;
                    // Slot 0 is "#" and slots 1-26 are A-Z, the mapping HandleLibraryScreenKey uses.
                    string label = i == 0 ? "#" : ((char)('A' + (i - 1))).ToString();
                    Border chip = BuildJumpChip(label);
                    // Unlike the movie bar, hovering a library chip also takes jump-bar focus, so
                    // the hovered chip is highlighted at once.
                    chip.MouseEnter += delegate
                    {
                        _libraryJumpBarFocused = true;
                        _libraryJumpIndex = index;
                        UpdateLibraryJumpBarVisuals();
                    };
                    chip.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                    {
                        JumpToLibraryGroup(label);
                        e.Handled = true;
                    };
                    _libraryJumpBorders.Add(chip);
                    jumpPanel.Children.Add(chip);
                }
                Grid.SetRow(jumpPanel, 1);
                layout.Children.Add(jumpPanel);
                // The rail scrolls only horizontally. Its row count and padding depend on the
                // section, as set by GetLibraryRailRows and GetLibraryRailPadding.
                _libraryScrollViewer = new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = GetLibraryRailPadding(screenName),
                    Content = BuildPosterRail(_libraryItems.Count, _libraryRailRows, i => BuildLibraryTile(_libraryItems[i], i, screenName))
                };
            }
            Grid.SetRow(_libraryScrollViewer, 2);
            layout.Children.Add(_libraryScrollViewer);
            // This paints the first item as selected, because _librarySelectedIndex was reset to 0
            // above.
            UpdateLibrarySelectionVisuals();
            return layout;
        }

        /// <summary>
        /// A poster tile; its Border and ScaleTransform go into the tile lists at the same index.
        /// Hover selects it, and a click opens a collection or plays the item.
        /// </summary>
        private Border BuildLibraryTile(MovieLibraryItem item, int index, string screenName)
        {
            // Tile size and margin come from the section, so music, photo and video rails can use
            // different poster shapes.
            ScaleTransform scale = new ScaleTransform(1.0, 1.0);
            Grid content = new Grid();
            content.Children.Add(new Border { Background = CreateMoviePosterBrush(item.Thumb) });
            if (ShouldOverlayFallbackTitle(item))
            {
                content.Children.Add(BuildFallbackTitleOverlay(GetMovieDisplayTitle(item)));
            }

            Border border = new Border
            {
                Width = GetLibraryTileWidth(screenName),
                Height = GetLibraryTileHeight(screenName),
                Margin = GetLibraryTileMargin(screenName),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = scale,
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect { BlurRadius = 0, Color = GetGlowColor(screenName), ShadowDepth = 0, Opacity = 1.0 },
                Child = content
            };
            // Hover selects the tile and clears jump-bar, logo and back-button focus before
            // repainting.
            border.MouseEnter += delegate
            {
                _librarySelectedIndex = index;
                _libraryJumpBarFocused = false;
                // As on the movie grid, the hovered tile takes focus off the logo and back button.
                _screenLogoFocused = false;
                _backButtonFocused = false;
                SetScreenLogoGlow(false);
                SetBackButtonHighlight(false);
                UpdateLibrarySelectionVisuals();
            };
            // The index is set again before activating, so the click acts on this tile even if no
            // MouseEnter came before it.
            border.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                _librarySelectedIndex = index;
                ActivateLibraryItem(screenName);
                e.Handled = true;
            };
            _libraryTileBorders.Add(border);
            _libraryTileScales.Add(scale);
            return border;
        }

        /// <summary>
        /// One episode, chapter or track row of a detail page, appended to _libraryRowBorders at
        /// its index. It starts with the unselected look that UpdateLibrarySelectionVisuals
        /// restores.
        /// </summary>
        private Border BuildLibraryListRow(MovieLibraryItem item, int index, string section)
        {
            // The row label is "Episode" for TV, "Chapter" for audiobooks and "Track" for any
            // other section.
            string kind = string.Equals(section, "TV", StringComparison.OrdinalIgnoreCase) ? "Episode"
                : string.Equals(section, "AUDIOBOOKS", StringComparison.OrdinalIgnoreCase) ? "Chapter"
                : "Track";
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The number is one-based and padded to two digits: index 0 gives "Episode 01", index
            // 11 gives "Track 12", and index 99 gives "100".
            content.Children.Add(new TextBlock
            {
                Text = kind + " " + (index + 1).ToString("00"),
                FontSize = 18,
                Foreground = new SolidColorBrush(Color.FromArgb(174, 220, 232, 242)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            TextBlock title = new TextBlock
            {
                Text = GetMovieDisplayTitle(item),
                FontSize = 21,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            content.Children.Add(title);
            // The right-hand column shows the subtitle, or the year when the subtitle is blank or
            // whitespace.
            TextBlock detail = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Subtitle) ? item.Year : item.Subtitle,
                FontSize = 17,
                Foreground = new SolidColorBrush(Color.FromArgb(174, 220, 232, 242)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(detail, 2);
            content.Children.Add(detail);

            // The fixed 760 by 72 pixel row starts unselected: faint fill, faint border and a
            // zero-blur glow in the section colour.
            Border row = new Border
            {
                Width = 760,
                Height = 72,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(20, 0, 20, 0),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Effect = new DropShadowEffect { BlurRadius = 0, ShadowDepth = 0, Color = GetGlowColor(section), Opacity = 1 },
                Child = content
            };
            // Hover moves selection to this row and takes it off the detail action buttons, so the
            // row, not Play All, is highlighted.
            row.MouseEnter += delegate
            {
                _librarySelectedIndex = index;
                _libraryDetailActionsFocused = false;
                UpdateLibrarySelectionVisuals();
            };
            // Setting the index again before ActivateLibraryItem makes the click play this row's
            // item even without a prior hover.
            row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                _librarySelectedIndex = index;
                ActivateLibraryItem(section);
                e.Handled = true;
            };
            // Only rows go into _libraryRowBorders; a detail page adds nothing to the tile lists.
            _libraryRowBorders.Add(row);
            return row;
        }

        /// <summary>
        /// After a hover the tile grid owns the keys, so the jump bar, logo and back button let
        /// go of focus; otherwise Enter on a still-focused logo would go home.
        /// </summary>
        private void SetTileGridFocus()
        {
            _movieJumpBarFocused = false;
            _screenLogoFocused = false;
            _backButtonFocused = false;
            // Repainting the jump bar after clearing its flag removes any chip highlight.
            UpdateMovieJumpBarVisuals();
            SetScreenLogoGlow(false);
            SetBackButtonHighlight(false);
        }

        /// <summary>
        /// A short pulse of the selected tile when focus moves from the jump bar to the grid. The
        /// animation does not hold its end value, so the scale the selection visuals set returns.
        /// </summary>
        private void BeginTileGridFocusAnimation()
        {
            // There is nothing to pulse when no tile is selected or the index is past the last
            // tile.
            if (_movieSelectedIndex < 0 || _movieSelectedIndex >= _movieTileScales.Count)
            {
                return;
            }

            // The scale grows from 1.028 to 1.06 in 140 ms and comes back, 280 ms in all. The same
            // animation drives X and Y, so the tile grows evenly.
            DoubleAnimation pulse = new DoubleAnimation(1.028, 1.06, TimeSpan.FromMilliseconds(140)) { AutoReverse = true, FillBehavior = FillBehavior.Stop };
            _movieTileScales[_movieSelectedIndex].BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            _movieTileScales[_movieSelectedIndex].BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }

        /// <summary>
        /// Repaints every movie tile from _movieSelectedIndex, updates the jump bar and scrolls the
        /// selected tile into view. It returns at once when there are no movies.
        /// </summary>
        private void UpdateMovieSelectionVisuals()
        {
            if (_movieItems.Count == 0)
            {
                return;
            }

            // Only the upper end is clamped: with 5 movies, an index of 9 becomes 4. A negative
            // index selects no tile, and the BringIntoView guard then skips scrolling.
            if (_movieSelectedIndex >= _movieItems.Count)
            {
                _movieSelectedIndex = _movieItems.Count - 1;
            }

            System.Windows.Media.Color glowColor = Colors.White;
            // One brush is shared by whichever tile is focused; the unfocused brushes are created
            // fresh for each tile.
            SolidColorBrush focusBorderBrush = new SolidColorBrush(Color.FromArgb(154, 255, 255, 255));

            // The loop runs over the border count and indexes the scale list with the same i,
            // which relies on the two lists being filled together.
            for (int i = 0; i < _movieTileBorders.Count; i++)
            {
                bool focused = i == _movieSelectedIndex;
                _movieTileBorders[i].Background = focused
                    ? new SolidColorBrush(Color.FromArgb(28, 255, 255, 255))
                    : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255));
                _movieTileBorders[i].BorderBrush = focused
                    ? focusBorderBrush
                    : new SolidColorBrush(Color.FromArgb(18, 255, 255, 255));
                // The focused tile gets a 42-pixel white glow, and every other tile's glow is set
                // to zero blur and zero opacity.
                DropShadowEffect glow = _movieTileBorders[i].Effect as DropShadowEffect;
                if (glow != null)
                {
                    glow.BlurRadius = focused ? 42 : 0;
                    glow.Opacity = focused ? 1.0 : 0.0;
                    glow.Color = glowColor;
                }
                // The 1.028 scale is also the start value of the focus pulse, so the pulse starts
                // where the selected look already is.
                _movieTileScales[i].ScaleX = focused ? 1.028 : 1.0;
                _movieTileScales[i].ScaleY = focused ? 1.028 : 1.0;
            }

            // The jump bar is repainted as well, so its highlight follows the jump-bar focus flag
            // after each tile change.
            UpdateMovieJumpBarVisuals();
            // BringIntoView makes the enclosing ScrollViewer scroll until the selected tile is
            // visible.
            if (_movieSelectedIndex >= 0 && _movieSelectedIndex < _movieTileBorders.Count)
            {
                _movieTileBorders[_movieSelectedIndex].BringIntoView();
            }
        }

        /// <summary>
        /// Fills the details overlay fields from the selected movie; it does nothing when the index
        /// is outside the item list.
        /// </summary>
        private void PopulateMovieDetailsOverlay()
        {
            if (_movieSelectedIndex < 0 || _movieSelectedIndex >= _movieItems.Count)
            {
                return;
            }

            MovieLibraryItem item = _movieItems[_movieSelectedIndex];
            _movieDetailsTitle.Text = GetMovieDisplayTitle(item);

            List<string> metaParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(item.Year)) metaParts.Add(item.Year);
            if (!string.IsNullOrWhiteSpace(item.GenresJson))
            {
                // The genre list is turned into text by trimming, not by parsing. For example,
                // ["Drama","Crime"] loses its brackets and quotes to become Drama,Crime, and then
                // reads "Drama  •  Crime".
                string genres = item.GenresJson.Trim().TrimStart('[').TrimEnd(']').Replace("\"", "").Replace(",", "  •  ");
                if (!string.IsNullOrWhiteSpace(genres)) metaParts.Add(genres);
            }
            // The year and the genres are joined with five spaces; when both are blank the meta
            // line is empty.
            _movieDetailsMeta.Text = string.Join("     ", metaParts.ToArray());
            // A blank or whitespace summary is replaced with a fixed message that asks for a scan.
            _movieDetailsSummary.Text = string.IsNullOrWhiteSpace(item.Summary) ? "No summary is cached yet for this movie. Run a scan to pull metadata and artwork into the standalone database." : item.Summary;
            _movieDetailsPoster.Background = CreateMoviePosterBrush(item.Thumb);
        }

        private void UpdateMovieJumpBarVisuals()
        {
            // The active brushes and the glow colour are fetched once for all chips.
            Brush activeBrush = GetJumpBarActiveBrush("MOVIES");
            Brush borderBrush = GetJumpBarBorderBrush("MOVIES");
            System.Windows.Media.Color glowColor = GetGlowColor("MOVIES");
            for (int i = 0; i < _movieJumpBorders.Count; i++)
            {
                // A chip is highlighted only when the jump bar has focus and the chip is at
                // _movieJumpIndex; otherwise every chip gets the unfocused fill.
                bool focused = _movieJumpBarFocused && i == _movieJumpIndex;
                _movieJumpBorders[i].Background = focused
                    ? activeBrush
                    : new SolidColorBrush(Color.FromArgb(22, 255, 255, 255));
                _movieJumpBorders[i].BorderBrush = focused
                    ? borderBrush
                    : new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));

                DropShadowEffect glow = _movieJumpBorders[i].Effect as DropShadowEffect;
                // Chips from BuildJumpChip have no Effect. The first pass creates one glow per
                // chip, and later passes reuse it.
                if (glow == null)
                {
                    glow = new DropShadowEffect
                    {
                        BlurRadius = 0,
                        Color = glowColor,
                        ShadowDepth = 0,
                        Opacity = 1.0
                    };
                    _movieJumpBorders[i].Effect = glow;
                }
                // A 22-pixel glow marks the focused chip, smaller than the 42-pixel glow on a
                // selected tile.
                glow.BlurRadius = focused ? 22 : 0;
                glow.Opacity = focused ? 1.0 : 0.0;
                glow.Color = glowColor;
            }
        }
    }
}
