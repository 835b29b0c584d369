/*
 * Settings read from the AppConfiguration section; the tile size is 512 unless configuration sets
 * it.
 */
namespace RENNEDOR.Start
{
    public class AppConfiguration
    {
        public string DropboxAccessToken { get; set; }
        public string DropboxAppKey { get; set; }
        public string DropboxSecret { get; set; }
        public int Tilesize { get; set; } = 512;
    }
}
