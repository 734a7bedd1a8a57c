// Stand-in for the host program: the AES encryption module, on the password-based AES of SharpAESCrypt.
namespace DynamicModule.Encryption
{
    public class AESEncryption : IDisposable
    {
        private readonly string m_passphrase;

        public AESEncryption(string passphrase, Dictionary<string, string> options) { m_passphrase = passphrase; }

        public void Encrypt(Stream input, Stream output) => SharpAESCrypt.SharpAESCrypt.Encrypt(m_passphrase, input, output);

        public void Decrypt(Stream input, Stream output) => SharpAESCrypt.SharpAESCrypt.Decrypt(m_passphrase, input, output);

        public Stream Decrypt(Stream input)
        {
            var output = new MemoryStream();
            Decrypt(input, output);
            output.Position = 0;
            return output;
        }

        public void Dispose() { }
    }
}

namespace Common.AutoUpdater
{
    public enum ReleaseType { Stable, Release }

    public class UpdateInfo
    {
        public string Version { get; set; }
    }

    /// <summary>No update server can be had here, so no update is ever found.</summary>
    public static class UpdaterManager
    {
        public static string INSTALLDIR => AppContext.BaseDirectory;
        public static string InstalledBaseDir => AppContext.BaseDirectory;
        public static Version TryParseVersion(string version) => Version.TryParse(version, out var v) ? v : null;
        public static UpdateInfo CheckForUpdate(ReleaseType channel, string version) => null;
    }
}
