/*
 * Prepares a project root for use by creating the data and image folder tree, loading or writing a
 * default config file and creating the SQLite schema, then reports the paths it used. The
 * constructor builds its own config and database helpers. EnsureInitialized can be called again,
 * since existing folders and tables are left in place.
 */
using System.IO;
using MediaCenter.Host.Models;

namespace MediaCenter.Host.Services;

public class BootstrapService
{
    private readonly string _projectRoot;
    private readonly ConfigService _configService;
    private readonly DatabaseService _databaseService;

    public BootstrapService(string projectRoot)
    {
        _projectRoot = projectRoot;
        _configService = new ConfigService();
        _databaseService = new DatabaseService();
    }

    public BootstrapSummary EnsureInitialized()
    {
        string configPath = Path.Combine(_projectRoot, "config.json");
        string dataRoot = Path.Combine(_projectRoot, "data");
        string imagesRoot = Path.Combine(_projectRoot, "images");
        string artRoot = Path.Combine(imagesRoot, "art");
        string photoCacheRoot = Path.Combine(imagesRoot, "photos", "cache");
        string databasePath = Path.Combine(dataRoot, "modern_media_db.sqlite");

        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(artRoot);
        // Directory.CreateDirectory also creates missing parents and does nothing when a folder
        // exists, so these calls can run in any order.
        Directory.CreateDirectory(Path.Combine(artRoot, "movies"));
        Directory.CreateDirectory(Path.Combine(artRoot, "tv"));
        Directory.CreateDirectory(Path.Combine(artRoot, "music"));
        Directory.CreateDirectory(Path.Combine(artRoot, "audiobooks"));
        // This also creates the intermediate images/photos folder.
        Directory.CreateDirectory(photoCacheRoot);

        // The loaded config is discarded; this call only makes sure a readable config file exists.
        _configService.LoadOrCreate(configPath);
        _databaseService.EnsureInitialized(databasePath);

        // The summary carries paths only, not the config object or any open connection.
        return new BootstrapSummary
        {
            ProjectRoot = _projectRoot,
            ConfigPath = configPath,
            DatabasePath = databasePath,
            ArtRoot = artRoot,
            PhotoCacheRoot = photoCacheRoot
        };
    }
}
