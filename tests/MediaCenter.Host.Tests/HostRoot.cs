/*
 * Each instance owns a fresh folder under the temp directory, so no two tests share a database,
 * config or media. Setup must come before Run: the config and media files are read by the host
 * process it starts. WriteConfig can be called again later to narrow the sections. HostRun turns
 * the captured stdout into JSON for the list, browse and search checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MediaCenter.Host.Tests;

/// <summary>
/// A temporary MediaCenter project root (config.json, images/, sounds/, Host/ holding a copy of the
/// built host) with media folders under media/, and a way to run the host there as a process.
/// </summary>
internal sealed class HostRoot : IDisposable
{
    public string Root { get; }
    public string Media => Path.Combine(Root, "media");
    public string HostDll => Path.Combine(Root, "Host", "MediaCenter.Host.dll");

    public HostRoot(string omdbApiKey = "", bool projectRoot = true)
    {
        // A new GUID per instance keeps tests apart inside the shared mctests folder.
        Root = Path.Combine(Path.GetTempPath(), "mctests", Guid.NewGuid().ToString("N"));
        // Host/ is copied even when there is no project root, so the host can still start and
        // report that it found none.
        CopyHost(BuildDir("HostBuildDir"), Path.Combine(Root, "Host"));
        if (projectRoot)
        {
            Directory.CreateDirectory(Path.Combine(Root, "images"));
            Directory.CreateDirectory(Path.Combine(Root, "sounds"));
            WriteConfig(omdbApiKey, "movies", "tv", "music", "audiobooks", "photos");
        }
    }

    /// <summary>
    /// Reads a build-output folder recorded as assembly metadata under the given key. Single throws
    /// if that key is missing or appears twice.
    /// </summary>
    public static string BuildDir(string name) =>
        typeof(HostRoot).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value;

    public void WriteConfig(string omdbApiKey, params string[] sections)
    {
        // Each listed section maps to its folder under media/, ending in the directory separator.
        // Sections left out are absent from media_paths.
        var paths = sections.ToDictionary(s => s, s => Path.Combine(Media, s) + Path.DirectorySeparatorChar);
        File.WriteAllText(Path.Combine(Root, "config.json"),
            JsonSerializer.Serialize(new Dictionary<string, object> { { "omdb_api_key", omdbApiKey }, { "media_paths", paths } }));
    }

    /// <summary>Creates a media file (any bytes; the scan looks at names only) under media/.</summary>
    public string AddFile(string relative)
    {
        string path = Path.Combine(Media, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "media");
        return path;
    }

    public string AddImage(string relative, int width, int height)
    {
        string path = Path.Combine(Media, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var bitmap = new Bitmap(width, height);
        // The extension picks the format: .png saves as PNG, and any other name as JPEG. The
        // bitmap is blank.
        bitmap.Save(path, path.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
        return path;
    }

    /// <summary>One small library in every section, shared by most tests.</summary>
    public HostRoot WithLibrary()
    {
        AddFile("movies/Heat (1995)/Heat (1995).mkv");
        AddImage("movies/Heat (1995)/poster.jpg", 40, 60);
        AddFile("movies/zebra.mp4");
        AddFile("movies/Blue Velvet.mkv");
        AddFile("movies/notes.txt");
        AddFile("music/Blue Band/Blue Album/01 Blue Song.mp3");
        AddFile("music/Blue Band/Loose Track.mp3");
        AddFile("music/Alpha/First/Track.flac");
        AddFile("tv/Show One/Season 1/E01.mkv");
        AddFile("tv/Show One/Season 1/E02.mkv");
        AddFile("tv/Loose Show/S1/E1.mp4");
        AddImage("tv/Loose Show/S1/still.png", 30, 20);
        AddFile("audiobooks/Author A/Book One/ch1.mp3");
        AddFile("audiobooks/Author A/Book One/ch2.m4b");
        AddImage("photos/Trip/beach.png", 1200, 600);
        return this;
    }

    public HostRun Run(params string[] args) => Run(null, args);

    public HostRun Run(IDictionary<string, string> environment, params string[] args)
    {
        // Output can only be captured with UseShellExecute off and both streams redirected.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(HostDll);
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        // Entries are set on top of the inherited environment, so a null dictionary leaves it as
        // it is.
        foreach (var pair in environment ?? new Dictionary<string, string>())
        {
            info.Environment[pair.Key] = pair.Value;
        }

        using Process process = Process.Start(info);
        // Both streams are drained concurrently before the wait, so a child that fills one pipe
        // cannot stall while the test waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // A run longer than two minutes is killed and reported as a timeout naming its arguments.
        if (!process.WaitForExit(120000))
        {
            process.Kill();
            throw new TimeoutException("host did not finish: " + string.Join(" ", args));
        }

        return new HostRun(process.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        try
        {
            // If deletion throws an IOException, for example because a file is still open, the
            // folder is left behind and the test does not fail.
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Copies the build output, leaving out native folders for other platforms.</summary>
    private static void CopyHost(string from, string to)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(from, file);
            string[] parts = relative.Split(Path.DirectorySeparatorChar);
            // Under runtimes/, only the unix folder and the folder for the current runtime
            // identifier are copied. With win-x64 running, for example, runtimes/linux-x64 is
            // skipped.
            if (parts[0] == "runtimes" && parts[1] != "unix" && parts[1] != RuntimeInformation.RuntimeIdentifier)
            {
                continue;
            }

            string target = Path.Combine(to, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }
}

internal sealed record HostRun(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Parses stdout again on every access, so output that is not JSON throws here.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(StdOut).RootElement;

    /// <summary>
    /// Collects the title of each element of the named top-level array, which is 'items' by
    /// default.
    /// </summary>
    public List<string> Titles(string array = "items") =>
        Json.GetProperty(array).EnumerateArray().Select(i => i.GetProperty("title").GetString()).ToList();
}
