/*
 * Checks how a movie scan fills in metadata from an OMDb-style HTTP service that runs as a
 * separate local process. xUnit creates a new instance for each test, so every test gets its own
 * service, passes its URL to the host through the environment, and kills it in Dispose. Each test
 * builds a root with an API key and movie files, scans, and reads the stored fields back through
 * `list movies`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MediaCenter.Host.Tests;

/// <summary>
/// Runs `scan movies` against the OMDb stand-in in stubs/omdb, started on a free loopback port.
/// </summary>
public sealed class MovieMetadataTests : IDisposable
{
    private readonly Process _stub;
    private readonly Dictionary<string, string> _environment;

    public MovieMetadataTests()
    {
        // Binding port 0 lets the system pick a free loopback port. The probe is then released so
        // the service can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(HostRoot.BuildDir("OmdbStubBuildDir"), "OmdbStub.dll"));
        info.ArgumentList.Add(port.ToString());
        _stub = Process.Start(info);
        // Waits for the service's first output line, which it writes only after it has started
        // listening, so no scan runs before it can answer.
        _stub.StandardOutput.ReadLine();
        _environment = new Dictionary<string, string> { { "MEDIACENTER_OMDB_URL", "http://127.0.0.1:" + port + "/" } };
    }

    public void Dispose()
    {
        _stub.Kill();
        _stub.Dispose();
    }

    private static Dictionary<string, JsonElement> ListMovies(HostRoot root, HostRun scan)
    {
        Assert.Equal(0, scan.ExitCode);
        // The result is keyed by title, and ToDictionary throws if two movies share one.
        return root.Run("list", "movies").Json.GetProperty("items").EnumerateArray()
            .ToDictionary(i => i.GetProperty("title").GetString());
    }

    [Fact]
    public void ScanMovies_StoresOmdbMetadata_DownloadsMissingPosters_AndRecordsMisses()
    {
        using var root = new HostRoot("testkey");
        root.AddFile("movies/Heat (1995) (DVD).mkv");
        root.AddFile("movies/Alien (1980).mkv");
        root.AddFile("movies/Nothing Like It.mkv");
        root.AddFile("movies/Film/Film.mkv");
        root.AddImage("movies/Film/poster.jpg", 20, 30);

        var movies = ListMovies(root, root.Run(_environment, "scan", "movies"));

        // The name carries a year and a (DVD) tag, yet the lookup succeeds. The canonical title,
        // year, genres (stored as a JSON array string) and summary all come from the reply.
        JsonElement heat = movies["Heat (1995) (DVD)"];
        Assert.Equal("Heat", heat.GetProperty("canonical_title").GetString());
        Assert.Equal("1995", heat.GetProperty("year").GetString());
        Assert.Equal("[\"Crime\",\"Drama\"]", heat.GetProperty("genres_json").GetString());
        Assert.StartsWith("A group of professional bank robbers", heat.GetProperty("summary").GetString());
        // With no poster beside the file, the reply's poster is downloaded as
        // art/movies/movie-<imdbID>.jpg and becomes the thumb.
        Assert.True(File.Exists(Path.Combine(root.Root, "images", "art", "movies", "movie-tt0113277.jpg")));
        Assert.EndsWith("\\art\\movies\\movie-tt0113277.jpg", heat.GetProperty("thumb").GetString());

        // The stored year differs from the year in the file name, so it comes from the reply.
        Assert.Equal("1979", movies["Alien (1980)"].GetProperty("year").GetString());

        JsonElement film = movies["Film"];
        Assert.Equal("Drama", JsonSerializer.Deserialize<string[]>(film.GetProperty("genres_json").GetString()).Single());
        // A poster.jpg beside the movie wins, so the thumb stays the local movies- copy.
        Assert.Contains("\\art\\movies\\movies-", film.GetProperty("thumb").GetString());

        // A miss leaves the fields empty and records its reason in media_metadata. The row is
        // found by an entity_key that ends in the file name.
        JsonElement miss = movies["Nothing Like It"];
        Assert.Equal("", miss.GetProperty("canonical_title").GetString());
        Assert.Equal("", miss.GetProperty("summary").GetString());
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(root.Root, "data", "modern_media_db.sqlite"));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT last_error FROM media_metadata WHERE entity_key LIKE '%Nothing Like It.mkv'";
        Assert.Equal("OMDb lookup returned no match.", command.ExecuteScalar());

        // A rescan drops the metadata of a file that is gone.
        File.Delete(Path.Combine(root.Media, "movies", "Nothing Like It.mkv"));
        root.Run(_environment, "scan", "movies");
        Assert.Null(command.ExecuteScalar());

        // An unreachable service is not a miss: the movies keep what the last lookup stored.
        _stub.Kill();
        // Waiting for the exit ensures the port is closed before the rescan runs.
        _stub.WaitForExit();
        movies = ListMovies(root, root.Run(_environment, "scan", "movies"));
        Assert.Equal("Heat", movies["Heat (1995) (DVD)"].GetProperty("canonical_title").GetString());
    }

    [Fact]
    public void MovieNames_AreParsedIntoTitleAndYearBeforeTheLookup()
    {
        using var root = new HostRoot("testkey");
        // The names cover a bracketed year, a bare trailing year, a CAM tag with and without
        // brackets, and bracketed text that is not a year.
        foreach (string name in new[] { "Heat (1995)", "Alien 1979", "Film CAM 2020", "Alien (1979) (CAM)", "Heat (Directors Cut)" })
        {
            root.AddFile("movies/" + name + ".mkv");
        }

        var movies = ListMovies(root, root.Run(_environment, "scan", "movies"));

        Assert.Equal("Heat", movies["Heat (1995)"].GetProperty("canonical_title").GetString());
        Assert.Equal("Alien", movies["Alien 1979"].GetProperty("canonical_title").GetString());
        Assert.Equal("Film", movies["Film CAM 2020"].GetProperty("canonical_title").GetString());
        Assert.Equal("Alien", movies["Alien (1979) (CAM)"].GetProperty("canonical_title").GetString());
        // Stays empty because bracketed text that is neither a year nor a tag remains in the
        // searched title, so the lookup misses.
        Assert.Equal("", movies["Heat (Directors Cut)"].GetProperty("canonical_title").GetString());
    }

    [Fact]
    public void AnEmptyApiKey_SkipsTheLookups()
    {
        using var root = new HostRoot("");
        root.AddFile("movies/Heat (1995).mkv");

        var movies = ListMovies(root, root.Run(_environment, "scan", "movies"));

        // With an empty key no lookup happens even though the service is running. The fields stay
        // empty and the art/movies folder holds no downloaded poster.
        Assert.Equal("", movies["Heat (1995)"].GetProperty("canonical_title").GetString());
        Assert.Empty(Directory.GetFiles(Path.Combine(root.Root, "images", "art", "movies")));
    }
}
