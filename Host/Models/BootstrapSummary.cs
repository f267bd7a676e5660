/*
 * Carries five path strings: the project root and the config file, database, art folder and photo
 * cache locations.
 */
namespace MediaCenter.Host.Models
{
    public class BootstrapSummary
    {
        public string ProjectRoot { get; set; }
        public string ConfigPath { get; set; }
        public string DatabasePath { get; set; }
        public string ArtRoot { get; set; }
        public string PhotoCacheRoot { get; set; }
    }
}
