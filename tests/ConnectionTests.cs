using System;
using System.IO;
using Xunit;

namespace XL5Dash.Tests
{
    // Against the stand-in device's SSH port at 127.0.0.2, whose files lie in its device root
    public class ConnectionTests : IDisposable
    {
        private readonly ConnectionClass mConnection = new ConnectionClass();

        public ConnectionTests()
        {
            Assert.True(mConnection.MakeConnection("127.0.0.2"), mConnection.LastError);
        }

        public void Dispose()
        {
            mConnection.Close();
        }

        // A file of the device, as this machine sees it
        private static string DeviceFile(string path)
        {
            return Path.Combine(Path.GetTempPath(), "xl5dash-device-127.0.0.2/root" + path);
        }

        [Fact]
        public void MakeConnectionReadsThePackage()
        {
            Assert.Equal(1234, mConnection.getRemoteManifestPackageBuild);
            Assert.Equal(ConnectionClass.DeviceType.Xl5, mConnection.GetDeviceType());
            Assert.Equal("emmc", mConnection.GetBootMode());
            Assert.Contains("release = 5.2.0-rc1", File.ReadAllText(DeviceFile("/brimerel/log/UpdaterLog.txt")));
        }

        [Fact]
        public void MakeConnectionWithNoDeviceFails()
        {
            ConnectionClass connection = new ConnectionClass();

            Assert.False(connection.MakeConnection("127.0.0.9"));
            Assert.Contains("refused", connection.LastError);
        }

        [Fact]
        public void FirstTimeSetupFillsFactory()
        {
            mConnection.RemoveDirectory("/factory/*");

            mConnection.FirstTimeSetup();

            Assert.Equal("device\n", File.ReadAllText(DeviceFile("/factory/INTERNAL_USE/calibration")));
            foreach (string file in new[] { "uImage", "initrd", "u-boot.imx" })
            {
                Assert.True(File.Exists(DeviceFile("/factory/" + file)), file);
            }
        }
    }
}
