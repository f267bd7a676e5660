/*
 * Scans the configured media folders into one SQLite table per section, then builds browse
 * collections, movie metadata and cached artwork from what it found. ScanAll runs each section in
 * turn. ScanSection replaces a section's rows inside one transaction, then rebuilds collections,
 * enriches metadata and removes stale metadata, each as a separate step whose failure is only
 * logged. Artwork is looked up beside each file, copied or resized into an images folder under the
 * project root, and stored as a web path; a per-section fallback image is used when none is found.
 * Progress goes to a status file and a log file, and write errors on both are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MediaCenter.Host.Models;
using Microsoft.Data.Sqlite;

namespace MediaCenter.Host.Services
{
    /// <summary>
    /// Keeps no per-scan state in fields. Every database step opens its own connection through
    /// DatabaseService using the database path passed in, so one instance can scan different
    /// databases.
    /// </summary>
    public class MediaScannerService
    {
        private readonly DatabaseService _databaseService;
        /// <summary>
        /// Receives copied and downloaded artwork in one subfolder per section. CacheArtwork and
        /// ResolveMovieArtPath create those subfolders when needed.
        /// </summary>
        private readonly string _artRoot;
        /// <summary>
        /// EnsurePhotoThumbnail writes resized photo thumbnails here and creates the folder itself.
        /// </summary>
        private readonly string _photoCacheRoot;
        /// <summary>
        /// The log is appended to and the status file is overwritten. If the data folder is absent,
        /// both writes fail silently.
        /// </summary>
        private readonly string _logPath;
        private readonly string _statusPath;
        /// <summary>
        /// Candidate artwork names in priority order. FindThumbForPath tries every name in one
        /// folder before moving up to the parent, so a name's position in the list decides which
        /// file wins within a folder. The tv entry adds logo, series, show and banner names; every
        /// other section, music included, uses the default list.
        /// </summary>
        private static readonly Dictionary<string, string[]> ArtFileNames = new Dictionary<string, string[]>
        {
            { "default", new[] {
                "poster.jpg","poster.jpeg","poster.png","poster.webp",
                "folder.jpg","folder.jpeg","folder.png","folder.webp",
                "cover.jpg","cover.jpeg","cover.png","cover.webp",
                "thumb.jpg","thumb.jpeg","thumb.png","thumb.webp",
                "front.jpg","front.jpeg","front.png","front.webp",
                "album.jpg","album.jpeg","album.png","album.webp",
                "art.jpg","art.jpeg","art.png","art.webp"
            } },
            { "tv", new[] {
                "poster.jpg","poster.jpeg","poster.png","poster.webp",
                "folder.jpg","folder.jpeg","folder.png","folder.webp",
                "cover.jpg","cover.jpeg","cover.png","cover.webp",
                "thumb.jpg","thumb.jpeg","thumb.png","thumb.webp",
                "logo.jpg","logo.jpeg","logo.png","logo.webp",
                "series.jpg","series.jpeg","series.png","series.webp",
                "show.jpg","show.jpeg","show.png","show.webp",
                "banner.jpg","banner.jpeg","banner.png","banner.webp",
                "front.jpg","front.jpeg","front.png","front.webp",
                "art.jpg","art.jpeg","art.png","art.webp"
            } }
        };

        /// <summary>
        /// Only builds paths; no folder or file is created until a scan writes to it.
        /// </summary>
        public MediaScannerService(DatabaseService databaseService, string projectRoot)
        {
            _databaseService = databaseService;
            _artRoot = Path.Combine(projectRoot, "images", "art");
            _photoCacheRoot = Path.Combine(projectRoot, "images", "photos", "cache");
            _logPath = Path.Combine(projectRoot, "data", "scan.log");
            _statusPath = Path.Combine(projectRoot, "data", "scan-status.txt");
        }

        /// <summary>
        /// Runs the five sections in a fixed order. An exception from one section is logged and the
        /// next section still runs. The status file is cleared only here, after all sections have
        /// run.
        /// </summary>
        public void ScanAll(string databasePath, AppConfig config)
        {
            Log("===== scan all started =====");
            var sections = new[] { "movies", "tv", "photos", "audiobooks", "music" };
            foreach (var section in sections)
            {
                try
                {
                    ScanSection(databasePath, config, section);
                }
                catch (Exception ex)
                {
                    Log("Section failed: " + section + " :: " + ex);
                }
            }

            ClearStatus();
            Log("===== scan all finished =====");
        }

        /// <summary>
        /// The section string is the table name and also the key for GetRoot, MatchesExtension and
        /// FallbackFor, so it must match in all of them.
        /// </summary>
        public void ScanSection(string databasePath, AppConfig config, string section)
        {
            var root = GetRoot(config, section);
            // A blank or missing root leaves the section's existing rows untouched, because the
            // deletes below never run.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                Log("Skipping " + section + " because root is missing: " + root);
                return;
            }

            UpdateStatus("SCANNING " + section.ToUpperInvariant() + "...");
            Log("Section started: " + section + " root=" + root);

            // The deletes and re-inserts share one transaction, so other readers see either the
            // old listing or the new one. If anything throws before Commit, disposing the
            // uncommitted transaction rolls the deletes back.
            using (var connection = _databaseService.OpenConnection(databasePath))
            using (var tx = connection.BeginTransaction())
            {
                Execute(connection, tx, "DELETE FROM " + section);
                // Collections for the section are cleared here as well, but they are rebuilt only
                // after the commit, on a separate connection.
                Execute(connection, tx, "DELETE FROM media_collections WHERE section = $section", ("$section", section));

                // One prepared command is reused for every file; ScanDirectory only rebinds its
                // three parameters.
                using (var insert = connection.CreateCommand())
                {
                    insert.Transaction = tx;
                    // With INSERT OR REPLACE, a row that hits a uniqueness conflict overwrites the
                    // earlier row instead of failing the insert.
                    insert.CommandText = "INSERT OR REPLACE INTO " + section + " (path, title, thumb) VALUES ($path, $title, $thumb)";
                    insert.Parameters.Add("$path", SqliteType.Text);
                    insert.Parameters.Add("$title", SqliteType.Text);
                    insert.Parameters.Add("$thumb", SqliteType.Text);

                    ScanDirectory(section, root, insert);
                }

                tx.Commit();
            }

            // The three steps below read the committed rows, so they must run after the
            // transaction above. Each is wrapped separately so that one failing does not skip the
            // others.
            try
            {
                UpdateStatus("BUILDING " + section.ToUpperInvariant() + " COLLECTIONS...");
                RebuildCollections(databasePath, config, section);
            }
            catch (Exception ex)
            {
                Log("Collection rebuild failed for " + section + ": " + ex);
            }

            try
            {
                UpdateStatus("UPDATING " + section.ToUpperInvariant() + " METADATA...");
                EnrichSectionMetadata(databasePath, config, section);
            }
            catch (Exception ex)
            {
                Log("Metadata enrich failed for " + section + ": " + ex);
            }

            // Cleanup runs last because it deletes metadata whose item path or collection key is
            // absent. The collections must already be rebuilt for the second check to see them.
            try
            {
                CleanupStaleMetadata(databasePath, section);
            }
            catch (Exception ex)
            {
                Log("Cleanup failed for " + section + ": " + ex);
            }

            // After a single-section scan this message stays in the status file; only ScanAll
            // clears it.
            UpdateStatus("SCANNED " + section.ToUpperInvariant());
            Log("Section finished: " + section);
        }

        /// <summary>
        /// Only movies have an enrichment source; for every other section this does nothing.
        /// </summary>
        private void EnrichSectionMetadata(string databasePath, AppConfig config, string section)
        {
            if (section == "movies")
            {
                EnrichMovieMetadata(databasePath, config);
            }
        }

        /// <summary>
        /// Without an OMDb key the whole step is skipped.
        /// </summary>
        private void EnrichMovieMetadata(string databasePath, AppConfig config)
        {
            if (string.IsNullOrWhiteSpace(config?.OmdbApiKey))
            {
                return;
            }

            // All rows are read into memory first, so the read connection is closed before the
            // slow network calls. Each save later opens its own connection.
            var items = new List<MovieScanItem>();
            using (var connection = _databaseService.OpenConnection(databasePath))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT path, title, thumb FROM movies ORDER BY title COLLATE NOCASE";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new MovieScanItem
                        {
                            Path = reader.IsDBNull(0) ? "" : reader.GetString(0),
                            Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            Thumb = reader.IsDBNull(2) ? "" : reader.GetString(2)
                        });
                    }
                }
            }

            // One client with a 12-second timeout serves every lookup and poster download in this
            // run.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(12);
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MediaCenterStandalone/1.0");

                foreach (var item in items)
                {
                    // Example: a row titled 'The Matrix 1999' parses to title 'The Matrix' and
                    // year '1999'. Rows whose parsed title is blank are skipped.
                    var lookup = ParseMovieLookup(item.Title);
                    if (string.IsNullOrWhiteSpace(lookup.Title))
                    {
                        continue;
                    }

                    OmdbMovieResponse data;
                    try
                    {
                        // Tries the title with the year first and, if that finds no match, the
                        // title alone.
                        data = TryFetchMovieMetadata(client, config.OmdbApiKey, lookup.Title, lookup.Year)
                            ?? TryFetchMovieMetadata(client, config.OmdbApiKey, lookup.Title, null);
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                    {
                        // An unreachable service, a timeout or a rejected key is not a miss, so the
                        // item keeps the metadata it has.
                        Log("OMDb lookup failed for " + item.Path + ": " + ex.Message);
                        continue;
                    }

                    // A definite no-match is recorded as an error row, unlike the network failures
                    // above.
                    if (data == null)
                    {
                        SaveMetadataError(databasePath, "movies", item.Path, "OMDb lookup returned no match.");
                        continue;
                    }

                    // Art must be resolved before saving, because SaveMovieMetadata also copies a
                    // non-empty art path into movies.thumb.
                    var artPath = ResolveMovieArtPath(client, data, item);
                    SaveMovieMetadata(databasePath, item, data, artPath);
                }
            }
        }

        /// <summary>
        /// Walks the tree depth-first with no depth limit and inserts a row for each file whose
        /// extension suits the section. If a folder cannot be listed, only that folder is skipped.
        /// A failure on one entry, including an exception from artwork lookup, skips just that
        /// entry, so the file gets no row.
        /// </summary>
        private void ScanDirectory(string section, string directory, SqliteCommand insert)
        {
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(directory);
            }
            catch (Exception ex)
            {
                Log("Failed to enumerate directory " + directory + ": " + ex.Message);
                return;
            }

            foreach (var entry in entries)
            {
                try
                {
                    // Folders are recursed into before the extension test, so a folder named like
                    // a media file is still walked.
                    if (Directory.Exists(entry))
                    {
                        ScanDirectory(section, entry, insert);
                        continue;
                    }

                    if (!MatchesExtension(section, entry))
                    {
                        continue;
                    }

                    insert.Parameters["$path"].Value = entry;
                    insert.Parameters["$title"].Value = DisplayName(entry);
                    // For photos this call also generates the resized thumbnail, so a photo scan
                    // writes image files as well as rows.
                    insert.Parameters["$thumb"].Value = FindThumbForPath(section, entry);
                    insert.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Log("Failed to scan entry " + entry + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Movies and photos have no collections. Music, audiobooks and tv each get a two-level
        /// hierarchy built from folder names. An unknown section does nothing.
        /// </summary>
        private void RebuildCollections(string databasePath, AppConfig config, string section)
        {
            if (section == "movies" || section == "photos")
            {
                return;
            }

            if (section == "music")
            {
                RebuildMusicCollections(databasePath, config);
                return;
            }

            if (section == "audiobooks")
            {
                RebuildAudiobookCollections(databasePath, config);
                return;
            }

            if (section == "tv")
            {
                RebuildTvCollections(databasePath, config);
            }
        }

        /// <summary>
        /// Derives artists and albums from each file's path relative to the music root. Example:
        /// root 'D:\Music' and file 'D:\Music\Artist\Album\01.mp3' give parts [Artist, Album,
        /// 01.mp3], so artist 'Artist' and album 'Album'. 'D:\Music\Artist\song.mp3' has only two
        /// parts and lands in album 'Singles'.
        /// </summary>
        private void RebuildMusicCollections(string databasePath, AppConfig config)
        {
            var root = NormalizePath(config.MediaPaths.Music);
            using (var connection = _databaseService.OpenConnection(databasePath))
            using (var select = connection.CreateCommand())
            using (var insert = connection.CreateCommand())
            {
                select.CommandText = "SELECT path, title, thumb FROM music ORDER BY title COLLATE NOCASE";
                insert.CommandText = @"INSERT OR REPLACE INTO media_collections (section, level, parent_key, collection_key, title, subtitle, thumb, sort_title)
VALUES ($section, $level, $parent, $key, $title, $subtitle, $thumb, $sort)";
                insert.Parameters.Add("$section", SqliteType.Text);
                insert.Parameters.Add("$level", SqliteType.Text);
                insert.Parameters.Add("$parent", SqliteType.Text);
                insert.Parameters.Add("$key", SqliteType.Text);
                insert.Parameters.Add("$title", SqliteType.Text);
                insert.Parameters.Add("$subtitle", SqliteType.Text);
                insert.Parameters.Add("$thumb", SqliteType.Text);
                insert.Parameters.Add("$sort", SqliteType.Text);

                // These sets record which collections have already been written, so each artist
                // and album is upserted once, using the thumb of the first row in title order.
                // Comparison ignores case, so folders that differ only by case merge.
                var artists = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var albums = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var fullPath = reader.GetString(0);
                        var thumb = reader.IsDBNull(2) ? FallbackFor("music") : reader.GetString(2);
                        var relative = RelativePath(fullPath, root);
                        // Files outside the root, or a blank root, give an empty relative path and
                        // are skipped.
                        if (string.IsNullOrWhiteSpace(relative))
                        {
                            continue;
                        }

                        var parts = SplitPath(relative);
                        // A file lying directly in the root has one part and belongs to no artist.
                        if (parts.Length < 2)
                        {
                            continue;
                        }

                        var artist = parts[0];
                        if (!string.IsNullOrWhiteSpace(artist) && artists.Add(artist))
                        {
                            // Artists sort by their lower-cased name, and their parent key is
                            // empty because they are the top level.
                            UpsertCollection(insert, "music", "artists", "", artist, artist, "", thumb, artist.ToLowerInvariant());
                        }

                        // With three or more parts the second folder is the album, so
                        // 'Artist\Album\Disc 1\01.mp3' still files under 'Album'.
                        var album = parts.Length >= 3 ? parts[1] : "Singles";
                        if (!string.IsNullOrWhiteSpace(album))
                        {
                            // Album keys include the artist, so two artists with albums of the
                            // same name stay separate. The parent key links each album back to its
                            // artist.
                            var albumKey = CompositeKey(artist, album);
                            if (albums.Add(albumKey))
                            {
                                UpsertCollection(insert, "music", "albums", artist, albumKey, album, artist, thumb, album.ToLowerInvariant());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same scheme as music, with authors and books, except that the second path part
        /// is always taken as the book. A file directly under an author folder, such as
        /// 'Author\book.m4b', becomes a book named by its file name, extension included.
        /// </summary>
        private void RebuildAudiobookCollections(string databasePath, AppConfig config)
        {
            var root = NormalizePath(config.MediaPaths.Audiobooks);
            using (var connection = _databaseService.OpenConnection(databasePath))
            using (var select = connection.CreateCommand())
            using (var insert = connection.CreateCommand())
            {
                select.CommandText = "SELECT path, title, thumb FROM audiobooks ORDER BY title COLLATE NOCASE";
                insert.CommandText = @"INSERT OR REPLACE INTO media_collections (section, level, parent_key, collection_key, title, subtitle, thumb, sort_title)
VALUES ($section, $level, $parent, $key, $title, $subtitle, $thumb, $sort)";
                insert.Parameters.Add("$section", SqliteType.Text);
                insert.Parameters.Add("$level", SqliteType.Text);
                insert.Parameters.Add("$parent", SqliteType.Text);
                insert.Parameters.Add("$key", SqliteType.Text);
                insert.Parameters.Add("$title", SqliteType.Text);
                insert.Parameters.Add("$subtitle", SqliteType.Text);
                insert.Parameters.Add("$thumb", SqliteType.Text);
                insert.Parameters.Add("$sort", SqliteType.Text);

                var authors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var books = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var fullPath = reader.GetString(0);
                        var thumb = reader.IsDBNull(2) ? FallbackFor("audiobooks") : reader.GetString(2);
                        var relative = RelativePath(fullPath, root);
                        if (string.IsNullOrWhiteSpace(relative))
                        {
                            continue;
                        }

                        var parts = SplitPath(relative);
                        if (parts.Length < 2)
                        {
                            continue;
                        }

                        var author = parts[0];
                        if (!string.IsNullOrWhiteSpace(author) && authors.Add(author))
                        {
                            UpsertCollection(insert, "audiobooks", "authors", "", author, author, "", thumb, author.ToLowerInvariant());
                        }

                        var book = parts[1];
                        if (!string.IsNullOrWhiteSpace(book))
                        {
                            var bookKey = CompositeKey(author, book);
                            if (books.Add(bookKey))
                            {
                                UpsertCollection(insert, "audiobooks", "books", author, bookKey, book, author, thumb, book.ToLowerInvariant());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Derives shows and seasons from the first two path parts, as in 'Show\Season 1\ep.mkv'.
        /// Unlike music, every row upserts its show and season again, so the stored thumb can
        /// improve as later rows are read.
        /// </summary>
        private void RebuildTvCollections(string databasePath, AppConfig config)
        {
            var root = NormalizePath(config.MediaPaths.Tv);
            using (var connection = _databaseService.OpenConnection(databasePath))
            using (var select = connection.CreateCommand())
            using (var insert = connection.CreateCommand())
            {
                select.CommandText = "SELECT path, title, thumb FROM tv ORDER BY title COLLATE NOCASE";
                insert.CommandText = @"INSERT OR REPLACE INTO media_collections (section, level, parent_key, collection_key, title, subtitle, thumb, sort_title)
VALUES ($section, $level, $parent, $key, $title, $subtitle, $thumb, $sort)";
                insert.Parameters.Add("$section", SqliteType.Text);
                insert.Parameters.Add("$level", SqliteType.Text);
                insert.Parameters.Add("$parent", SqliteType.Text);
                insert.Parameters.Add("$key", SqliteType.Text);
                insert.Parameters.Add("$title", SqliteType.Text);
                insert.Parameters.Add("$subtitle", SqliteType.Text);
                insert.Parameters.Add("$thumb", SqliteType.Text);
                insert.Parameters.Add("$sort", SqliteType.Text);

                // Holds the best thumb found so far per show and per season key.
                // ChoosePreferredThumb lets a real image replace the fallback but never the
                // reverse.
                var showThumbs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var seasonThumbs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var fallbackThumb = FallbackFor("tv");

                using (var reader = select.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var fullPath = reader.GetString(0);
                        var thumb = reader.IsDBNull(2) ? FallbackFor("tv") : reader.GetString(2);
                        var relative = RelativePath(fullPath, root);
                        if (string.IsNullOrWhiteSpace(relative))
                        {
                            continue;
                        }

                        var parts = SplitPath(relative);
                        if (parts.Length < 2)
                        {
                            continue;
                        }

                        var show = parts[0];
                        if (!string.IsNullOrWhiteSpace(show))
                        {
                            var currentShow = showThumbs.ContainsKey(show) ? showThumbs[show] : null;
                            var bestShow = ChoosePreferredThumb(currentShow, thumb, fallbackThumb);
                            showThumbs[show] = bestShow;
                            // The same show is upserted once per episode. With INSERT OR REPLACE,
                            // a conflicting earlier row is overwritten with the current best
                            // thumb.
                            UpsertCollection(insert, "tv", "shows", "", show, show, "", bestShow, show.ToLowerInvariant());
                        }

                        // With only two parts, the second part is the file name, so an episode
                        // lying directly in a show folder yields a season named after that file.
                        var season = parts[1];
                        if (!string.IsNullOrWhiteSpace(season))
                        {
                            var seasonKey = CompositeKey(show, season);
                            var currentSeason = seasonThumbs.ContainsKey(seasonKey) ? seasonThumbs[seasonKey] : null;
                            var bestSeason = ChoosePreferredThumb(currentSeason, thumb, fallbackThumb);
                            seasonThumbs[seasonKey] = bestSeason;
                            UpsertCollection(insert, "tv", "seasons", show, seasonKey, season, show, bestSeason, season.ToLowerInvariant());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes metadata for the section whose target no longer exists. Item rows are checked by
        /// path against the section table; every other kind is checked by collection key against
        /// media_collections for the same section. The two deletes run without a transaction.
        /// </summary>
        private void CleanupStaleMetadata(string databasePath, string section)
        {
            using (var connection = _databaseService.OpenConnection(databasePath))
            {
                Execute(connection,
                    "DELETE FROM media_metadata WHERE section = $section AND entity_kind = 'item' AND entity_key NOT IN (SELECT path FROM " + section + ")",
                    ("$section", section));

                // For non-item rows, the subquery matches media_collections against the outer
                // row's section.
                Execute(connection,
                    "DELETE FROM media_metadata WHERE section = $section AND entity_kind <> 'item' AND entity_key NOT IN (SELECT collection_key FROM media_collections WHERE section = media_metadata.section)",
                    ("$section", section));
            }
        }

        /// <summary>
        /// Binds all eight parameters of a prepared collection insert and runs it. Null strings are
        /// stored as empty strings.
        /// </summary>
        private static void UpsertCollection(SqliteCommand insert, string section, string level, string parentKey, string collectionKey, string title, string subtitle, string thumb, string sortTitle)
        {
            insert.Parameters["$section"].Value = section;
            insert.Parameters["$level"].Value = level;
            insert.Parameters["$parent"].Value = parentKey ?? "";
            insert.Parameters["$key"].Value = collectionKey ?? "";
            insert.Parameters["$title"].Value = title ?? "";
            insert.Parameters["$subtitle"].Value = subtitle ?? "";
            insert.Parameters["$thumb"].Value = thumb ?? "";
            insert.Parameters["$sort"].Value = sortTitle ?? "";
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// Unknown sections get an empty root, which ScanSection treats as missing.
        /// </summary>
        private static string GetRoot(AppConfig config, string section)
        {
            switch (section)
            {
                case "movies": return config.MediaPaths.Movies;
                case "tv": return config.MediaPaths.Tv;
                case "photos": return config.MediaPaths.Photos;
                case "audiobooks": return config.MediaPaths.Audiobooks;
                case "music": return config.MediaPaths.Music;
                default: return "";
            }
        }

        /// <summary>
        /// Splits on both separator styles and drops empty parts, so doubled or leading separators
        /// add no entries.
        /// </summary>
        private static string[] SplitPath(string path)
        {
            return (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Joins two names with a fixed separator character so the pair forms one key. For example,
        /// show 'Lost' with season 'Season 1' gives a key distinct from every other show's 'Season
        /// 1'.
        /// </summary>
        private static string CompositeKey(string left, string right)
        {
            return left + "\u001F" + right;
        }

        /// <summary>
        /// Trims whitespace, then trailing slashes or backslashes; for example, ' D:\Media\ '
        /// becomes 'D:\Media'.
        /// </summary>
        private static string NormalizePath(string path)
        {
            return (path ?? "").Trim().TrimEnd('\\', '/');
        }

        /// <summary>
        /// Returns the part of fullPath after root, with leading separators removed. Returns an
        /// empty string when either argument is blank or fullPath does not start with root; the
        /// prefix test ignores case. Example: 'D:\TV\Show\Season 1\ep.mkv' under 'D:\TV\' gives
        /// 'Show\Season 1\ep.mkv'.
        /// </summary>
        private static string RelativePath(string fullPath, string root)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(root))
            {
                return "";
            }

            var normalizedFull = NormalizePath(fullPath);
            var normalizedRoot = NormalizePath(root);
            if (!normalizedFull.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            return normalizedFull.Substring(normalizedRoot.Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// The extension is lower-cased, so 'MOVIE.MKV' matches, and a file without an extension
        /// never matches. '.ogg' counts as video for movies and tv and as audio for music and
        /// audiobooks; only audiobooks accept '.m4b'.
        /// </summary>
        private static bool MatchesExtension(string section, string path)
        {
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            switch (section)
            {
                case "movies":
                case "tv":
                    return new[] { ".mp4", ".webm", ".ogg", ".mkv", ".avi", ".mov", ".m4v" }.Contains(ext);
                case "photos":
                    return new[] { ".jpg", ".jpeg", ".png", ".webp", ".gif" }.Contains(ext);
                case "audiobooks":
                    return new[] { ".mp3", ".m4a", ".flac", ".wav", ".ogg", ".aac", ".m4b" }.Contains(ext);
                case "music":
                    return new[] { ".mp3", ".m4a", ".flac", ".wav", ".ogg", ".aac" }.Contains(ext);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Example: 'The_Matrix.1999.mkv' becomes 'The Matrix 1999', and ParseMovieLookup later
        /// splits off the year.
        /// </summary>
        private static string DisplayName(string path)
        {
            return (Path.GetFileNameWithoutExtension(path) ?? "").Replace('_', ' ').Replace('.', ' ').Trim();
        }

        /// <summary>
        /// Photos get a generated thumbnail. Other sections search three ways, each walking upward
        /// from the file's folder: known art names, then an image sharing the file's base name,
        /// then, for tv only, any loose image. Each pass finishes before the next starts, so a
        /// poster.jpg two folders up beats an ep.jpg beside 'ep.mkv'. A hit is copied into the art
        /// cache; with no hit the section fallback is returned.
        /// </summary>
        private string FindThumbForPath(string section, string path)
        {
            if (section == "photos")
            {
                return EnsurePhotoThumbnail(path);
            }

            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return FallbackFor(section);
            }

            var artNames = GetArtNamesForSection(section);
            foreach (var searchDirectory in EnumerateArtworkDirectories(section, directory))
            {
                foreach (var artName in artNames)
                {
                    var candidate = Path.Combine(searchDirectory, artName);
                    if (File.Exists(candidate))
                    {
                        return CacheArtwork(section, path, candidate);
                    }
                }
            }

            // Looks for an image named after the media file, such as 'ep.jpg' for 'ep.mkv', in
            // this folder or an ancestor.
            foreach (var searchDirectory in EnumerateArtworkDirectories(section, directory))
            {
                var baseName = Path.Combine(searchDirectory, Path.GetFileNameWithoutExtension(path) ?? "");
                foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".webp" })
                {
                    var candidate = baseName + ext;
                    if (File.Exists(candidate))
                    {
                        return CacheArtwork(section, path, candidate);
                    }
                }
            }

            // Only tv falls back to arbitrary images in a folder, ranked by
            // ScoreTvArtworkCandidate.
            if (string.Equals(section, "tv", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var searchDirectory in EnumerateArtworkDirectories(section, directory))
                {
                    var looseArt = FindLooseTvArtwork(searchDirectory);
                    if (!string.IsNullOrWhiteSpace(looseArt))
                    {
                        return CacheArtwork(section, path, looseArt);
                    }
                }
            }

            return FallbackFor(section);
        }

        /// <summary>
        /// Unknown or blank sections use the default list.
        /// </summary>
        private static string[] GetArtNamesForSection(string section)
        {
            string[] value;
            if (!string.IsNullOrWhiteSpace(section) && ArtFileNames.TryGetValue(section, out value))
            {
                return value;
            }

            return ArtFileNames["default"];
        }

        /// <summary>
        /// Lists the file's folder and its ancestors, nearest first. Music gets two levels (for
        /// example the album folder, then the artist folder); every other section gets six. The
        /// walk stops early when a folder does not exist or the drive root is passed, since
        /// GetDirectoryName then returns null.
        /// </summary>
        private static IEnumerable<string> EnumerateArtworkDirectories(string section, string directory)
        {
            var results = new List<string>();
            var current = directory;
            var maxLevels = string.Equals(section, "music", StringComparison.OrdinalIgnoreCase) ? 2 : 6;

            for (var depth = 0; depth < maxLevels && !string.IsNullOrWhiteSpace(current) && Directory.Exists(current); depth++)
            {
                if (!results.Contains(current, StringComparer.OrdinalIgnoreCase))
                {
                    results.Add(current);
                }

                current = Path.GetDirectoryName(current);
            }

            return results;
        }

        /// <summary>
        /// Picks the best-scoring image in the folder, breaking ties by name while ignoring case.
        /// If there is none, it takes the first image by name from a screenshots subfolder, trying
        /// the listed spellings in order. Returns null when nothing fits.
        /// </summary>
        private static string FindLooseTvArtwork(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return null;
            }

            var best = Directory.EnumerateFiles(directory)
                .Where(IsSupportedArtworkFile)
                .OrderBy(ScoreTvArtworkCandidate)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(best))
            {
                return best;
            }

            // Screenshots subfolders are searched only when the folder itself holds no images.
            foreach (var folderName in new[] { "Screenshots", "screenshots", "Screen Shots", "screen shots" })
            {
                var child = Path.Combine(directory, folderName);
                if (!Directory.Exists(child))
                {
                    continue;
                }

                var bestChild = Directory.EnumerateFiles(child)
                    .Where(IsSupportedArtworkFile)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(bestChild))
                {
                    return bestChild;
                }
            }

            return null;
        }

        private static bool IsSupportedArtworkFile(string path)
        {
            var ext = Path.GetExtension(path);
            return string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower scores win. The first matching rule applies and matching is by substring, so
        /// 'cover-art' scores 2, not 8. A name with no keyword, such as 's01e01', scores 20.
        /// </summary>
        private static int ScoreTvArtworkCandidate(string path)
        {
            var name = (Path.GetFileNameWithoutExtension(path) ?? string.Empty).ToLowerInvariant();

            if (name.Contains("poster"))
            {
                return 0;
            }

            if (name.Contains("folder"))
            {
                return 1;
            }

            if (name.Contains("cover"))
            {
                return 2;
            }

            if (name.Contains("logo"))
            {
                return 3;
            }

            if (name.Contains("series") || name.Contains("show"))
            {
                return 4;
            }

            if (name.Contains("banner"))
            {
                return 5;
            }

            if (name.Contains("thumb"))
            {
                return 6;
            }

            if (name.Contains("front"))
            {
                return 7;
            }

            if (name.Contains("art"))
            {
                return 8;
            }

            return 20;
        }

        /// <summary>
        /// Cases: with no current thumb, take the candidate, or the fallback if the candidate is
        /// blank. A blank candidate keeps the current thumb. A real candidate replaces a current
        /// fallback. Otherwise the first real thumb found is kept.
        /// </summary>
        private static string ChoosePreferredThumb(string currentThumb, string candidateThumb, string fallbackThumb)
        {
            if (string.IsNullOrWhiteSpace(currentThumb))
            {
                return string.IsNullOrWhiteSpace(candidateThumb) ? fallbackThumb : candidateThumb;
            }

            if (string.IsNullOrWhiteSpace(candidateThumb))
            {
                return currentThumb;
            }

            var currentIsFallback = string.Equals(currentThumb, fallbackThumb, StringComparison.OrdinalIgnoreCase);
            var candidateIsFallback = string.Equals(candidateThumb, fallbackThumb, StringComparison.OrdinalIgnoreCase);

            if (currentIsFallback && !candidateIsFallback)
            {
                return candidateThumb;
            }

            return currentThumb;
        }

        /// <summary>
        /// Returns a web path to a cached JPEG thumbnail, regenerating it when it is missing or
        /// older than the photo. The cache name is the MD5 of the normalized, lower-cased path, so
        /// a given photo path always maps to one file. Any failure, such as an unreadable image,
        /// returns the photo fallback instead of throwing.
        /// </summary>
        private string EnsurePhotoThumbnail(string photoPath)
        {
            try
            {
                Directory.CreateDirectory(_photoCacheRoot);
                var cachedName = "photo-" + ComputeMd5(NormalizePath(photoPath).ToLowerInvariant()) + ".jpg";
                var cachedPath = Path.Combine(_photoCacheRoot, cachedName);

                if (!File.Exists(cachedPath) || File.GetLastWriteTimeUtc(cachedPath) < File.GetLastWriteTimeUtc(photoPath))
                {
                    using (var image = Image.FromFile(photoPath))
                    {
                        // Fits the image inside 480 by 320 while keeping its aspect ratio.
                        // Example: 1920x1080 gives min(0.25, 0.296) = 0.25, so the result is
                        // 480x270. The Max(1, ...) guards avoid division by zero and zero-sized
                        // bitmaps.
                        var scale = Math.Min(480.0 / Math.Max(1, image.Width), 320.0 / Math.Max(1, image.Height));
                        // Capping the scale at 1 keeps small images at their own size instead of
                        // enlarging them.
                        scale = Math.Min(1.0, scale);
                        var width = Math.Max(1, (int)Math.Round(image.Width * scale));
                        var height = Math.Max(1, (int)Math.Round(image.Height * scale));

                        using (var thumb = new Bitmap(width, height))
                        using (var graphics = Graphics.FromImage(thumb))
                        {
                            graphics.CompositingQuality = CompositingQuality.HighSpeed;
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = SmoothingMode.HighSpeed;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                            // Clearing to black first means transparent areas of PNG or GIF
                            // sources come out black in the JPEG.
                            graphics.Clear(Color.Black);
                            graphics.DrawImage(image, 0, 0, width, height);
                            thumb.Save(cachedPath, ImageFormat.Jpeg);
                        }
                    }
                }

                // The returned value is a web path under /MediaCenter, not a file system path.
                return "/MediaCenter/images/photos/cache/" + cachedName.Replace("\\", "/");
            }
            catch
            {
                return FallbackFor("photos");
            }
        }

        /// <summary>
        /// Copies found artwork into the section's art folder and returns its web path. The name
        /// comes from the MD5 of the media file's path, not the art file's, so each media file gets
        /// its own copy even when many share one poster. The copy is refreshed when the source is
        /// newer. Exceptions are not caught here, so a failed copy reaches ScanDirectory and that
        /// file gets no row.
        /// </summary>
        private string CacheArtwork(string section, string mediaPath, string sourceArtPath)
        {
            var sectionArtRoot = Path.Combine(_artRoot, section);
            Directory.CreateDirectory(sectionArtRoot);

            var ext = Path.GetExtension(sourceArtPath);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".jpg";
            }

            var fileName = section + "-" + ComputeMd5(NormalizePath(mediaPath).ToLowerInvariant()) + ext.ToLowerInvariant();
            var targetPath = Path.Combine(sectionArtRoot, fileName);

            if (!File.Exists(targetPath) || File.GetLastWriteTimeUtc(targetPath) < File.GetLastWriteTimeUtc(sourceArtPath))
            {
                File.Copy(sourceArtPath, targetPath, true);
            }

            return "/MediaCenter/images/art/" + section + "/" + fileName.Replace("\\", "/");
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the value's UTF-8 bytes, used to build
        /// cache file names. Null is hashed as an empty string.
        /// </summary>
        private static string ComputeMd5(string value)
        {
            using (var md5 = MD5.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(value ?? "");
                var hash = md5.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Unknown sections get an empty string.
        /// </summary>
        private static string FallbackFor(string section)
        {
            switch (section)
            {
                case "movies": return "/MediaCenter/images/fallback/DVD.jpg";
                case "tv": return "/MediaCenter/images/fallback/TV.jpg";
                case "photos": return "/MediaCenter/images/fallback/PHOTO.jpg";
                case "audiobooks": return "/MediaCenter/images/fallback/BOOK.jpg";
                case "music": return "/MediaCenter/images/fallback/CD.jpg";
                default: return "";
            }
        }

        /// <summary>
        /// Writes one item-level metadata row keyed by file path with last_error cleared. It then
        /// points the movie's thumb at the resolved art when there is any. OMDb's title wins over
        /// the scanned title.
        /// </summary>
        private void SaveMovieMetadata(string databasePath, MovieScanItem item, OmdbMovieResponse metadata, string artPath)
        {
            // Genres are stored as a JSON array string; for example, 'Action, Crime' becomes
            // ["Action","Crime"].
            var genres = SplitGenres(metadata.Genre);

            using (var connection = _databaseService.OpenConnection(databasePath))
            {
                Execute(connection,
                    @"INSERT OR REPLACE INTO media_metadata (section, entity_kind, entity_key, canonical_title, summary, year, genres_json, source, source_id, art_path, raw_json, last_error)
VALUES ($section, $kind, $key, $title, $summary, $year, $genres, $source, $sourceId, $art, $raw, '')",
                    ("$section", "movies"),
                    ("$kind", "item"),
                    ("$key", item.Path),
                    ("$title", metadata.Title ?? item.Title ?? ""),
                    ("$summary", metadata.Plot ?? ""),
                    ("$year", metadata.Year ?? ""),
                    ("$genres", genres),
                    ("$source", "omdb"),
                    ("$sourceId", metadata.ImdbId ?? ""),
                    ("$art", artPath ?? ""),
                    ("$raw", metadata.RawJson ?? ""));

                // An empty art path leaves the existing thumb in place.
                if (!string.IsNullOrWhiteSpace(artPath))
                {
                    Execute(connection,
                        "UPDATE movies SET thumb = $thumb WHERE path = $path",
                        ("$thumb", artPath),
                        ("$path", item.Path));
                }
            }
        }

        /// <summary>
        /// Records a lookup miss as an item row holding only the error. With INSERT OR REPLACE, a
        /// conflicting earlier row for the same item is removed, so its previous summary and art
        /// are not kept. The message is also logged.
        /// </summary>
        private void SaveMetadataError(string databasePath, string section, string entityKey, string lastError)
        {
            using (var connection = _databaseService.OpenConnection(databasePath))
            {
                Execute(connection,
                    "INSERT OR REPLACE INTO media_metadata (section, entity_kind, entity_key, last_error) VALUES ($section, $kind, $key, $error)",
                    ("$section", section),
                    ("$kind", "item"),
                    ("$key", entityKey),
                    ("$error", lastError ?? ""));
            }

            Log("Metadata error [" + section + "] " + entityKey + ": " + lastError);
        }

        /// <summary>
        /// Keeps a real local thumb when the scan found one; only a blank or fallback thumb leads
        /// to a poster download. An OMDb poster of 'N/A' means there is none. The file is named
        /// after the IMDb id, or the MD5 of the title when there is no id. It is downloaded only if
        /// not already on disk, so an existing file is never refreshed. Any failure returns an
        /// empty string.
        /// </summary>
        private string ResolveMovieArtPath(HttpClient client, OmdbMovieResponse metadata, MovieScanItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Thumb) &&
                !string.Equals(item.Thumb, FallbackFor("movies"), StringComparison.OrdinalIgnoreCase))
            {
                return item.Thumb;
            }

            if (string.IsNullOrWhiteSpace(metadata?.Poster) || string.Equals(metadata.Poster, "N/A", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            try
            {
                // The extension is taken from the URL path, which excludes any query string, and
                // defaults to '.jpg'.
                var ext = Path.GetExtension(new Uri(metadata.Poster).AbsolutePath);
                if (string.IsNullOrWhiteSpace(ext))
                {
                    ext = ".jpg";
                }

                var movieArtRoot = Path.Combine(_artRoot, "movies");
                Directory.CreateDirectory(movieArtRoot);
                var fileName = "movie-" + (!string.IsNullOrWhiteSpace(metadata.ImdbId) ? metadata.ImdbId : ComputeMd5((metadata.Title ?? item.Title ?? "").ToLowerInvariant())) + ext.ToLowerInvariant();
                var targetPath = Path.Combine(movieArtRoot, fileName);

                if (!File.Exists(targetPath))
                {
                    // Blocks on the async calls because the whole scan runs synchronously.
                    using (var response = client.GetAsync(metadata.Poster).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return "";
                        }

                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var output = File.Create(targetPath))
                        {
                            stream.CopyTo(output);
                        }
                    }
                }

                return "/MediaCenter/images/art/movies/" + fileName.Replace("\\", "/");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds an OMDb title query, adding the year only when one is given. Returns the parsed
        /// response with its raw JSON attached, or null for an empty body, a Response field other
        /// than 'True', or a parse error. HTTP failures and timeouts are not caught here, so the
        /// caller can tell an outage from a miss.
        /// </summary>
        private static OmdbMovieResponse TryFetchMovieMetadata(HttpClient client, string apiKey, string title, string year)
        {
            try
            {
                // MEDIACENTER_OMDB_URL points the lookups at another base address, such as a local stand-in.
                var baseUrl = Environment.GetEnvironmentVariable("MEDIACENTER_OMDB_URL");
                // Both the key and the trimmed title are URL-escaped before being appended.
                var url = (string.IsNullOrWhiteSpace(baseUrl) ? "https://www.omdbapi.com/" : baseUrl) + "?apikey=" + Uri.EscapeDataString(apiKey) +
                          "&type=movie&plot=short&t=" + Uri.EscapeDataString((title ?? "").Trim());

                if (!string.IsNullOrWhiteSpace(year))
                {
                    url += "&y=" + Uri.EscapeDataString(year);
                }

                // GetStringAsync throws HttpRequestException for a non-success status code, and
                // that exception passes the filter below to the caller.
                var json = client.GetStringAsync(url).GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                var serializer = new DataContractJsonSerializer(typeof(OmdbMovieResponse));
                using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                {
                    var result = serializer.ReadObject(stream) as OmdbMovieResponse;
                    if (result == null || !string.Equals(result.Response, "True", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    result.RawJson = json;
                    return result;
                }
            }
            catch (Exception ex) when (!(ex is HttpRequestException || ex is TaskCanceledException))
            {
                return null;
            }
        }

        /// <summary>
        /// Strips release tags and pulls a year off a display title. Examples: 'The Matrix (1999)'
        /// gives 'The Matrix' and '1999'; 'Heat 1995' gives 'Heat' and '1995'; 'Alien CAM' gives
        /// 'Alien' with no year. Years outside 1900 to 2100 stay in the title.
        /// </summary>
        private static MovieLookup ParseMovieLookup(string title)
        {
            var working = (title ?? "").Trim();
            var year = "";

            // Removes a trailing CAM word, then trims the listed punctuation and spaces.
            working = Regex.Replace(working, @"\bCAM$", "", RegexOptions.IgnoreCase).Trim(' ', '-', '_', '.', '[', ']');
            // Removes a trailing ' (DVD)' or ' (CAM)' tag.
            working = Regex.Replace(working, @"\s+\((?:DVD|CAM)\)$", "", RegexOptions.IgnoreCase).Trim();

            if (working.Length >= 6 && working.EndsWith(")"))
            {
                var open = working.LastIndexOf('(');
                if (open >= 0)
                {
                    // Takes the text between the last '(' and the closing ')'; only exactly four
                    // digits within the range count as a year.
                    var candidate = working.Substring(open + 1, working.Length - open - 2).Trim();
                    int parsed;
                    if (candidate.Length == 4 && int.TryParse(candidate, out parsed) && parsed >= 1900 && parsed <= 2100)
                    {
                        year = candidate;
                        working = working.Substring(0, open).Trim();
                    }
                }
            }

            // A bare trailing year needs a title longer than five characters, so a title that is
            // only four digits, such as '1917', is kept as the title.
            if (string.IsNullOrWhiteSpace(year) && working.Length > 5)
            {
                var tail = working.Substring(working.Length - 4);
                int tailYear;
                if (int.TryParse(tail, out tailYear) && tailYear >= 1900 && tailYear <= 2100)
                {
                    year = tail;
                    working = working.Substring(0, working.Length - 4).Trim(' ', '-', '_');
                }
            }

            // A CAM tag can sit before the year, as in 'Alien CAM 1979', so it is stripped again
            // once the year is gone.
            working = Regex.Replace(working, @"\bCAM$", "", RegexOptions.IgnoreCase).Trim(' ', '-', '_', '.');

            return new MovieLookup
            {
                Title = working,
                Year = year
            };
        }

        /// <summary>
        /// Returns '[]' for blank input, or for input made only of commas and spaces.
        /// </summary>
        private static string SplitGenres(string rawGenre)
        {
            if (string.IsNullOrWhiteSpace(rawGenre))
            {
                return "[]";
            }

            var genres = rawGenre.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();

            if (genres.Length == 0)
            {
                return "[]";
            }

            return "[\"" + string.Join("\",\"", genres.Select(EscapeJson)) + "\"]";
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the backslashes added for quotes are not
        /// doubled.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Runs one statement on its own command. Null parameter values are bound as empty strings,
        /// not NULL.
        /// </summary>
        private static void Execute(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var param in parameters)
                {
                    cmd.Parameters.AddWithValue(param.Item1, param.Item2 ?? "");
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Works like the overload above but enlists the command in the transaction.
        /// Microsoft.Data.Sqlite rejects a command that omits the connection's active transaction,
        /// so statements inside ScanSection's transaction must use this overload.
        /// </summary>
        private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql, params (string, object)[] parameters)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = sql;
                foreach (var param in parameters)
                {
                    cmd.Parameters.AddWithValue(param.Item1, param.Item2 ?? "");
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Appends a line stamped with local time. Any write error is swallowed, so logging can
        /// never abort a scan.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                File.AppendAllText(_logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the whole status file with the current phase message.
        /// </summary>
        private void UpdateStatus(string message)
        {
            try
            {
                File.WriteAllText(_statusPath, message ?? "");
            }
            catch
            {
            }
        }

        private void ClearStatus()
        {
            try
            {
                // Empties the file rather than deleting it.
                File.WriteAllText(_statusPath, "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Snapshot of one movies row, taken before the network lookups. Null columns are read as
        /// empty strings.
        /// </summary>
        private sealed class MovieScanItem
        {
            public string Path { get; set; }
            public string Title { get; set; }
            public string Thumb { get; set; }
        }

        /// <summary>
        /// Result of ParseMovieLookup; Year is empty when no year was found.
        /// </summary>
        private sealed class MovieLookup
        {
            public string Title { get; set; }
            public string Year { get; set; }
        }

        /// <summary>
        /// Shape of an OMDb reply for DataContractJsonSerializer. Member names match the JSON keys
        /// exactly, including the lower-case 'imdbID'.
        /// </summary>
        [DataContract]
        private sealed class OmdbMovieResponse
        {
            [DataMember(Name = "Title")]
            public string Title { get; set; }

            [DataMember(Name = "Year")]
            public string Year { get; set; }

            [DataMember(Name = "Genre")]
            public string Genre { get; set; }

            [DataMember(Name = "Plot")]
            public string Plot { get; set; }

            [DataMember(Name = "Poster")]
            public string Poster { get; set; }

            [DataMember(Name = "imdbID")]
            public string ImdbId { get; set; }

            /// <summary>
            /// Holds the text 'True' or 'False', not a boolean.
            /// </summary>
            [DataMember(Name = "Response")]
            public string Response { get; set; }

            /// <summary>
            /// Not a data member, so deserialization leaves it null; TryFetchMovieMetadata fills it
            /// with the raw reply text.
            /// </summary>
            public string RawJson { get; set; }
        }
    }
}
