/*
 * Runs the built host as a separate process inside a throwaway project root and checks its console
 * commands end to end: the bare run, scan, list, browse and search, and where art and photo
 * thumbnails end up under images/. Most tests add the shared library and scan it first, then read
 * the JSON that a later command prints, so those assertions depend on the earlier scan having
 * filled the database. Expected paths use backslashes, so these expectations hold on Windows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace MediaCenter.Host.Tests;

public class HostCommandTests
{
    [Fact]
    public void NoArguments_PrintsPathsAndUsage_AndCreatesDataAndImageFolders()
    {
        // Even with no command the host sets up the root: the database under data/, one art folder
        // for each of four sections, and the photo thumbnail cache.
        using var root = new HostRoot();

        HostRun run = root.Run();

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Project Root: " + root.Root, run.StdOut);
        Assert.Contains("Database Path: " + Path.Combine(root.Root, "data", "modern_media_db.sqlite"), run.StdOut);
        Assert.Contains("MediaCenter.Host.exe search query 24", run.StdOut);
        Assert.True(File.Exists(Path.Combine(root.Root, "data", "modern_media_db.sqlite")));
        foreach (string section in new[] { "movies", "tv", "music", "audiobooks" })
        {
            Assert.True(Directory.Exists(Path.Combine(root.Root, "images", "art", section)));
        }

        Assert.True(Directory.Exists(Path.Combine(root.Root, "images", "photos", "cache")));
    }

    [Fact]
    public void Scan_AllCountsEverySection_OneSectionScansOnlyIt_UnknownSectionFails()
    {
        using var root = new HostRoot().WithLibrary();

        // Scanning one section still prints a count for every section, with the others at zero,
        // but it prints collection counts only for the scanned section.
        HostRun one = root.Run("scan", "tv");
        Assert.Equal(0, one.ExitCode);
        Assert.Contains("Scanning tv...", one.StdOut);
        // Three episodes: E01 and E02 under Show One and E1 under Loose Show; still.png is not
        // counted.
        Assert.Contains("  tv: 3", one.StdOut);
        Assert.Contains("  movies: 0", one.StdOut);
        Assert.Contains("    tv:shows: 2", one.StdOut);
        Assert.DoesNotContain("music:artists", one.StdOut);

        HostRun all = root.Run("scan", "all");
        Assert.Equal(0, all.ExitCode);
        // Movies count 3 because notes.txt is left out. music:albums is 3 because the track lying
        // directly in the artist folder forms a Singles album beside Blue Album and First.
        foreach (string line in new[] { "  movies: 3", "  tv: 3", "  music: 3", "  audiobooks: 2", "  photos: 1",
                     "    audiobooks:authors: 1", "    audiobooks:books: 1", "    music:albums: 3", "    music:artists: 2", "    tv:seasons: 2" })
        {
            // Matching up to the newline makes each line match whole, so '  tv: 3' cannot pass by
            // matching the start of '  tv: 30'.
            Assert.Contains(line + Environment.NewLine, all.StdOut);
        }

        HostRun unknown = root.Run("scan", "nosuch");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("Unknown section: nosuch", unknown.StdErr);
    }

    [Fact]
    public void List_OrdersByTitle_AndMakesThumbsAbsoluteUnderTheRoot()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("scan", "movies");

        HostRun run = root.Run("list", "movies");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(3, run.Json.GetProperty("total").GetInt32());
        // Heat (1995) keeps its year in its title, and the lowercase 'zebra' sorts last.
        Assert.Equal(new[] { "Blue Velvet", "Heat (1995)", "zebra" }, run.Titles());
        // Index 2 is zebra, which has no art, so its thumb is the fallback image, given as a full
        // path under the root's images folder.
        string thumb = run.Json.GetProperty("items")[2].GetProperty("thumb").GetString();
        Assert.Equal(Path.Combine(root.Root, "images") + "\\fallback\\DVD.jpg", thumb);
    }

    [Fact]
    public void Browse_WalksMusicTvAndAudiobookLevels_AndKeepsMoviesAndPhotosFlat()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("scan", "all");

        // Music opens at the artist level, and each item names the level its children are at,
        // which becomes the level argument of the next browse.
        HostRun artists = root.Run("browse", "music");
        Assert.Equal("artists", artists.Json.GetProperty("level").GetString());
        Assert.Equal(new[] { "Alpha", "Blue Band" }, artists.Titles());
        Assert.Equal("albums", artists.Json.GetProperty("items")[0].GetProperty("child_level").GetString());
        // Keys are passed URL-escaped. %20 is a space and %1F is the unit separator that joins
        // artist and album, so 'Blue Band%1FSingles' names the album made from the loose track.
        Assert.Equal(new[] { "Blue Album", "Singles" }, root.Run("browse", "music", "albums", "Blue%20Band").Titles());
        Assert.Equal(new[] { "Loose Track" }, root.Run("browse", "music", "items", "Blue%20Band%1FSingles").Titles());
        Assert.Equal(new[] { "01 Blue Song" }, root.Run("browse", "music", "items", "Blue%20Band%1FBlue%20Album").Titles());

        Assert.Equal(new[] { "Loose Show", "Show One" }, root.Run("browse", "tv").Titles());
        Assert.Equal(new[] { "Season 1" }, root.Run("browse", "tv", "seasons", "Show%20One").Titles());
        Assert.Equal(new[] { "E01", "E02" }, root.Run("browse", "tv", "items", "Show%20One%1FSeason%201").Titles());

        Assert.Equal(new[] { "Author A" }, root.Run("browse", "audiobooks").Titles());
        HostRun chapters = root.Run("browse", "audiobooks", "items", "Author%20A%1FBook%20One");
        Assert.Equal(new[] { "ch1", "ch2" }, chapters.Titles());
        // The reply's parent_key is unescaped and holds the raw U+001F between author and book.
        Assert.Equal("Author A\u001FBook One", chapters.Json.GetProperty("parent_key").GetString());

        // Movies have no levels, so the level and key given here are ignored and all three movies
        // come back as items. Photos likewise ignore 'seasons' and are titled by file name without
        // extension.
        HostRun movies = root.Run("browse", "movies", "albums", "anything");
        Assert.Equal("items", movies.Json.GetProperty("level").GetString());
        Assert.Equal(3, movies.Json.GetProperty("total").GetInt32());
        Assert.Equal(new[] { "beach" }, root.Run("browse", "photos", "seasons").Titles());
    }

    [Fact]
    public void Search_PutsCollectionsBeforeItems_HonoursTheLimit_AndIgnoresABlankTerm()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("scan", "all");

        HostRun run = root.Run("search", "blue");
        var results = run.Json.GetProperty("results").EnumerateArray()
            .Select(r => r.GetProperty("section").GetString() + ":" + r.GetProperty("item").GetProperty("item_type").GetString() + ":" + r.GetProperty("item").GetProperty("title").GetString())
            .ToArray();
        // Results are grouped by section, and within music the matching artist and albums
        // (collections) come before the matching track.
        Assert.Equal(new[] { "movies:item:Blue Velvet", "music:collection:Blue Album", "music:collection:Blue Band", "music:collection:Singles", "music:item:01 Blue Song" }, results);

        // The song at index 4 names its album both as a key and as a header title, and the escaped
        // key can be fed straight back into browse.
        JsonElement song = run.Json.GetProperty("results")[4];
        string album = song.GetProperty("parent_key").GetString();
        Assert.Equal("Blue Band\u001FBlue Album", album);
        Assert.Equal("Blue Album", song.GetProperty("header_title").GetString());
        Assert.Equal(new[] { "01 Blue Song" }, root.Run("browse", "music", "items", Uri.EscapeDataString(album)).Titles());

        // A limit of 2 cuts the five results to two, and 0 returns all five. '%20' unescapes to a
        // blank term, which yields nothing.
        Assert.Equal(2, root.Run("search", "blue", "2").Json.GetProperty("total").GetInt32());
        Assert.Equal(5, root.Run("search", "blue", "0").Json.GetProperty("total").GetInt32());
        Assert.Equal(0, root.Run("search", "%20").Json.GetProperty("total").GetInt32());
    }

    [Fact]
    public void Photos_GetAJpegThumbnailThatFitsInside480By320()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("scan", "photos");

        string thumb = root.Run("list", "photos").Json.GetProperty("items")[0].GetProperty("thumb").GetString();

        string cached = Directory.GetFiles(Path.Combine(root.Root, "images", "photos", "cache")).Single();
        Assert.EndsWith("\\photos\\cache\\" + Path.GetFileName(cached), thumb);
        using var image = Image.FromFile(cached);
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
        // Fitting 1200x600 inside 480x320 uses the smaller ratio, 0.4 for width against 0.53 for
        // height, on both sides, giving 480x240 and keeping 2:1.
        Assert.Equal(new Size(480, 240), image.Size);
    }

    [Fact]
    public void Art_APosterBesideAMovieBecomesItsThumb_AndATvFolderPicksItsLooseImage()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("scan", "all");

        // Index 1 is Heat, whose folder holds poster.jpg. The poster is copied into art/movies
        // under a movies- prefixed name and becomes the thumb.
        string heat = root.Run("list", "movies").Json.GetProperty("items")[1].GetProperty("thumb").GetString();
        string poster = Directory.GetFiles(Path.Combine(root.Root, "images", "art", "movies")).Single();
        Assert.StartsWith("movies-", Path.GetFileName(poster));
        Assert.EndsWith("\\art\\movies\\" + Path.GetFileName(poster), heat);

        // Loose Show sorts first and takes still.png from its season folder. Show One has no image
        // and falls back to TV.jpg, so art/tv holds a single file.
        var shows = root.Run("browse", "tv").Json.GetProperty("items");
        Assert.EndsWith(".png", shows[0].GetProperty("thumb").GetString());
        Assert.EndsWith("\\fallback\\TV.jpg", shows[1].GetProperty("thumb").GetString());
        Assert.Single(Directory.GetFiles(Path.Combine(root.Root, "images", "art", "tv")));
    }

    [Fact]
    public void Commands_IgnoreCase_RejectUnknownSections_AndARescanDropsRemovedFiles()
    {
        using var root = new HostRoot().WithLibrary();
        root.Run("SCAN", "Movies");
        Assert.Equal(3, root.Run("List", "MOVIES").Json.GetProperty("total").GetInt32());

        HostRun unknown = root.Run("list", "nosuch");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("Unknown section: nosuch", unknown.StdErr);

        // Rescanning after the delete removes the movie, so list shows only the two files left.
        File.Delete(Path.Combine(root.Media, "movies", "zebra.mp4"));
        root.Run("scan", "movies");
        Assert.Equal(new[] { "Blue Velvet", "Heat (1995)" }, root.Run("list", "movies").Titles());
    }

    [Fact]
    public void MissingRoots_AreSkipped_AndAHostWithNoProjectRootFails()
    {
        using var root = new HostRoot().WithLibrary();
        // The config now lists tv alone, and its folder is deleted next, so scan all meets only
        // that missing root.
        root.WriteConfig("", "tv");
        Directory.Delete(Path.Combine(root.Media, "tv"), true);

        HostRun scan = root.Run("scan", "all");
        Assert.Equal(0, scan.ExitCode);
        // A missing root is not an error: the count is zero, the exit code stays 0, and the reason
        // goes to data/scan.log.
        Assert.Contains("  tv: 0", scan.StdOut);
        Assert.Contains("Skipping tv because root is missing", File.ReadAllText(Path.Combine(root.Root, "data", "scan.log")));

        // This root has Host/ only, with no config.json, images/ or sounds/, so the host reports
        // that it cannot find the project root and exits with 1.
        using var lost = new HostRoot(projectRoot: false);
        HostRun run = lost.Run("list", "movies");
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Unable to locate MediaCenter project root", run.StdErr);
    }
}
