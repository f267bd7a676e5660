/*
 * Loads AppConfig from a JSON file with DataContractJsonSerializer, or writes a default AppConfig
 * to that path and returns it.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using MediaCenter.Host.Models;

namespace MediaCenter.Host.Services;

public class ConfigService
{
    public AppConfig LoadOrCreate(string configPath)
    {
        if (File.Exists(configPath))
        {
            using FileStream stream = File.OpenRead(configPath);
            var serializer = new DataContractJsonSerializer(typeof(AppConfig));
            var config = serializer.ReadObject(stream) as AppConfig;
            // A null result means the content did not yield an AppConfig; control falls through
            // and the file is overwritten with defaults.
            if (config != null)
            {
                return config;
            }
        }

        // The read stream's using scope ended with the if block, so the file is already closed
        // before Save reopens it.
        var fresh = new AppConfig();
        Save(configPath, fresh);
        return fresh;
    }

    public void Save(string configPath, AppConfig config)
    {
        // A bare file name gives an empty directory, which is skipped.
        string? directory = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using FileStream stream = File.Create(configPath);
        // File.Create truncates any existing file, so the whole file is replaced.
        var serializer = new DataContractJsonSerializer(typeof(AppConfig));
        serializer.WriteObject(stream, config);
    }
}
