using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace XL5Dash.Tests
{
    // Against the stand-in device's SSH port at 127.0.0.2, whose files lie in its device root
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own connection, closed
        /// in Dispose.
        /// </summary>
        private readonly ConnectionClass mConnection = new ConnectionClass();

        public ConnectionTests()
        {
            // LastError is the failure message, so a failed connection shows its reason.
            Assert.True(mConnection.MakeConnection("127.0.0.2"), mConnection.LastError);
        }

        public void Dispose()
        {
            mConnection.Close();
        }

        // A file of the device, as this machine sees it
        private static string DeviceFile(string path)
        {
            // The path must start with a slash, since it is appended to the root as it stands.
            return Path.Combine(Path.GetTempPath(), "xl5dash-device-127.0.0.2/root" + path);
        }

        [Fact]
        public void MakeConnectionReadsThePackage()
        {
            Assert.Equal(1234, mConnection.getRemoteManifestPackageBuild);
            Assert.Equal(ConnectionClass.DeviceType.Xl5, mConnection.GetDeviceType());
            Assert.Equal("emmc", mConnection.GetBootMode());
            Assert.Contains("release = 5.2.0-rc1", File.ReadAllText(DeviceFile("/brimerel/log/UpdaterLog.txt")));

            // Without the info no build is known
            ConnectionClass withoutInfo = new ConnectionClass();
            Assert.True(withoutInfo.MakeConnection("127.0.0.2", false), withoutInfo.LastError);
            Assert.Equal(0, withoutInfo.getRemoteManifestPackageBuild);
            withoutInfo.Close();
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
            // Emptying /factory first makes FirstTimeSetup create every file checked below.
            mConnection.RemoveDirectory("/factory/*");

            mConnection.FirstTimeSetup();

            Assert.Equal("device\n", File.ReadAllText(DeviceFile("/factory/INTERNAL_USE/calibration")));
            foreach (string file in new[] { "uImage", "initrd", "u-boot.imx" })
            {
                Assert.True(File.Exists(DeviceFile("/factory/" + file)), file);
            }
        }

        [Fact]
        public void QueriesReadTheDevice()
        {
            Assert.True(mConnection.FileExists("/brimerel/package_manifest"));
            Assert.Equal(new FileInfo(DeviceFile("/brimerel/package_manifest")).Length, mConnection.FileSize("/brimerel/package_manifest"));
            // Trim drops whitespace around the reported size.
            Assert.Equal("1G", mConnection.GetPartitionSize(2, "/dev/mmcblk0").Trim());
            Assert.Equal("/factory", mConnection.GetMountPoint("mmcblk0p3"));
            Assert.Equal("ROOTFS", mConnection.GetBlockName("mmcblk0p2"));
            Assert.NotEqual("0.0.0-Unknown", mConnection.GetOsVersion());
            Assert.Equal(File.ReadAllText(DeviceFile("/brimerel/package_manifest")), mConnection.ReadRemoteManifest());
            Assert.Equal("XL5\n", mConnection.RunCommand("echo XL5"));
        }

        [Fact]
        public void MissingFilesAndFailingCommandsAreReported()
        {
            Assert.False(mConnection.FileExists("/brimerel/missing"));
            // A missing file gives the string ERROR rather than an exception.
            Assert.Equal("ERROR", mConnection.ReadRemoteManifest("/brimerel/missing"));

            string error;
            // With false the command's failure gives empty output, and its error text comes back
            // through the out argument.
            Assert.Equal("", mConnection.RunCommand("cat /brimerel/missing", false, out error));
            Assert.Contains("/brimerel/missing", error);
        }

        // Makes a .tar.gz of one file and notes.txt on this machine
        private static string MakeArchive(string name, string text)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
            // WaitForExit makes sure tar has written the whole archive before it is uploaded.
            Process.Start(new ProcessStartInfo("tar", "-czf package.tar.gz notes.txt " + name) { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            return Path.Combine(folder, "package.tar.gz");
        }

        [Fact]
        public void UploadedArchiveIsExtracted()
        {
            // Earlier tests may already have logged extractions, so only the one extra line is
            // checked.
            int installed = File.Exists(DeviceFile("/brimerel/installedtar")) ? File.ReadAllLines(DeviceFile("/brimerel/installedtar")).Length : 0;
            mConnection.UploadFile(MakeArchive("update.txt", "new firmware"), "/tmp/package.tar.gz");

            // The exclude option keeps notes.txt out of /brimerel, checked below.
            Assert.True(mConnection.UntarFile("/tmp/package.tar.gz", "/brimerel", "--exclude=notes.txt", ""));
            Assert.Equal("new firmware", File.ReadAllText(DeviceFile("/brimerel/update.txt")));
            Assert.False(File.Exists(DeviceFile("/brimerel/notes.txt")));
            Assert.Equal(installed + 1, File.ReadAllLines(DeviceFile("/brimerel/installedtar")).Length);
        }

        [Fact]
        public void DamagedArchiveIsNotExtracted()
        {
            string archive = MakeArchive("damaged.txt", "damaged");
            // The archive is overwritten with six bytes that tar cannot extract.
            File.WriteAllBytes(archive, new byte[] { 0x1f, 0x8b, 0x08, 0x00, 0x01, 0x02 });
            mConnection.UploadFile(archive, "/tmp/damaged.tar.gz");

            Assert.False(mConnection.UntarFile("/tmp/damaged.tar.gz", "/brimerel", "", "damaged.txt"));
            // A failed extraction logs the archive path and the last argument to failedtar.
            Assert.Contains("/tmp/damaged.tar.gz damaged.txt", File.ReadAllText(DeviceFile("/brimerel/failedtar")));
        }

        [Fact]
        public void FileCallsLeaveTheFilesAsNamed()
        {
            mConnection.MakeDirectory("/brimerel/work/sub");
            mConnection.TouchFile("/brimerel/work/touched");
            mConnection.CopyFile("/brimerel/package_manifest", "/brimerel/work/copied");
            mConnection.CopyFile("/brimerel/package_manifest", "/brimerel/work/sub/deleted");
            mConnection.DeleteFile("/brimerel/work/sub/deleted");
            Assert.True(File.Exists(DeviceFile("/brimerel/work/touched")));
            Assert.Equal(File.ReadAllText(DeviceFile("/brimerel/package_manifest")), File.ReadAllText(DeviceFile("/brimerel/work/copied")));
            Assert.False(File.Exists(DeviceFile("/brimerel/work/sub/deleted")));
            // Removing the work folder leaves the device as it was for later tests.
            mConnection.RemoveDirectory("/brimerel/work");
            Assert.False(Directory.Exists(DeviceFile("/brimerel/work")));

            mConnection.FixCamarodLink();
            Assert.Equal("camarod\n", mConnection.RunCommand("/brimerel/usr/bin/camarod"));

            // What INTERNAL_USE has stays; what it lacks is copied
            mConnection.Process_INTERNAL_USE_TMP();
            Assert.Equal("device\n", File.ReadAllText(DeviceFile("/brimerel/INTERNAL_USE/calibration")));
            Assert.Equal("new\n", File.ReadAllText(DeviceFile("/brimerel/INTERNAL_USE/sub/settings")));

            mConnection.WriteLine("it's \"quoted\"");
            Assert.Contains("it's \"quoted\"\n", File.ReadAllText(DeviceFile("/brimerel/log/UpdaterLog.txt")));
        }

        [Fact]
        public void LcdCalibrationFileIsDeletedOnce()
        {
            // The file is created first so the first delete succeeds and the second finds it gone.
            mConnection.TouchFile("/config/pointercal");

            Assert.Equal("ok", mConnection.DeleteLcdCalibrationFile());
            Assert.StartsWith("Pointer calibration file does not exist", mConnection.DeleteLcdCalibrationFile());
        }

        [Fact]
        public void IpAddressScriptsReportTheirErrors()
        {
            Assert.Equal("ok", mConnection.SetIpAddress());
            Assert.Contains("static", File.ReadAllText(DeviceFile("/etc/network/interfaces")));
            Assert.Equal("ok", mConnection.RestoreIpAddress());
            Assert.Contains("dhcp", File.ReadAllText(DeviceFile("/etc/network/interfaces")));

            // interfaces.static is kept in /tmp and put back in finally, so the failing case does
            // not leave the device without it.
            mConnection.CopyFile("/etc/network/interfaces.static", "/tmp/interfaces.static");
            mConnection.DeleteFile("/etc/network/interfaces.static");
            try
            {
                Assert.Contains("interfaces.static", mConnection.SetIpAddress());
            }
            finally
            {
                mConnection.CopyFile("/tmp/interfaces.static", "/etc/network/interfaces.static");
            }
        }

        [Fact]
        public void UbootIsWrittenAndVerified()
        {
            mConnection.UploadFile(MakeArchive("u-boot", "u-boot image"), "/tmp/u-boot.img");
            int size = mConnection.FileSize("/tmp/u-boot.img");

            Assert.True(mConnection.updateUbootTo1GB("/tmp/u-boot.img", size));
            byte[] nor = File.ReadAllBytes(DeviceFile("/dev/mtd0"));
            // The image must sit at offset 0x400 of /dev/mtd0, that is after 1024 bytes.
            Assert.Equal(File.ReadAllBytes(DeviceFile("/tmp/u-boot.img")), new ArraySegment<byte>(nor, 0x400, size));
            // No .verify file is left behind once the write is checked.
            Assert.False(File.Exists(DeviceFile("/tmp/u-boot.img.verify")));

            // Less than the whole image read back does not match it
            Assert.False(mConnection.updateUbootTo1GB("/tmp/u-boot.img", size - 1));
        }

        [Fact]
        public void RebootReachesTheDevice()
        {
            // Reboots are counted first because earlier runs may have logged some.
            int reboots = File.Exists(DeviceFile("/var/log/reboot")) ? File.ReadAllLines(DeviceFile("/var/log/reboot")).Length : 0;

            mConnection.RebootDevice();

            Assert.Equal(reboots + 1, File.ReadAllLines(DeviceFile("/var/log/reboot")).Length);
        }
    }
}
