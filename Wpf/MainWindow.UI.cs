/*
 * Builds parts of the main window in code and handles keys for some of its screens. The weather
 * path runs in three steps. LoadWeatherSnapshot reads the ZIP from _localConfig and makes two HTTP
 * JSON requests through DownloadJson. BuildWeatherSnapshot turns the responses into display
 * strings, and BuildWeatherScreen lays those strings out. The search screen keeps one focus cursor
 * in _searchBoxFocused, _searchKeyRow and _searchKeyColumn, which mouse handlers and arrow keys
 * both move; PressSearchKey edits _searchQuery and ExecuteSearch opens the first match. The menu
 * keeps a rotation target, set by StartMenuRotationAnimation, and a position that
 * AnimateMenuRotation eases towards it frame by frame; UpdateOrbitLabels draws the labels from
 * that position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace MediaCenter.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one row per entry of _searchKeyboardLayout, in layout order. Each row appends to
        /// _searchKeyBorders and _searchKeyTexts, so their indexes match layout rows only if those
        /// lists are empty before this runs.
        /// </summary>
        private Border BuildSearchKeyboardPanel()
        {
            // The gradient angle of 90 degrees runs the stops from top to bottom. A shadow
            // Direction of 270 casts the shadow straight down.
            Border panel = new Border
            {
                CornerRadius = new CornerRadius(22),
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(102, 255, 255, 255), 0),
                        new GradientStop(Color.FromArgb(88, 248, 250, 252), 0.5),
                        new GradientStop(Color.FromArgb(110, 236, 240, 244), 1)
                    },
                    90),
                BorderBrush = new SolidColorBrush(Color.FromArgb(58, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 20, 22, 20),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 24,
                    Color = Color.FromArgb(66, 0, 0, 0),
                    ShadowDepth = 8,
                    Direction = 270,
                    Opacity = 1.0
                }
            };

            StackPanel keyboard = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            panel.Child = keyboard;
            for (int rowIndex = 0; rowIndex < _searchKeyboardLayout.Length; rowIndex++)
            {
                keyboard.Children.Add(BuildKeyboardRow(_searchKeyboardLayout[rowIndex], rowIndex));
            }
            return panel;
        }

        /// <summary>
        /// Creates one Border per label, sized by GetSearchKeyWidth, with the display text from
        /// FormatSearchKeyLabel. The raw label goes into Tag and into the click handler, so
        /// PressSearchKey still sees names such as "delete" or "space".
        /// </summary>
        private UIElement BuildKeyboardRow(string[] labels, int rowIndex)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            List<Border> rowBorders = new List<Border>();
            List<TextBlock> rowTexts = new List<TextBlock>();

            for (int colIndex = 0; colIndex < labels.Length; colIndex++)
            {
                string label = labels[colIndex];
                double width = GetSearchKeyWidth(label);
                TextBlock key = new TextBlock
                {
                    Text = FormatSearchKeyLabel(label),
                    FontSize = label == "space" ? 18 : 15,
                    Foreground = new SolidColorBrush(Color.FromArgb(214, 230, 238, 230)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                // A C# for loop has one colIndex variable shared by every iteration, so lambdas
                // must capture per-iteration copies. Without colCapture, every key would report
                // column labels.Length when hovered or clicked.
                int rowCapture = rowIndex;
                int colCapture = colIndex;
                Border button = new Border
                {
                    Width = width,
                    Height = 56,
                    Margin = new Thickness(0, 0, 8, 0),
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromArgb(84, 233, 240, 233)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                    BorderThickness = new Thickness(1),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = key,
                    Tag = label
                };

                // Hovering moves the keyboard cursor to this key and takes it off the search box.
                // Mouse and arrow keys therefore share one focus position.
                button.MouseEnter += delegate(object sender, System.Windows.Input.MouseEventArgs e)
                {
                    _searchBoxFocused = false;
                    _searchKeyRow = rowCapture;
                    _searchKeyColumn = colCapture;
                    UpdateSearchFocusVisuals();
                };

                // A click first moves the focus like a hover, so the highlight is correct before
                // PressSearchKey redraws.
                button.MouseLeftButtonUp += delegate
                {
                    _searchBoxFocused = false;
                    _searchKeyRow = rowCapture;
                    _searchKeyColumn = colCapture;
                    UpdateSearchFocusVisuals();
                    PressSearchKey(label);
                };

                row.Children.Add(button);
                rowBorders.Add(button);
                rowTexts.Add(key);
            }

            // One list per row, indexed [row][column] the same way as _searchKeyboardLayout. This
            // lets the focus visuals find a key from _searchKeyRow and _searchKeyColumn.
            _searchKeyBorders.Add(rowBorders);
            _searchKeyTexts.Add(rowTexts);
            return row;
        }

        /// <summary>
        /// Lays out the snapshot that OpenScreen loaded off the UI thread. Every failure path of
        /// the load returns a fallback snapshot, so the layout is always built.
        /// </summary>
        private UIElement BuildWeatherScreen(WeatherSnapshot snapshot)
        {
            // The grid has three auto-height rows: the header card (row 0), the summary box (row
            // 1) and the five forecast cards (row 2).
            Grid grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid weatherCard = new Grid();
            // The star column takes the remaining width for the location text. The auto column
            // keeps the current temperature block at its natural size on the right.
            weatherCard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            weatherCard.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = snapshot.LocationLabel,
                FontSize = 30,
                Foreground = Brushes.White
            });
            left.Children.Add(new TextBlock
            {
                Text = snapshot.FeelsAndHumidity,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(184, 236, 243, 246))
            });
            weatherCard.Children.Add(left);

            StackPanel current = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(current, 1);
            current.Children.Add(new TextBlock
            {
                Text = snapshot.CurrentIcon,
                FontSize = 34,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 4, 10, 0)
            });
            current.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = snapshot.CurrentTemperature, FontSize = 44, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right },
                    new TextBlock { Text = snapshot.CurrentCondition, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(184, 236, 243, 246)), HorizontalAlignment = HorizontalAlignment.Right }
                }
            });
            weatherCard.Children.Add(current);
            grid.Children.Add(weatherCard);

            Border summary = new Border
            {
                Margin = new Thickness(0, 18, 0, 0),
                Padding = new Thickness(18, 14, 18, 14),
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = snapshot.Summary,
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Color.FromArgb(216, 239, 244, 248)),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Grid.SetRow(summary, 1);
            grid.Children.Add(summary);

            // Five fixed columns; BuildWeatherSnapshot pads its Days list to exactly five, so the
            // row fills when the data comes from there.
            UniformGrid days = new UniformGrid { Columns = 5, Margin = new Thickness(0, 24, 0, 0) };
            Grid.SetRow(days, 2);
            grid.Children.Add(days);
            foreach (WeatherDay day in snapshot.Days)
            {
                AddForecastCard(days, day.Day, day.Icon, day.Condition, day.High, day.Low);
            }

            return grid;
        }

        /// <summary>
        /// Each step that can come up short returns a fallback snapshot carrying a message that
        /// explains why. Any exception, such as a network error, timeout or bad JSON, is logged and
        /// also turned into a fallback.
        /// </summary>
        private WeatherSnapshot LoadWeatherSnapshot()
        {
            try
            {
                // A null config or a null ZIP becomes an empty string. Surrounding spaces are
                // trimmed, so " 12345 " is accepted as "12345".
                string zip = _localConfig == null ? string.Empty : (_localConfig.ZipCode ?? string.Empty).Trim();
                // Only the length is checked here, not whether every character is a digit.
                if (string.IsNullOrWhiteSpace(zip) || zip.Length != 5)
                {
                    return WeatherSnapshot.CreateFallback("Enter a ZIP code in Settings to load live weather.");
                }

                // The first request turns the ZIP into one or more places with coordinates. Only
                // the first place is used.
                ZipLookupResponse zipLookup = DownloadJson<ZipLookupResponse>("https://api.zippopotam.us/us/" + zip);
                if (zipLookup == null || zipLookup.Places == null || zipLookup.Places.Length == 0)
                {
                    return WeatherSnapshot.CreateFallback("No ZIP lookup results were returned for " + zip + ".");
                }

                ZipPlace place = zipLookup.Places[0];
                // The coordinates stay as the strings the service returned and go into the
                // forecast URL unchanged. No number parsing or culture formatting takes place.
                string latitude = place.Latitude ?? string.Empty;
                string longitude = place.Longitude ?? string.Empty;
                if (string.IsNullOrWhiteSpace(latitude) || string.IsNullOrWhiteSpace(longitude))
                {
                    return WeatherSnapshot.CreateFallback("ZIP lookup for " + zip + " did not include coordinates.");
                }

                // Asks for current values plus five daily values in Fahrenheit. timezone=auto
                // makes the daily dates local to the location.
                string forecastUrl = "https://api.open-meteo.com/v1/forecast?latitude=" + latitude +
                    "&longitude=" + longitude +
                    "&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,is_day" +
                    "&daily=weather_code,temperature_2m_max,temperature_2m_min&forecast_days=5&temperature_unit=fahrenheit&timezone=auto";
                OpenMeteoForecastResponse forecast = DownloadJson<OpenMeteoForecastResponse>(forecastUrl);
                // Only the Current and Daily objects are required. Missing arrays inside Daily are
                // handled later by GetArrayValue.
                if (forecast == null || forecast.Current == null || forecast.Daily == null)
                {
                    return WeatherSnapshot.CreateFallback("Weather data could not be loaded right now.");
                }

                return BuildWeatherSnapshot(place, forecast);
            }
            catch (Exception ex)
            {
                // The log gets the full exception text; the screen shows only its Message.
                AppendUiLog("weather load failed: " + ex);
                return WeatherSnapshot.CreateFallback("Weather fetch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// An IsDay value of exactly 1 counts as daytime and any other value as night. The place
        /// name and state are uppercased, so "Springfield" and "il" give "SPRINGFIELD, IL"; a
        /// missing state leaves "SPRINGFIELD, ".
        /// </summary>
        private WeatherSnapshot BuildWeatherSnapshot(ZipPlace place, OpenMeteoForecastResponse forecast)
        {
            WeatherSnapshot snapshot = new WeatherSnapshot
            {
                LocationLabel = (place.PlaceName ?? "Unknown").ToUpperInvariant() + ", " + (place.StateAbbreviation ?? "").ToUpperInvariant(),
                CurrentTemperature = FormatWholeDegree(forecast.Current.Temperature2m),
                CurrentCondition = GetWeatherConditionLabel(forecast.Current.WeatherCode, forecast.Current.IsDay == 1).ToUpperInvariant(),
                CurrentIcon = GetWeatherConditionIcon(forecast.Current.WeatherCode, forecast.Current.IsDay == 1),
                FeelsAndHumidity = "FEELS " + FormatWholeDegree(forecast.Current.ApparentTemperature) + " • HUMIDITY " + Math.Round(forecast.Current.RelativeHumidity2m).ToString("0") + "%",
                Summary = "Live forecast for ZIP " + (_localConfig == null ? "" : _localConfig.ZipCode) +
                    ". Current conditions are " + GetWeatherConditionLabel(forecast.Current.WeatherCode, forecast.Current.IsDay == 1).ToLowerInvariant() +
                    " with a temperature of " + FormatWholeDegree(forecast.Current.Temperature2m) + "."
            };

            if (forecast.Daily.Time != null)
            {
                // Stops at the end of the Time array or after five days, whichever comes first. If
                // a value array is shorter than Time, the missing entries read as 0 through
                // GetArrayValue, so code 0 gives "Clear" and temperature 0 gives "0°". Daily icons
                // and labels always use the daytime variant.
                for (int i = 0; i < forecast.Daily.Time.Length && snapshot.Days.Count < 5; i++)
                {
                    snapshot.Days.Add(new WeatherDay
                    {
                        Day = FormatForecastDay(forecast.Daily.Time[i]),
                        Icon = GetWeatherConditionIcon(GetArrayValue(forecast.Daily.WeatherCode, i), true),
                        Condition = GetWeatherConditionLabel(GetArrayValue(forecast.Daily.WeatherCode, i), true),
                        High = FormatWholeDegree(GetArrayValue(forecast.Daily.Temperature2mMax, i)),
                        Low = FormatWholeDegree(GetArrayValue(forecast.Daily.Temperature2mMin, i))
                    });
                }
            }

            // Pads with placeholder days until there are five. A null or short Time array still
            // gives five cards.
            while (snapshot.Days.Count < 5)
            {
                snapshot.Days.Add(new WeatherDay { Day = "--", Icon = "☁", Condition = "Unavailable", High = "--", Low = "--" });
            }

            return snapshot;
        }

        /// <summary>
        /// Appends one fixed-height card to parent. The high and low share one line, separated by
        /// two spaces, for example "72°  58°".
        /// </summary>
        private void AddForecastCard(Panel parent, string day, string icon, string condition, string high, string low)
        {
            Border card = new Border
            {
                Height = 208,
                Margin = new Thickness(0, 0, 12, 0),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(54, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14)
            };

            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = day, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(182, 235, 242, 246)) });
            panel.Children.Add(new TextBlock { Text = icon, FontSize = 42, Foreground = Brushes.White, Margin = new Thickness(0, 16, 0, 10) });
            panel.Children.Add(new TextBlock { Text = condition, FontSize = 16, Foreground = new SolidColorBrush(Color.FromArgb(182, 235, 242, 246)) });
            panel.Children.Add(new TextBlock { Text = high + "  " + low, FontSize = 26, Foreground = Brushes.White, Margin = new Thickness(0, 24, 0, 0) });
            card.Child = panel;
            parent.Children.Add(card);
        }

        /// <summary>
        /// Downloads url and deserializes the JSON body into T, returning null when there is no
        /// stream or the object is not a T. Errors are not caught here: WebException for HTTP
        /// failures and timeouts, and serializer exceptions for malformed JSON, reach
        /// LoadWeatherSnapshot's catch.
        /// </summary>
        private static T DownloadJson<T>(string url) where T : class
        {
            // ServicePointManager.SecurityProtocol is process-wide, so setting it here affects
            // every later HTTP request in the process. TLS 1.2 is added to the list of allowed
            // protocols.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // A 10 second timeout per request, so the weather screen can take up to twice this long
            // to load.
            request.Timeout = 10000;
            request.UserAgent = "MediaCenter-WPF";
            // KeepAlive false closes the connection after each response, so the two weather
            // requests each open their own connection.
            request.KeepAlive = false;
            request.ProtocolVersion = new Version(1, 1);

            // GetResponse throws for non-success status codes, so only successful responses reach
            // the deserializer.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return null;
                }

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 72.5 gives "72°" while 73.5 and 71.6
        /// give "74°" and "72°".
        /// </summary>
        private static string FormatWholeDegree(double value)
        {
            return Math.Round(value).ToString("0") + "°";
        }

        /// <summary>
        /// Parses a daily date string and returns its abbreviated day name in the current culture,
        /// uppercased; under an English culture a Tuesday gives "TUE". An unparseable value gives
        /// "--".
        /// </summary>
        private static string FormatForecastDay(string value)
        {
            DateTime parsed;
            if (DateTime.TryParse(value, out parsed))
            {
                return parsed.ToString("ddd").ToUpperInvariant();
            }
            return "--";
        }

        /// <summary>
        /// Returns 0 for a null array or an index outside it, so short or missing forecast arrays
        /// never throw.
        /// </summary>
        private static double GetArrayValue(double[] values, int index)
        {
            return values != null && index >= 0 && index < values.Length ? values[index] : 0;
        }

        /// <summary>
        /// Same rule for the integer weather-code array: a missing value reads as code 0.
        /// </summary>
        private static int GetArrayValue(int[] values, int index)
        {
            return values != null && index >= 0 && index < values.Length ? values[index] : 0;
        }

        /// <summary>
        /// Picks a glyph from the weather code. Codes 0 to 2 have separate day and night glyphs;
        /// the other groups ignore isDay. Any code in none of the ranges below, negative ones
        /// included, falls through to the cloud glyph.
        /// </summary>
        private static string GetWeatherConditionIcon(int code, bool isDay)
        {
            if (code == 0)
            {
                return isDay ? "☀" : "☽";
            }
            if (code == 1 || code == 2)
            {
                return isDay ? "⛅" : "☁";
            }
            if (code == 3 || code == 45 || code == 48)
            {
                return "☁";
            }
            // Codes 51 to 67 and 80 to 82 share the rain glyph; the label method splits them into
            // drizzle, rain and showers.
            if ((code >= 51 && code <= 67) || (code >= 80 && code <= 82))
            {
                return "☔";
            }
            if ((code >= 71 && code <= 77) || (code >= 85 && code <= 86))
            {
                return "❄";
            }
            // Every code from 95 up is a thunderstorm, with no upper bound.
            if (code >= 95)
            {
                return "⚡";
            }
            return "☁";
        }

        /// <summary>
        /// Gives the text label for a weather code; only code 0 depends on isDay. Codes in none of
        /// the ranges below read "Cloudy".
        /// </summary>
        private static string GetWeatherConditionLabel(int code, bool isDay)
        {
            if (code == 0)
            {
                return isDay ? "Clear" : "Clear Night";
            }
            if (code == 1)
            {
                return "Mostly Clear";
            }
            if (code == 2)
            {
                return "Partly Cloudy";
            }
            if (code == 3)
            {
                return "Overcast";
            }
            if (code == 45 || code == 48)
            {
                return "Fog";
            }
            if (code >= 51 && code <= 57)
            {
                return "Drizzle";
            }
            if (code >= 61 && code <= 67)
            {
                return "Rain";
            }
            if (code >= 71 && code <= 77)
            {
                return "Snow";
            }
            if (code >= 80 && code <= 82)
            {
                return "Showers";
            }
            if (code >= 85 && code <= 86)
            {
                return "Snow Showers";
            }
            if (code >= 95)
            {
                return "Thunderstorm";
            }
            return "Cloudy";
        }

        /// <summary>
        /// Does nothing until the selected label and icon elements exist. After that,
        /// _selectedIndex must be a valid index into _menuItems.
        /// </summary>
        private void UpdateSelection()
        {
            if (_selectedLabel == null || _selectedIcon == null)
            {
                return;
            }

            string label = _menuItems[_selectedIndex];
            _selectedLabel.Text = label;
            // Labels without an entry in _iconGlyphs get a fixed default glyph.
            _selectedIcon.Text = _iconGlyphs.ContainsKey(label) ? _iconGlyphs[label] : "\uE10F";
            // The card pop plays on every selection change. The orbit is redrawn at once from the
            // current rotation position, even while the rotation is still easing.
            AnimateSelectedCard();
            UpdateOrbitLabels();
        }

        /// <summary>
        /// Moves the rotation target by the shortest signed step to the selected index, so going
        /// from the last item to the first turns one step forward rather than all the way back.
        /// </summary>
        private void StartMenuRotationAnimation()
        {
            // Example with 6 items, target 5 and selected index 0: (0 - 5) % 6 = -5, + 6 = 1, % 6
            // = 1, so the step is +1 and the target becomes 6. The target is not wrapped back into
            // 0 to count - 1; UpdateOrbitLabels wraps offsets instead.
            int count = _menuItems.Length;
            double step = ((_selectedIndex - _menuRotationTarget) % count + count) % count;
            // Floating division handles odd counts: with 5 items a step of 3 is more than 2.5 and
            // becomes -2. An exact half turn (step 3 of 6) stays positive, so ties turn forward.
            if (step > count / 2.0)
            {
                step -= count;
            }

            _menuRotationTarget += step;
            UpdateSelection();
        }

        /// <summary>
        /// One frame of the menu timer: eases the position a fifth of the way to the target and
        /// snaps once it is within 0.001. A settled menu does nothing.
        /// </summary>
        private void AnimateMenuRotation()
        {
            // The exact comparison with zero works because the snap below assigns the target
            // itself. A settled menu therefore has a distance of exactly 0.
            double distance = _menuRotationTarget - _menuRotationPosition;
            if (distance == 0)
            {
                return;
            }

            // Each frame covers 20% of the remaining distance. From a distance of 1, 0.8 remains
            // after one frame and 0.64 after two; after 31 frames the gap is under 0.001 and
            // snaps.
            _menuRotationPosition = Math.Abs(distance) < 0.001 ? _menuRotationTarget : _menuRotationPosition + (distance * 0.2);
            UpdateOrbitLabels();
        }

        /// <summary>
        /// Places the labels on an ellipse around the selected card. The selected entry sits at the
        /// front, behind the card, and is hidden; the others shrink and fade towards the back.
        /// </summary>
        private void UpdateOrbitLabels()
        {
            // Skips until the canvas has been laid out, since ActualWidth is 0 before the first
            // layout pass. The count comes from _menuLabels while the rotation maths uses
            // _menuItems.Length, so the two must hold the same number of entries for the wrap to
            // line up.
            if (_menuOrbitCanvas == null || _menuLabels.Count == 0 || _menuOrbitCanvas.ActualWidth <= 0)
            {
                return;
            }

            int count = _menuLabels.Count;
            double centerX = _menuOrbitCanvas.ActualWidth / 2;
            double centerY = _menuOrbitCanvas.ActualHeight / 2;
            for (int i = 0; i < count; i++)
            {
                // The offset is wrapped into [-count/2, count/2), so each label goes the short way
                // round.
                double offset = i - _menuRotationPosition;
                // Example with 6 labels, label 0 and position 5: offset -5, Floor((-5 + 3) / 6) =
                // -1, so the offset becomes -5 + 6 = 1, one step to the side rather than five.
                offset -= count * Math.Floor((offset + (count / 2.0)) / count);
                // An offset of 0 gives angle 0 and depth 1 (front). An offset of ±3 out of 6 gives
                // angle π and depth 0 (back).
                double angle = offset * 2 * Math.PI / count;
                double depth = (Math.Cos(angle) + 1) / 2;
                TextBlock label = _menuLabels[i];
                // Measuring with unbounded space gives the label's natural size, so it can be
                // centred on its point before layout runs.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The sine drives x and the cosine drives y, so the front of the ellipse (angle 0)
                // lies below the centre, because WPF's y axis points down. The radii are 36% of
                // the canvas width and 34% of its height.
                _menuLabelTranslations[i].X = centerX + (Math.Sin(angle) * _menuOrbitCanvas.ActualWidth * 0.36) - (label.DesiredSize.Width / 2);
                _menuLabelTranslations[i].Y = centerY + (Math.Cos(angle) * _menuOrbitCanvas.ActualHeight * 0.34) - (label.DesiredSize.Height / 2);
                // Scale runs from 0.7 at the back to 1.1 at the front.
                _menuLabelScales[i].ScaleX = 0.7 + (0.4 * depth);
                _menuLabelScales[i].ScaleY = 0.7 + (0.4 * depth);
                // Opacity runs from 0.3 at the back to 0.9 at the front. Within half a step of the
                // front the label is fully hidden, so during rotation one label vanishes as
                // another takes its place.
                label.Opacity = Math.Abs(offset) < 0.5 ? 0 : 0.3 + (0.6 * depth);
            }
        }

        /// <summary>
        /// A short pop of the card; the settle back is CardSettleTimerHandler, run once by a one-shot
        /// timer when the pop has ended.
        /// </summary>
        private void AnimateSelectedCard()
        {
            // The card transforms do not exist until the selected card has been built, so early
            // calls do nothing.
            if (_selectedCardScale == null || _selectedCardTranslate == null)
            {
                return;
            }

            // The card grows to 106% and rises 8 pixels over 120 ms.
            AnimateDouble(_selectedCardScale, ScaleTransform.ScaleXProperty, 1.06, 120);
            AnimateDouble(_selectedCardScale, ScaleTransform.ScaleYProperty, 1.06, 120);
            AnimateDouble(_selectedCardTranslate, TranslateTransform.YProperty, -8.0, 120);
            // Each call makes its own timer with the same 120 ms as the pop. The handler gets both
            // the window and its timer.
            DispatcherTimer settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            settleTimer.Tick += new CardSettleTimerHandler { window = this, settleTimer = settleTimer }.HandleTick;
            settleTimer.Start();
        }

        /// <summary>
        /// No From value, so an interrupted animation carries on from the current value.
        /// </summary>
        private static void AnimateDouble(Animatable target, DependencyProperty property, double to, int durationMs)
        {
            if (target == null)
            {
                return;
            }

            // BeginAnimation replaces any animation running on that property. The default HoldEnd
            // fill keeps the end value afterwards, so returning the card to rest needs a second
            // animation. EaseOut makes the motion fast at first and slow near the end.
            target.BeginAnimation(property, new DoubleAnimation(to, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Returns true when the key was handled here and false to let the caller handle it.
        /// Branches are tried in order: ZIP editing, then the screensaver options, then the
        /// settings list. A key that an earlier branch does not match falls through: for example,
        /// Up while editing the ZIP moves the list selection, and editing stays on.
        /// </summary>
        private bool HandleSettingsScreenKey(KeyEventArgs e)
        {
            if (_settingsZipEditing)
            {
                // Key.D0 to Key.D9 are consecutive enum values, so for D3, '0' + 3 gives '3'. Once
                // the draft has five digits, further digits are swallowed without change.
                if (e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    if (_settingsZipDraft.Length < 5)
                    {
                        _settingsZipDraft += (char)('0' + (e.Key - Key.D0));
                        UpdateSettingsScreenVisuals();
                    }
                    return true;
                }

                if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                {
                    if (_settingsZipDraft.Length < 5)
                    {
                        _settingsZipDraft += (char)('0' + (e.Key - Key.NumPad0));
                        UpdateSettingsScreenVisuals();
                    }
                    return true;
                }

                // Delete removes the last digit; an empty draft stays empty but the key is still
                // consumed.
                if (e.Key == Key.Delete)
                {
                    if (_settingsZipDraft.Length > 0)
                    {
                        _settingsZipDraft = _settingsZipDraft.Substring(0, _settingsZipDraft.Length - 1);
                        UpdateSettingsScreenVisuals();
                    }
                    return true;
                }

                // Enter or Space commits the ZIP edit.
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    CommitSettingsZipEdit();
                    return true;
                }
            }

            if (_settingsScreensaverOptionsFocused)
            {
                if (e.Key == Key.Up)
                {
                    if (_settingsScreensaverOptionIndex > 0)
                    {
                        _settingsScreensaverOptionIndex -= 1;
                        UpdateScreensaverDetailPaneVisuals();
                        PlaySoundFile(_moveSoundPath, "move", 420);
                    }
                    return true;
                }

                if (e.Key == Key.Down)
                {
                    // The last index is bounded by the number of option borders built for the
                    // pane.
                    if (_settingsScreensaverOptionIndex < _settingsScreensaverOptionBorders.Count - 1)
                    {
                        _settingsScreensaverOptionIndex += 1;
                        UpdateScreensaverDetailPaneVisuals();
                        PlaySoundFile(_moveSoundPath, "move", 420);
                    }
                    return true;
                }

                if (e.Key == Key.Left)
                {
                    // Left on the first option turns Music Screensaver off, or, once it is off,
                    // hands focus back to the settings list. On any other option it lowers that
                    // option's value.
                    if (_settingsScreensaverOptionIndex == 0 && !_localConfig.MusicScreensaver)
                    {
                        _settingsScreensaverOptionsFocused = false;
                        UpdateSettingsScreenVisuals();
                    }
                    else
                    {
                        ApplyScreensaverOptionDelta(-1);
                        PlaySoundFile(_selectSoundPath, "select", 560);
                    }
                    return true;
                }

                // Right, Enter and Space all raise the focused option by one.
                if (e.Key == Key.Right)
                {
                    ApplyScreensaverOptionDelta(1);
                    PlaySoundFile(_selectSoundPath, "select", 560);
                    return true;
                }

                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    ApplyScreensaverOptionDelta(1);
                    PlaySoundFile(_selectSoundPath, "select", 560);
                    return true;
                }
            }

            // Up on the first settings item moves focus to the screen logo instead of wrapping to
            // the bottom.
            if (e.Key == Key.Up)
            {
                if (_settingsSelectedIndex == 0)
                {
                    _screenLogoFocused = true;
                    SetScreenLogoGlow(true);
                }
                else
                {
                    _settingsScreensaverOptionsFocused = false;
                    _settingsSelectedIndex -= 1;
                    UpdateSettingsScreenVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                }
                return true;
            }

            if (e.Key == Key.Down)
            {
                // Down stops at the last item with no wrap; the key is still consumed.
                if (_settingsSelectedIndex < _settingsItems.Count - 1)
                {
                    _settingsScreensaverOptionsFocused = false;
                    _settingsSelectedIndex += 1;
                    UpdateSettingsScreenVisuals();
                    PlaySoundFile(_moveSoundPath, "move", 420);
                }
                return true;
            }

            // Left and Right on the sounds and cursor items set the value directly, Right on and
            // Left off, rather than toggling. On the screensaver item either key enters its
            // options at the first one. Every other item, and Enter or Space on any item, goes to
            // BeginActivateSettingsItem.
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Enter || e.Key == Key.Space)
            {
                if (e.Key == Key.Left || e.Key == Key.Right)
                {
                    SettingsItem selected = _settingsItems[_settingsSelectedIndex];
                    if (selected.Id == "sounds")
                    {
                        // Both the runtime flag and the config are updated before saving, so the
                        // current session and later sessions agree.
                        _navigationSoundsEnabled = e.Key == Key.Right;
                        _localConfig.NavigationSounds = _navigationSoundsEnabled;
                        SaveLocalConfig();
                        UpdateSettingsScreenVisuals();
                        PlaySoundFile(_selectSoundPath, "select", 560);
                        return true;
                    }
                    if (selected.Id == "hide_cursor")
                    {
                        _localConfig.HideCursor = e.Key == Key.Right;
                        SaveLocalConfig();
                        // Applies the cursor setting at once, not only on the next start.
                        ApplyCursorVisibility();
                        UpdateSettingsScreenVisuals();
                        PlaySoundFile(_selectSoundPath, "select", 560);
                        return true;
                    }
                    if (selected.Id == "screensaver")
                    {
                        _settingsScreensaverOptionsFocused = true;
                        _settingsScreensaverOptionIndex = 0;
                        UpdateSettingsScreenVisuals();
                        PlaySoundFile(_moveSoundPath, "move", 420);
                        return true;
                    }
                }

                PlaySoundFile(_selectSoundPath, "select", 560);
                BeginActivateSettingsItem();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the key was consumed. While the search box has focus, only Up, Home,
        /// Down, Enter, Space and a Delete with text to remove are handled; everything else returns
        /// false.
        /// </summary>
        private bool HandleSearchScreenKey(KeyEventArgs e)
        {
            if (_searchBoxFocused)
            {
                if (e.Key == Key.Up || e.Key == Key.Home)
                {
                    _screenLogoFocused = true;
                    SetScreenLogoGlow(true);
                    return true;
                }
                // Leaving the box always lands on the first key of the top row.
                if (e.Key == Key.Down || e.Key == Key.Enter || e.Key == Key.Space)
                {
                    _searchBoxFocused = false;
                    _searchKeyRow = 0;
                    _searchKeyColumn = 0;
                    UpdateSearchFocusVisuals();
                    return true;
                }
                // Delete with an empty query is not consumed here.
                if (e.Key == Key.Delete && _searchQuery.Length > 0)
                {
                    _searchQuery = _searchQuery.Substring(0, _searchQuery.Length - 1);
                    UpdateSearchQueryText();
                    return true;
                }
                return false;
            }

            // Left and Right stop at the row ends and do not wrap to the next row.
            if (e.Key == Key.Left)
            {
                MoveSearchKeyFocus(0, -1);
                return true;
            }
            if (e.Key == Key.Right)
            {
                MoveSearchKeyFocus(0, 1);
                return true;
            }
            // Up from the top row returns focus to the search box; on lower rows it moves one row
            // up.
            if (e.Key == Key.Up)
            {
                if (_searchKeyRow == 0)
                {
                    _searchBoxFocused = true;
                    UpdateSearchFocusVisuals();
                }
                else
                {
                    MoveSearchKeyFocus(-1, 0);
                }
                return true;
            }
            if (e.Key == Key.Down)
            {
                MoveSearchKeyFocus(1, 0);
                return true;
            }
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                PressSearchKey(GetCurrentSearchKeyLabel());
                return true;
            }
            // Delete on the keyboard works the same as pressing its delete key.
            if (e.Key == Key.Delete)
            {
                PressSearchKey("delete");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clamps the row first, then clamps the column against that row's length. Moving down from
        /// column 9 into a row of 4 keys lands on column 3, and the stored column becomes 3, so
        /// moving back up stays at column 3.
        /// </summary>
        private void MoveSearchKeyFocus(int rowDelta, int columnDelta)
        {
            int nextRow = _searchKeyRow + rowDelta;
            if (nextRow < 0)
            {
                nextRow = 0;
            }
            else if (nextRow >= _searchKeyboardLayout.Length)
            {
                nextRow = _searchKeyboardLayout.Length - 1;
            }

            int nextColumn = _searchKeyColumn + columnDelta;
            int keyCount = _searchKeyboardLayout[nextRow].Length;
            if (nextColumn < 0)
            {
                nextColumn = 0;
            }
            else if (nextColumn >= keyCount)
            {
                nextColumn = keyCount - 1;
            }

            _searchBoxFocused = false;
            _searchKeyRow = nextRow;
            _searchKeyColumn = nextColumn;
            UpdateSearchFocusVisuals();
        }

        /// <summary>
        /// An out-of-range position reads as "done", so Enter there runs the search rather than
        /// typing.
        /// </summary>
        private string GetCurrentSearchKeyLabel()
        {
            if (_searchKeyRow < 0 || _searchKeyRow >= _searchKeyboardLayout.Length)
            {
                return "done";
            }

            string[] row = _searchKeyboardLayout[_searchKeyRow];
            if (_searchKeyColumn < 0 || _searchKeyColumn >= row.Length)
            {
                return "done";
            }

            return row[_searchKeyColumn];
        }

        /// <summary>
        /// Special labels are matched case-insensitively; any other label types a character through
        /// ResolveSearchCharacter. Blank labels are ignored. Query text and focus visuals are
        /// refreshed after every key, including after a search.
        /// </summary>
        private void PressSearchKey(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            if (string.Equals(label, "delete", StringComparison.OrdinalIgnoreCase))
            {
                if (_searchQuery.Length > 0)
                {
                    _searchQuery = _searchQuery.Substring(0, _searchQuery.Length - 1);
                }
            }
            else if (string.Equals(label, "space", StringComparison.OrdinalIgnoreCase))
            {
                // "tab" below also appends a single space, the same as this key.
                _searchQuery += " ";
            }
            else if (string.Equals(label, "done", StringComparison.OrdinalIgnoreCase))
            {
                ExecuteSearch();
            }
            else if (string.Equals(label, "caps", StringComparison.OrdinalIgnoreCase))
            {
                // Caps stays on until pressed again, while shift is cleared after the next typed
                // character.
                _searchCapsLock = !_searchCapsLock;
            }
            else if (string.Equals(label, "shift", StringComparison.OrdinalIgnoreCase))
            {
                _searchShiftActive = !_searchShiftActive;
            }
            else if (string.Equals(label, "tab", StringComparison.OrdinalIgnoreCase))
            {
                _searchQuery += " ";
            }
            else
            {
                _searchQuery += ResolveSearchCharacter(label);
                if (_searchShiftActive)
                {
                    _searchShiftActive = false;
                }
            }

            UpdateSearchQueryText();
            UpdateSearchFocusVisuals();
        }

        /// <summary>
        /// Moves focus back to the search box first, so it is there whether or not a result opens.
        /// A query that is empty after trimming only shows a prompt.
        /// </summary>
        private void ExecuteSearch()
        {
            _searchBoxFocused = true;
            UpdateSearchFocusVisuals();
            string trimmed = (_searchQuery ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                if (_searchHelperText != null)
                {
                    _searchHelperText.Text = "Enter a search term to begin.";
                }
                return;
            }

            // The trimmed query is passed on, so leading and trailing spaces typed on the keyboard
            // have no effect.
            List<SearchMatch> matches = LoadSearchMatchesFromHost(trimmed, 24);
            if (matches.Count == 0)
            {
                if (_searchHelperText != null)
                {
                    _searchHelperText.Text = "No results found for \"" + trimmed + "\".";
                }
                _statusText.Text = "Search returned no results.";
                return;
            }

            if (_searchHelperText != null)
            {
                // Reports how many matches came back, but only the first is opened.
                _searchHelperText.Text = "Found " + matches.Count + " match(es). Opening " + GetMovieDisplayTitle(matches[0].Item) + ".";
            }
            OpenSearchMatch(matches[0]);
        }
    }
}
