/*
 * Runs a console host that finds the project root, bootstraps the config and database through the
 * services, and then dispatches on its first argument to scan, list, browse or search. Scan passes
 * the work to the scanner service and then prints row counts per section table and per collection
 * level. List, browse and search read SQLite tables named after the sections, together with
 * media_collections and media_metadata, and write one JSON document to standard output. Browse
 * walks a two-level hierarchy for music, tv and audiobooks, and decides which items belong to a
 * collection by splitting each item's path relative to the configured library root. Thumbnail
 * paths are rewritten before output.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using MediaCenter.Host.Models;
using MediaCenter.Host.Services;
using Microsoft.Data.Sqlite;

namespace MediaCenter.Host
{
    internal static class Program
    {
        /// <summary>
        /// Returns 0 on success and 1 on any exception, including an unknown section. The bootstrap
        /// must run before the config is loaded, because the config path comes from the bootstrap
        /// summary. Commands are matched case-insensitively. A missing or unrecognised first
        /// argument falls through to the path and usage printout, which still exits 0.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // Throws DirectoryNotFoundException when no ancestor directory has the required
                // markers; the catch below turns that into exit code 1.
                string projectRoot = ResolveProjectRoot();
                BootstrapService bootstrapService = new BootstrapService(projectRoot);
                BootstrapSummary summary = bootstrapService.EnsureInitialized();
                DatabaseService databaseService = new DatabaseService();
                AppConfig config = new ConfigService().LoadOrCreate(summary.ConfigPath);

                if (args.Length > 0 && string.Equals(args[0], "scan", StringComparison.OrdinalIgnoreCase))
                {
                    return RunScan(args, summary, databaseService, projectRoot, config);
                }

                if (args.Length > 0 && string.Equals(args[0], "list", StringComparison.OrdinalIgnoreCase))
                {
                    return RunList(args, summary, databaseService);
                }

                if (args.Length > 0 && string.Equals(args[0], "browse", StringComparison.OrdinalIgnoreCase))
                {
                    return RunBrowse(args, summary, databaseService, config);
                }

                if (args.Length > 0 && string.Equals(args[0], "search", StringComparison.OrdinalIgnoreCase))
                {
                    return RunSearch(args, summary, databaseService, config);
                }

                // Reached with no arguments or with an unrecognised command.
                Console.WriteLine("MediaCenter native host bootstrap complete.");
                Console.WriteLine("Project Root: " + summary.ProjectRoot);
                Console.WriteLine("Config Path: " + summary.ConfigPath);
                Console.WriteLine("Database Path: " + summary.DatabasePath);
                Console.WriteLine("Art Root: " + summary.ArtRoot);
                Console.WriteLine("Photo Cache: " + summary.PhotoCacheRoot);
                Console.WriteLine("Commands:");
                Console.WriteLine("  MediaCenter.Host.exe scan all");
                Console.WriteLine("  MediaCenter.Host.exe scan movies");
                Console.WriteLine("  MediaCenter.Host.exe list movies");
                Console.WriteLine("  MediaCenter.Host.exe browse music");
                Console.WriteLine("  MediaCenter.Host.exe search query 24");
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is written, to standard error, so callers reading
                // standard output for JSON get nothing on failure.
                Console.Error.WriteLine("MediaCenter host bootstrap failed: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// With no second argument the target is "all"; otherwise it is trimmed and lower-cased, so
        /// "scan Music" scans "music". A blank second argument becomes "" and is rejected by
        /// ValidateSection. Each count after the scan opens its own connection.
        /// </summary>
        private static int RunScan(string[] args, BootstrapSummary summary, DatabaseService databaseService, string projectRoot, AppConfig config)
        {
            MediaScannerService scannerService = new MediaScannerService(databaseService, projectRoot);
            string target = args.Length > 1 ? (args[1] ?? "").Trim().ToLowerInvariant() : "all";
            if (target == "all")
            {
                Console.WriteLine("Scanning all libraries...");
                scannerService.ScanAll(summary.DatabasePath, config);
            }
            else
            {
                ValidateSection(target);
                Console.WriteLine("Scanning " + target + "...");
                scannerService.ScanSection(summary.DatabasePath, config, target);
            }

            Console.WriteLine("Scan complete.");
            foreach (string section in new[] { "movies", "tv", "music", "audiobooks", "photos" })
            {
                Console.WriteLine("  " + section + ": " + CountRows(databaseService, summary.DatabasePath, section));
            }

            // Keys come from CountCollections as "section:level", for example "music:albums".
            Console.WriteLine("  collections:");
            foreach (KeyValuePair<string, int> pair in CountCollections(databaseService, summary.DatabasePath))
            {
                Console.WriteLine("    " + pair.Key + ": " + pair.Value);
            }

            return 0;
        }

        /// <summary>
        /// A missing section becomes "" and fails validation, so "list" alone exits 1. The output
        /// holds every row of the section table, with no parent filtering.
        /// </summary>
        private static int RunList(string[] args, BootstrapSummary summary, DatabaseService databaseService)
        {
            string section = args.Length > 1 ? (args[1] ?? "").Trim().ToLowerInvariant() : "";
            ValidateSection(section);
            FlatItemResponse response = BuildFlatItemResponse(summary.DatabasePath, databaseService, section);
            NormalizeThumbPaths(response.Items, summary.ProjectRoot);
            return WriteJson(response);
        }

        /// <summary>
        /// The level and parent arguments are percent-decoded, so a composite key can be passed on
        /// the command line; for example "Artist%1FAlbum" decodes to the key CompositeKey("Artist",
        /// "Album") builds.
        /// </summary>
        private static int RunBrowse(string[] args, BootstrapSummary summary, DatabaseService databaseService, AppConfig config)
        {
            string section = args.Length > 1 ? (args[1] ?? "").Trim().ToLowerInvariant() : "";
            ValidateSection(section);
            string level = args.Length > 2 ? DecodeArg(args[2]) : "";
            string parent = args.Length > 3 ? DecodeArg(args[3]) : "";
            BrowseResponse response = BuildBrowseResponse(summary.DatabasePath, databaseService, config, section, level, parent);
            NormalizeThumbPaths(response.Items, summary.ProjectRoot);
            return WriteJson(response);
        }

        /// <summary>
        /// A non-numeric limit falls back to 24, and a zero or negative one is also reset to 24;
        /// for example "search query 0" returns up to 24 results.
        /// </summary>
        private static int RunSearch(string[] args, BootstrapSummary summary, DatabaseService databaseService, AppConfig config)
        {
            string term = args.Length > 1 ? DecodeArg(args[1]) : "";
            int limit = args.Length > 2 ? ParseInt(args[2], 24) : 24;
            if (limit <= 0)
            {
                limit = 24;
            }

            SearchResponse response = BuildSearchResponse(summary.DatabasePath, databaseService, config, term, limit);
            NormalizeSearchThumbPaths(response.Results, summary.ProjectRoot);
            return WriteJson(response);
        }

        /// <summary>
        /// This is the gate that keeps the table names concatenated into SQL elsewhere within the
        /// five fixed section names. It throws ArgumentException, whose message Main writes to
        /// standard error.
        /// </summary>
        private static void ValidateSection(string section)
        {
            foreach (string candidate in new[] { "movies", "tv", "music", "audiobooks", "photos" })
            {
                if (string.Equals(candidate, section, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            throw new ArgumentException("Unknown section: " + section);
        }

        /// <summary>
        /// Reads every row of the section table with the per-item metadata left-joined on section
        /// and path. Rows without metadata get empty strings through COALESCE. Rows are ordered
        /// case-insensitively by the canonical title when it is non-blank, otherwise by the stored
        /// title. The column order must match the ordinals ReadItem expects.
        /// </summary>
        private static FlatItemResponse BuildFlatItemResponse(string databasePath, DatabaseService databaseService, string section)
        {
            FlatItemResponse response = new FlatItemResponse();
            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The table name is concatenated, not bound; both callers pass a section that has
                // passed ValidateSection.
                command.CommandText = "SELECT m.path, m.title, m.thumb, COALESCE(md.canonical_title, ''), COALESCE(md.summary, ''), COALESCE(md.year, ''), COALESCE(md.genres_json, '') " +
                                      "FROM " + section + " m " +
                                      "LEFT JOIN media_metadata md ON md.section = @section AND md.entity_kind = 'item' AND md.entity_key = m.path " +
                                      "ORDER BY CASE WHEN TRIM(COALESCE(md.canonical_title, '')) <> '' THEN md.canonical_title ELSE m.title END COLLATE NOCASE";
                command.Parameters.AddWithValue("@section", section);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        response.Items.Add(ReadItem(reader));
                    }
                }
            }

            response.Total = response.Items.Count;
            return response;
        }

        /// <summary>
        /// Movies and photos are flat: the level and parent arguments are ignored, and the full
        /// list is returned with level "items". For the other sections a blank level means the root
        /// level, for example "artists" for music. Any level other than "items" is looked up in
        /// media_collections, so an unknown level simply yields no rows. Level "items" filters the
        /// section's files by parent.
        /// </summary>
        private static BrowseResponse BuildBrowseResponse(string databasePath, DatabaseService databaseService, AppConfig config, string section, string level, string parent)
        {
            if (string.Equals(section, "movies", StringComparison.OrdinalIgnoreCase) || string.Equals(section, "photos", StringComparison.OrdinalIgnoreCase))
            {
                FlatItemResponse flat = BuildFlatItemResponse(databasePath, databaseService, section);
                return new BrowseResponse
                {
                    Section = section,
                    Level = "items",
                    ParentKey = "",
                    Total = flat.Total,
                    Items = flat.Items
                };
            }

            string rootLevel = GetRootCollectionLevel(section);
            if (string.IsNullOrWhiteSpace(level))
            {
                level = rootLevel;
            }

            if (!string.Equals(level, "items", StringComparison.OrdinalIgnoreCase))
            {
                return BuildCollectionBrowseResponse(databasePath, databaseService, section, level, parent);
            }

            return BuildItemBrowseResponse(databasePath, databaseService, config, section, parent);
        }

        /// <summary>
        /// A blank term returns an empty response with total 0 without opening the database. The
        /// term is wrapped in % for a substring LIKE, so % or _ typed by the user act as wildcards.
        /// Sections are searched in the fixed order movies, music, tv, audiobooks, photos, and
        /// within each section collections come before items, so early sections can use up the
        /// whole limit. For example, with a limit of 24 and 20 movie matches, music collections may
        /// add at most 4.
        /// </summary>
        private static SearchResponse BuildSearchResponse(string databasePath, DatabaseService databaseService, AppConfig config, string term, int limit)
        {
            SearchResponse response = new SearchResponse();
            string normalized = (term ?? "").Trim();
            if (normalized.Length == 0)
            {
                return response;
            }

            string pattern = "%" + normalized + "%";
            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            {
                foreach (string section in new[] { "movies", "music", "tv", "audiobooks", "photos" })
                {
                    // Checked before each query so that no further queries run once the limit is
                    // reached.
                    if (response.Results.Count >= limit)
                    {
                        break;
                    }

                    CollectCollectionSearchResults(connection, section, pattern, response, limit);
                    if (response.Results.Count >= limit)
                    {
                        break;
                    }

                    CollectItemSearchResults(connection, section, pattern, config, response, limit);
                }
            }

            response.Total = response.Results.Count;
            return response;
        }

        /// <summary>
        /// Matches collections of one section on title, subtitle or sort_title. Both the SQL LIMIT,
        /// set to the remaining capacity, and the reader loop stop at the overall limit. The child
        /// level comes from the row's level, so a hit can be opened one level deeper. The header is
        /// the upper-cased section name, for example "MUSIC".
        /// </summary>
        private static void CollectCollectionSearchResults(SqliteConnection connection, string section, string pattern, SearchResponse response, int limit)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT level, parent_key, collection_key, title, subtitle, thumb, sort_title FROM media_collections " +
                                      "WHERE section = @section AND (title LIKE @pattern COLLATE NOCASE OR subtitle LIKE @pattern COLLATE NOCASE OR sort_title LIKE @pattern COLLATE NOCASE) " +
                                      "ORDER BY sort_title COLLATE NOCASE, title COLLATE NOCASE LIMIT @limit";
                command.Parameters.AddWithValue("@section", section);
                command.Parameters.AddWithValue("@pattern", pattern);
                // SQLite treats a negative LIMIT as no limit, so the remaining count is clamped at
                // zero.
                command.Parameters.AddWithValue("@limit", Math.Max(0, limit - response.Results.Count));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read() && response.Results.Count < limit)
                    {
                        string level = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        BrowseItem item = new BrowseItem
                        {
                            ItemType = "collection",
                            ChildLevel = GetChildLevel(section, level),
                            ParentKey = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            CollectionKey = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            Title = reader.IsDBNull(3) ? "" : reader.GetString(3),
                            Subtitle = reader.IsDBNull(4) ? "" : reader.GetString(4),
                            Thumb = reader.IsDBNull(5) ? "" : reader.GetString(5),
                            SortTitle = reader.IsDBNull(6) ? "" : reader.GetString(6)
                        };
                        response.Results.Add(new SearchResult
                        {
                            Section = section,
                            Level = level,
                            ParentKey = item.ParentKey,
                            HeaderTitle = section.ToUpperInvariant(),
                            Item = item
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Matches section files on their stored title, or on the canonical title or summary from
        /// metadata. When there is no metadata row, the joined columns are NULL and those LIKE
        /// tests fail, leaving only the title test. Each match runs a further query on the same
        /// connection to find its parent collection and header.
        /// </summary>
        private static void CollectItemSearchResults(SqliteConnection connection, string section, string pattern, AppConfig config, SearchResponse response, int limit)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT m.path, m.title, m.thumb, COALESCE(md.canonical_title, ''), COALESCE(md.summary, ''), COALESCE(md.year, ''), COALESCE(md.genres_json, '') " +
                                      "FROM " + section + " m " +
                                      "LEFT JOIN media_metadata md ON md.section = @section AND md.entity_kind = 'item' AND md.entity_key = m.path " +
                                      "WHERE (m.title LIKE @pattern COLLATE NOCASE OR md.canonical_title LIKE @pattern COLLATE NOCASE OR md.summary LIKE @pattern COLLATE NOCASE) " +
                                      "ORDER BY CASE WHEN TRIM(COALESCE(md.canonical_title, '')) <> '' THEN md.canonical_title ELSE m.title END COLLATE NOCASE LIMIT @limit";
                command.Parameters.AddWithValue("@section", section);
                command.Parameters.AddWithValue("@pattern", pattern);
                command.Parameters.AddWithValue("@limit", Math.Max(0, limit - response.Results.Count));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read() && response.Results.Count < limit)
                    {
                        BrowseItem item = ReadItem(reader);
                        item.ItemType = "item";
                        string parentKey;
                        string headerTitle;
                        ResolveSearchParent(connection, section, item.Path, GetRoot(config, section), out parentKey, out headerTitle);
                        response.Results.Add(new SearchResult
                        {
                            Section = section,
                            Level = "items",
                            ParentKey = parentKey,
                            HeaderTitle = headerTitle,
                            Item = item
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Starts from an empty parent and the upper-cased section name as header. Movies and
        /// photos keep those defaults because they have no collections. Otherwise the first
        /// collection key that MatchesBrowseParent accepts wins. For example, a music file at
        /// root\Artist\Album\01.mp3 takes the key built from "Artist" and "Album" and that
        /// collection's title.
        /// </summary>
        private static void ResolveSearchParent(SqliteConnection connection, string section, string itemPath, string root, out string parentKey, out string headerTitle)
        {
            parentKey = "";
            headerTitle = section.ToUpperInvariant();
            if (string.Equals(section, "movies", StringComparison.OrdinalIgnoreCase) || string.Equals(section, "photos", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                // Each key is tested with the rule that `browse <section> items <parent>` uses, so
                // an item gets the album, season or book whose page lists it; artist, show and
                // author keys never match an item.
                command.CommandText = "SELECT collection_key, title FROM media_collections WHERE section = @section ORDER BY LENGTH(collection_key) DESC";
                command.Parameters.AddWithValue("@section", section);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string collectionKey = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        // Empty keys are skipped because MatchesBrowseParent treats an empty parent
                        // as no filter, which would make them match every item.
                        if (collectionKey.Length > 0 && MatchesBrowseParent(section, itemPath, root, collectionKey))
                        {
                            parentKey = collectionKey;
                            // A NULL collection title falls back to the upper-cased section name.
                            headerTitle = reader.IsDBNull(1) ? section.ToUpperInvariant() : reader.GetString(1);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the collections at one level under one parent, with each row's child level
        /// computed from the requested level; for example, music "artists" rows get child level
        /// "albums". A missing parent is passed as "", so root-level rows are found only if their
        /// parent_key is stored as an empty string, because SQL equality never matches NULL.
        /// </summary>
        private static BrowseResponse BuildCollectionBrowseResponse(string databasePath, DatabaseService databaseService, string section, string level, string parent)
        {
            BrowseResponse response = new BrowseResponse
            {
                Section = section,
                Level = level,
                ParentKey = parent ?? "",
            };

            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT collection_key, title, subtitle, thumb, sort_title FROM media_collections WHERE section = @section AND level = @level AND parent_key = @parent ORDER BY sort_title COLLATE NOCASE, title COLLATE NOCASE";
                command.Parameters.AddWithValue("@section", section);
                command.Parameters.AddWithValue("@level", level);
                command.Parameters.AddWithValue("@parent", parent ?? "");
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        response.Items.Add(new BrowseItem
                        {
                            ItemType = "collection",
                            ChildLevel = GetChildLevel(section, level),
                            CollectionKey = reader.IsDBNull(0) ? "" : reader.GetString(0),
                            ParentKey = parent ?? "",
                            Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            Subtitle = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            Thumb = reader.IsDBNull(3) ? "" : reader.GetString(3),
                            SortTitle = reader.IsDBNull(4) ? "" : reader.GetString(4)
                        });
                    }
                }
            }

            response.Total = response.Items.Count;
            return response;
        }

        /// <summary>
        /// Item membership is not stored but derived from each path, so every row of the section is
        /// read and filtered in code with MatchesBrowseParent. An empty parent keeps all rows. With
        /// a parent, files outside the configured root, or with too few path segments, are dropped.
        /// Kept items get the requested parent as their ParentKey.
        /// </summary>
        private static BrowseResponse BuildItemBrowseResponse(string databasePath, DatabaseService databaseService, AppConfig config, string section, string parent)
        {
            BrowseResponse response = new BrowseResponse
            {
                Section = section,
                Level = "items",
                ParentKey = parent ?? "",
            };

            string root = GetRoot(config, section);
            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT m.path, m.title, m.thumb, COALESCE(md.canonical_title, ''), COALESCE(md.summary, ''), COALESCE(md.year, ''), COALESCE(md.genres_json, '') FROM " + section + " m LEFT JOIN media_metadata md ON md.section = @section AND md.entity_kind = 'item' AND md.entity_key = m.path ORDER BY CASE WHEN TRIM(COALESCE(md.canonical_title, '')) <> '' THEN md.canonical_title ELSE m.title END COLLATE NOCASE";
                command.Parameters.AddWithValue("@section", section);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BrowseItem item = ReadItem(reader);
                        if (!MatchesBrowseParent(section, item.Path, root, parent))
                        {
                            continue;
                        }

                        item.ItemType = "item";
                        item.ParentKey = parent ?? "";
                        response.Items.Add(item);
                    }
                }
            }

            response.Total = response.Items.Count;
            return response;
        }

        /// <summary>
        /// Expects the seven-column layout shared by the three item queries (path, title, thumb,
        /// canonical title, summary, year, genres JSON), in that order. Any NULL becomes "".
        /// </summary>
        private static BrowseItem ReadItem(SqliteDataReader reader)
        {
            return new BrowseItem
            {
                ItemType = "item",
                Path = reader.IsDBNull(0) ? "" : reader.GetString(0),
                Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                Thumb = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CanonicalTitle = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Summary = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Year = reader.IsDBNull(5) ? "" : reader.GetString(5),
                GenresJson = reader.IsDBNull(6) ? "" : reader.GetString(6),
            };
        }

        private static void NormalizeThumbPaths(IEnumerable<BrowseItem> items, string projectRoot)
        {
            foreach (BrowseItem item in items)
            {
                item.Thumb = NormalizeAppAssetPath(item.Thumb, projectRoot);
            }
        }

        /// <summary>
        /// Results with no item are skipped; every builder in this class sets one.
        /// </summary>
        private static void NormalizeSearchThumbPaths(IEnumerable<SearchResult> results, string projectRoot)
        {
            foreach (SearchResult result in results)
            {
                if (result.Item != null)
                {
                    result.Item.Thumb = NormalizeAppAssetPath(result.Item.Thumb, projectRoot);
                }
            }
        }

        /// <summary>
        /// Blank input yields "". Otherwise slashes become backslashes, leading separators are
        /// dropped and an optional "MediaCenter\" prefix is stripped. Anything that then starts
        /// with "media\" returns "". This check runs before the rooted test, so it also applies to
        /// paths like "\\media\x". Drive-letter and UNC paths are returned trimmed but otherwise
        /// unchanged. Everything else is combined with the project root. For example,
        /// "MediaCenter/images/poster.jpg" becomes projectRoot\images\poster.jpg, and
        /// "/images/a.png" becomes projectRoot\images\a.png.
        /// </summary>
        private static string NormalizeAppAssetPath(string path, string projectRoot)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            string raw = path.Trim();
            string normalized = raw.Replace('/', '\\').TrimStart('\\');
            if (normalized.StartsWith("MediaCenter\\", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("MediaCenter\\".Length);
            }

            if (normalized.StartsWith("media\\", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            // This keeps rooted paths that do not start with a single separator, such as
            // "C:\art\x.jpg", and UNC paths starting with two backslashes. Paths rooted only by a
            // leading "/" or "\" are treated as project-relative.
            if (Path.IsPathRooted(raw) && (!raw.StartsWith("/", StringComparison.Ordinal) && !raw.StartsWith("\\", StringComparison.Ordinal) || raw.StartsWith("\\\\", StringComparison.Ordinal)))
            {
                return raw;
            }

            return Path.Combine(projectRoot, normalized);
        }

        /// <summary>
        /// The switch is case-sensitive, so callers pass lower-cased sections. Movies and photos
        /// fall to "items", though BuildBrowseResponse returns before reaching here for them.
        /// </summary>
        private static string GetRootCollectionLevel(string section)
        {
            switch (section)
            {
                case "music":
                    return "artists";
                case "tv":
                    return "shows";
                case "audiobooks":
                    return "authors";
                default:
                    return "items";
            }
        }

        /// <summary>
        /// Each hierarchy has two collection levels: the root level leads to the middle level, and
        /// any other level leads to items. For example, tv "shows" gives "seasons", and "seasons"
        /// gives "items".
        /// </summary>
        private static string GetChildLevel(string section, string level)
        {
            switch (section)
            {
                case "music":
                    return string.Equals(level, "artists", StringComparison.OrdinalIgnoreCase) ? "albums" : "items";
                case "tv":
                    return string.Equals(level, "shows", StringComparison.OrdinalIgnoreCase) ? "seasons" : "items";
                case "audiobooks":
                    return string.Equals(level, "authors", StringComparison.OrdinalIgnoreCase) ? "books" : "items";
                default:
                    return "items";
            }
        }

        /// <summary>
        /// A null configured root becomes "". RelativePath then returns "", so no item matches a
        /// non-empty parent.
        /// </summary>
        private static string GetRoot(AppConfig config, string section)
        {
            switch (section)
            {
                case "movies":
                    return config.MediaPaths.Movies ?? "";
                case "tv":
                    return config.MediaPaths.Tv ?? "";
                case "photos":
                    return config.MediaPaths.Photos ?? "";
                case "audiobooks":
                    return config.MediaPaths.Audiobooks ?? "";
                case "music":
                    return config.MediaPaths.Music ?? "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Splits the path relative to the root and builds a key from its first two segments. For
        /// tv and audiobooks that is parts[0] and parts[1], so "Show\Season 1\ep.mkv" gives the key
        /// for ("Show", "Season 1"). For music, three or more segments give artist and album, while
        /// exactly two give "Singles" as the album; for example, "Artist\track.mp3" gives the key
        /// for ("Artist", "Singles"). Keys are compared case-insensitively. Other sections match
        /// everything.
        /// </summary>
        private static bool MatchesBrowseParent(string section, string fullPath, string root, string parent)
        {
            if (string.IsNullOrWhiteSpace(parent))
            {
                return true;
            }

            string relative = RelativePath(fullPath, root);
            if (string.IsNullOrWhiteSpace(relative))
            {
                return false;
            }

            string[] parts = SplitPath(relative);
            if (string.Equals(section, "tv", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length < 2)
                {
                    return false;
                }

                return string.Equals(parent, CompositeKey(parts[0], parts[1]), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(section, "music", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length < 2)
                {
                    return false;
                }

                string album = parts.Length >= 3 ? parts[1] : "Singles";
                return string.Equals(parent, CompositeKey(parts[0], album), StringComparison.OrdinalIgnoreCase);
            }

            if (string.Equals(section, "audiobooks", StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length < 2)
                {
                    return false;
                }

                return string.Equals(parent, CompositeKey(parts[0], parts[1]), StringComparison.OrdinalIgnoreCase);
            }

            return true;
        }

        /// <summary>
        /// Uses a case-insensitive string prefix test after trailing separators are trimmed from
        /// both paths. For example, root "D:\Music\" and path "D:\Music\A\B\c.mp3" give
        /// "A\B\c.mp3". A path outside the root, or a blank input, gives "".
        /// </summary>
        private static string RelativePath(string fullPath, string root)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(root))
            {
                return "";
            }

            string normalizedPath = NormalizePath(fullPath);
            string normalizedRoot = NormalizePath(root);
            if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            return normalizedPath.Substring(normalizedRoot.Length).TrimStart('\\', '/');
        }

        private static string NormalizePath(string path)
        {
            return (path ?? "").Trim().TrimEnd('\\', '/');
        }

        /// <summary>
        /// Empty entries are removed, so doubled or trailing separators do not create empty
        /// segments.
        /// </summary>
        private static string[] SplitPath(string path)
        {
            return (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Joins two names with the U+001F control character. A browse parent only matches when the
        /// stored collection_key uses this same form.
        /// </summary>
        private static string CompositeKey(string left, string right)
        {
            return left + "\u001F" + right;
        }

        /// <summary>
        /// Whitespace-only input becomes "". Uri.UnescapeDataString decodes %XX sequences only and
        /// leaves "+" as a literal plus.
        /// </summary>
        private static string DecodeArg(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : Uri.UnescapeDataString(value);
        }

        private static int ParseInt(string value, int fallback)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Serializes with the payload's runtime type so the DataMember names on the nested classes
        /// are used. The UTF-8 bytes are written to standard output with no trailing newline.
        /// Always returns 0, so the Run methods can return its result directly.
        /// </summary>
        private static int WriteJson(object payload)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(payload.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, payload);
                Console.Write(Encoding.UTF8.GetString(stream.ToArray()));
            }

            return 0;
        }

        private static int CountRows(DatabaseService databaseService, string databasePath, string tableName)
        {
            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The table name is concatenated; the only caller passes names from a fixed list.
                command.CommandText = "SELECT COUNT(*) FROM " + tableName;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Keys are "section:level" and are compared case-insensitively; a NULL count is stored as
        /// 0.
        /// </summary>
        private static Dictionary<string, int> CountCollections(DatabaseService databaseService, string databasePath)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (SqliteConnection connection = databaseService.OpenConnection(databasePath))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT section || ':' || level, COUNT(*) FROM media_collections GROUP BY section, level ORDER BY section, level";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        counts[reader.IsDBNull(0) ? "" : reader.GetString(0)] = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    }
                }
            }

            return counts;
        }

        /// <summary>
        /// Walks up from the executable's directory and returns the nearest ancestor that holds a
        /// config.json file plus images, Host and sounds directories. Throws if none does, up to
        /// the filesystem root.
        /// </summary>
        private static string ResolveProjectRoot()
        {
            DirectoryInfo current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current != null)
            {
                string configPath = Path.Combine(current.FullName, "config.json");
                string imagesPath = Path.Combine(current.FullName, "images");
                string hostPath = Path.Combine(current.FullName, "Host");
                string soundsPath = Path.Combine(current.FullName, "sounds");
                if (File.Exists(configPath) && Directory.Exists(imagesPath) && Directory.Exists(hostPath) && Directory.Exists(soundsPath))
                {
                    return current.FullName;
                }

                current = current.Parent;
            }

            throw new DirectoryNotFoundException("Unable to locate MediaCenter project root.");
        }

        /// <summary>
        /// JSON shape of the list output; Total is set to the item count after reading.
        /// </summary>
        [DataContract]
        private class FlatItemResponse
        {
            [DataMember(Name = "total")]
            public int Total;

            [DataMember(Name = "items")]
            public List<BrowseItem> Items = new List<BrowseItem>();
        }

        /// <summary>
        /// JSON shape of a browse page. The level is "items" for file lists, and parent_key echoes
        /// the requested parent, or "" when there is none.
        /// </summary>
        [DataContract]
        private class BrowseResponse
        {
            [DataMember(Name = "total")]
            public int Total;

            [DataMember(Name = "section")]
            public string Section = "";

            [DataMember(Name = "level")]
            public string Level = "";

            [DataMember(Name = "parent_key")]
            public string ParentKey = "";

            [DataMember(Name = "items")]
            public List<BrowseItem> Items = new List<BrowseItem>();
        }

        [DataContract]
        private class SearchResponse
        {
            [DataMember(Name = "total")]
            public int Total;

            [DataMember(Name = "results")]
            public List<SearchResult> Results = new List<SearchResult>();
        }

        /// <summary>
        /// Gives the browse coordinates for opening a hit. A collection hit carries the row's own
        /// level and parent_key; an item hit carries level "items" and the collection key found for
        /// it, or "" for flat sections. Item has no initializer and stays null if unset.
        /// </summary>
        [DataContract]
        private class SearchResult
        {
            [DataMember(Name = "item")]
            public BrowseItem Item;

            [DataMember(Name = "section")]
            public string Section = "";

            [DataMember(Name = "level")]
            public string Level = "";

            [DataMember(Name = "parent_key")]
            public string ParentKey = "";

            [DataMember(Name = "header_title")]
            public string HeaderTitle = "";
        }

        /// <summary>
        /// Shared by collection entries, which fill collection_key, subtitle, sort_title and
        /// child_level, and file entries, which fill path and the metadata fields. Fields start as
        /// "" so unused ones serialize as empty strings rather than null.
        /// </summary>
        [DataContract]
        private class BrowseItem
        {
            [DataMember(Name = "item_type")]
            public string ItemType = "";

            [DataMember(Name = "child_level")]
            public string ChildLevel = "";

            [DataMember(Name = "collection_key")]
            public string CollectionKey = "";

            [DataMember(Name = "parent_key")]
            public string ParentKey = "";

            [DataMember(Name = "path")]
            public string Path = "";

            [DataMember(Name = "title")]
            public string Title = "";

            [DataMember(Name = "thumb")]
            public string Thumb = "";

            [DataMember(Name = "canonical_title")]
            public string CanonicalTitle = "";

            [DataMember(Name = "summary")]
            public string Summary = "";

            [DataMember(Name = "year")]
            public string Year = "";

            /// <summary>
            /// Holds the metadata column's raw text, so the JSON output carries it as a string
            /// rather than as a nested array.
            /// </summary>
            [DataMember(Name = "genres_json")]
            public string GenresJson = "";

            [DataMember(Name = "subtitle")]
            public string Subtitle = "";

            [DataMember(Name = "sort_title")]
            public string SortTitle = "";
        }
    }
}
