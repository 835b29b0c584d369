using RENNEDOR.Start.Properties;

namespace RENNEDOR.Start
{
    /// <summary>
    /// The server's version and build date, from the resources the build stamps.
    /// </summary>
    public static class VersionInfo
    {
        public static string VersionFull => "2.1.0." + Resources.CurrentCommit.Trim();

        public static string BuildDate => Resources.BuildDate.Trim();
    }
}
