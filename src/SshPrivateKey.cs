using System.IO;

namespace XL5Dash
{
    internal static class SshPrivateKey
    {
        // The device's root key, embedded in the assembly as SshPrivateKey.key
        public static Stream GetSshPrivateKeyStream()
        {
            return typeof(SshPrivateKey).Assembly.GetManifestResourceStream("XL5Dash.SshPrivateKey.key");
        }
    }
}
