using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text.RegularExpressions;

namespace XL5Dash {
    /// <summary>
    /// Wraps SSH and SCP access to one device as root. Most writes are followed by "sync" so
    /// changes are flushed to storage before the next step or a reboot.
    /// </summary>
    public class ConnectionClass {
        private string mLastError = "";

        public enum ConnectionStateEnum {
            Undefined,
            Disconnected,
            Connecting,
            Failed,
            Connected
        }
        public enum DeviceType {
            Fusion,
            Xl5,
            Sentry,
            Libs,
            Unknown
        }

        public int DiskUsage {
            get {
                return 0;
            }
        }

        private string mCurrentRelease = "";
        private string mCurrentBuild = "";
        
        private string mUbootNorVersion = "";
        private string mUbootDiskVersion = "";

        public int getRemoteManifestPackageBuild {
            get { 
                // 0 when no build was read: connected without info, or no PackageBuild line
                int build;
                int.TryParse(mCurrentBuild, out build);
                return build;
            } 
        }

        public string LastError {
            get {
                return mLastError;
            }
        }
        
        public ScpClient ScpClient {
            get {
                return scpClient;
            }
        }
        ConnectionStateEnum state;

        const string ON_DEVICE_LOG_FILE = "/brimerel/log/UpdaterLog.txt";

        SshClient sshClient;
        ScpClient scpClient;
        SshCommand sshCommand;

        public ConnectionClass() {
            state = ConnectionStateEnum.Disconnected;
        }

        /// <summary>
        /// Each Dispose is guarded because the clients are null until MakeConnection runs, and
        /// sshCommand is null until a command result is stored.
        /// </summary>
        public void Close() {
            try {
                sshClient.Dispose();
            } catch {
            }
            try {
                scpClient.Dispose();
            } catch {
            }
            try {
                sshCommand.Dispose();
            } catch {
            }
        }

        /// <summary>
        /// Each call builds new clients over the previous ones. It returns false, with the
        /// exception text in LastError, on any failure, including a failure inside GetInfo.
        /// </summary>
        public bool MakeConnection(string ipAddress, bool getInfo = true) {
            PrivateKeyFile keyFile = new PrivateKeyFile(SshPrivateKey.GetSshPrivateKeyStream(), "");
            PrivateKeyAuthenticationMethod keyFileAuthMethod = new PrivateKeyAuthenticationMethod("root", new PrivateKeyFile[] { keyFile });
            ConnectionInfo connectionInfo = new ConnectionInfo(ipAddress, "root", keyFileAuthMethod);
            sshClient = new SshClient(connectionInfo);
            // The SCP client is only constructed here. UploadFile connects it per upload.
            scpClient = new ScpClient(connectionInfo);

            try {
                sshClient.Connect();

                // Retrieve device info
                if (getInfo)
                    GetInfo();

                // This is reached only after GetInfo succeeds, so a failure there marks the
                // connection Failed even though SSH is up.
                state = ConnectionStateEnum.Connected;
            } catch (SshAuthenticationException sae) {
                mLastError = sae.ToString();
                state = ConnectionStateEnum.Failed;
            } catch (System.Net.Sockets.SocketException se) {
                mLastError = se.ToString();
                state = ConnectionStateEnum.Failed;
            } catch (Exception e) {
                mLastError = e.ToString();
                state = ConnectionStateEnum.Failed;
            }

            if (state != ConnectionStateEnum.Connected) {
                return false;
            }
            return true;
        }

        public void WriteLine(string message) {
            Console.WriteLine(message);
            // Single-quote shell quoting: each ' becomes '\''. For example, it's becomes
            // 'it'\''s'.
            String quotedMessage = "'" + (message ?? "").Replace("'", "'\\''") + "'";
            try {
                // Failures are only reported to the console and never thrown.
                sshClient.RunCommand("echo " + quotedMessage + " >> " + ON_DEVICE_LOG_FILE);
            }
            catch(Exception) {
                Console.WriteLine("Failed to write out previous message over SSH");
            }
        }

        public void GetInfo() {
            // The log directory must exist before the first WriteLine, or the echo append fails.
            MakeDirectory("/brimerel/log");
            WriteLine("********** New Updater Connection Established @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " **********");

            string s = ReadRemoteManifest("/brimerel/package_manifest");

            // This matches lines such as "PackageBuild = 1234". Fields are not reset, so on a
            // failed match (including the "ERROR" result) earlier values remain.
            Match m = Regex.Match(s, @"PackageBuild = ([0-9]+)");
            if (m.Success) {
                mCurrentBuild = m.Groups[1].Value;
            }

            m = Regex.Match(s, @"release = ([A-Za-z0-9-().]+)");
            if (m.Success) {
                mCurrentRelease = m.Groups[1].Value;
            }

            WriteLine("Remote package_manifest ON DEVICE indicates PackageBuild = " + mCurrentBuild + " and release = " + mCurrentRelease);
            

            // Results keep their trailing newline because they are stored untrimmed.
            sshCommand = sshClient.RunCommand("dd if=/dev/mtd0 bs=1k count=300 | strings - | grep 'U-Boot 2'");
            mUbootNorVersion = sshCommand.Result;

            sshCommand = sshClient.RunCommand("strings /u-boot.imx | grep 'U-Boot 2' ");
            mUbootDiskVersion = sshCommand.Result;
        }

        public string DeleteLcdCalibrationFile() {
            sshCommand = sshClient.RunCommand("stat /config/pointercal 2>/dev/null | grep Blocks > /dev/null 2>&1");
            // Exit status 1 is grep finding no Blocks line. Other non-zero codes fall through to
            // rm.
            if (sshCommand.ExitStatus == 1) {
                return "Pointer calibration file does not exist. This probably means that someone has already deleted it.";
            }
            sshCommand = sshClient.RunCommand("rm /config/pointercal");
            sshClient.RunCommand("sync");
            return "ok";
        }

        public string RestoreIpAddress() {
            sshCommand = sshClient.RunCommand("/usr/bin/set_ip_address.sh restore");
            // Success is judged by empty stderr, not by exit status.
            if (sshCommand.Error.Length == 0) {
                sshClient.RunCommand("sync");
                return "ok";
            }
            return sshCommand.Error;
        }

        public string SetIpAddress() {
            sshCommand = sshClient.RunCommand("/usr/bin/set_ip_address.sh");
            if (sshCommand.Error.Length == 0) {
                sshClient.RunCommand("sync");
                return "ok";
            }
            return sshCommand.Error;
        }
        
        public bool UntarFile(string tarfile, string dir, string excludes, string fileName) {

            // excludes is passed verbatim as tar options, and fileName limits extraction to that
            // archive member.
            string cmd = "cd " + dir + "; tar " + excludes + " -x -z -f " + tarfile + " " + fileName;
            WriteLine("Extracting archive " + cmd);
            sshCommand = sshClient.RunCommand(cmd);
	        if(sshCommand.ExitStatus == 0) {
                WriteLine("Successfully extracted, now sync'ing");
                sshClient.RunCommand("echo `date` - " + tarfile + " " + fileName + " >> /brimerel/installedtar");
            }
            else {
                WriteLine("Error while extracting!  Aborting sync attempt.  Tar exit code: " + sshCommand.ExitStatus.ToString());
                sshClient.RunCommand("echo `date` - " + tarfile + " " + fileName + " >> /brimerel/failedtar");
                return false;
            }
            sshClient.RunCommand("sync");
            WriteLine("Done sync'ing!");
            return true;
        }

        public void CopyFile(string src, string dest) {
            sshClient.RunCommand("cp " + src + " " + dest);
            sshClient.RunCommand("sync");
        }

        public void TouchFile(string dest) {
            sshClient.RunCommand("touch " + dest);
            sshClient.RunCommand("sync");
        }

        public void Process_INTERNAL_USE_TMP() {
            string src = "/brimerel/INTERNAL_USE_TMP/*";
            string dest = "/brimerel/INTERNAL_USE/";
            // "yes n" answers every cp -i overwrite prompt with no, so existing files in
            // INTERNAL_USE are kept and only new ones are copied.
            string cmd = "yes n | cp -r -i " + src + " " + dest;
            WriteLine("Processing INTERNAL_USE_TMP by running command: " + cmd);
            sshClient.RunCommand(cmd);
            sshClient.RunCommand("sync");
        }

        public void UploadFile(string source, string destination) {
            // The SCP connection lives for one upload and is closed even when the upload throws.
            scpClient.Connect();
            try {
                scpClient.Upload(new FileInfo(source), destination);
            } finally {
                scpClient.Disconnect();
            }
            sshClient.RunCommand("sync");
        }

        public string RunCommand(string cmd) {
            string errorMessage;
            return RunCommand(cmd, true, out errorMessage);
        }

        public string RunCommand(string cmd, bool sync, out string error) {
            sshCommand = sshClient.RunCommand(cmd);
            if (sync) {
                // sshCommand is not reassigned here, so the returned result and error come from
                // cmd, not from sync.
                sshClient.RunCommand("sync");
            }
            error = sshCommand.Error;
            return sshCommand.Result;
        }

        public void RemoveDirectory(string dirpath) {
            sshClient.RunCommand("rm -rf " + dirpath);
            sshClient.RunCommand("sync");
        }

        public void MakeDirectory(string dirpath) {
            sshClient.RunCommand("mkdir -p " + dirpath);
            sshClient.RunCommand("sync");
        }

        public void DeleteFile(string filepath) {
            sshClient.RunCommand("rm -f " + filepath);
            sshClient.RunCommand("sync");
        }

        public void RebootDevice() {
            sshClient.RunCommand("reboot");
        }

        public void FixCamarodLink() {
            sshClient.RunCommand("ln -sf /usr/bin/camarod /brimerel/usr/bin/camarod");
            sshClient.RunCommand("sync");
        }

        public bool FileExists(string filename) {
            sshCommand = sshClient.RunCommand("stat " + filename + " > /dev/null 2>&1");
            // Only exit status 1 counts as missing. Any other failure is reported as existing.
            if (sshCommand.ExitStatus == 1) {
                return false;
            }
            return true;
        }

        public string GetBootMode() {
            sshCommand = sshClient.RunCommand("/usr/bin/bootMode");
            if (sshCommand.ExitStatus == 1) {
                return "unknown";
            }
            return sshCommand.Result.Trim();
        }

        public string GetPartitionSize(int part, string device) {
            // "--nr N:N" selects a single partition, and awk prints column 5 of the last row. The
            // result is returned untrimmed.
            sshCommand = sshClient.RunCommand("partx -r --nr " + part + ":" + part + " " + device + " | tail -n 1 | awk '{print $5}'");
            if (sshCommand.ExitStatus == 1) {
                return "0M";
            }
            return sshCommand.Result;
        }

        public string GetMountPoint(string device) {
            sshCommand = sshClient.RunCommand("lsblk | grep " + device + " | awk '{print $7}'");
            if (sshCommand.ExitStatus == 1) {
                return "?";
            }
            return sshCommand.Result.Trim();
        }

        public string GetBlockName(string device) {
            sshCommand = sshClient.RunCommand("blkid /dev/" + device + " | awk '{print $2}' | sed 's/LABEL=//' | tr -d '\"'");
            if (sshCommand.ExitStatus == 1) {
                return "?";
            }
            return sshCommand.Result.Trim();
        }

        public string ReadRemoteManifest(string path = "/brimerel/package_manifest") {
            sshCommand = sshClient.RunCommand("cat " + path);
            if (sshCommand.ExitStatus == 1) {
                return "ERROR";
            }
            return sshCommand.Result;
        }

        public bool updateUbootTo1GB(string fname, int size) {
            // This erases 1048576 bytes (1 MiB) of NOR starting at offset 0x400 (1024). The write
            // of size bytes runs only if the erase succeeded.
            sshCommand = sshClient.RunCommand("mtd_debug erase /dev/mtd0 0x400 1048576 && mtd_debug write /dev/mtd0 0x400 " + size + " " + fname);
            if (sshCommand.ExitStatus == 0) {
                WriteLine("Successfully erased and attempted to write " + size + " bytes from " + fname + " - Next:  verifying it");
                // The flash is read back into fname.verify and compared byte for byte. The .verify
                // file is left in place when they differ.
                sshClient.RunCommand("mtd_debug read /dev/mtd0 0x400 " + size + " " + fname + ".verify && sync");
                sshCommand = sshClient.RunCommand("cmp " + fname + " " + fname + ".verify > /dev/null 2>&1");
                if (sshCommand.ExitStatus == 0) {
                    WriteLine("u-boot verification success!");
                    DeleteFile(fname + ".verify");
                    return true;
                }
                else {
                    WriteLine("u-boot verification failed!!!  The device may be bricked next reboot!");
                    return false;
                }
            }
            else {
                WriteLine("We FAILED to erase the nor and write u-boot successfully... the device will be bricked next reboot!");
                return false;
            }
        }

        public DeviceType GetDeviceType() {
            // grep -o "cpuId=." captures a single character, so only 0 to 9 parse. The value maps
            // by enum order: 0 Fusion, 1 Xl5, 2 Sentry, 3 Libs, 4 Unknown. A digit above 4 gives a
            // DeviceType with no name.
            sshCommand = sshClient.RunCommand("cat /proc/cmdline | grep -o \"cpuId=.\" | sed 's/cpuId=//'");
            if (sshCommand.ExitStatus == 1) {
                return DeviceType.Unknown;
            }
            int devCmd;
            if(!int.TryParse(sshCommand.Result.Trim(), out devCmd)) {
                devCmd = (int)DeviceType.Unknown;
            }
            return (DeviceType)devCmd;
        }

        public string GetOsVersion() {
            sshCommand = sshClient.RunCommand("uname -r");
            if (sshCommand.ExitStatus == 1) {
                return "0.0.0-Unknown";
            }
            return sshCommand.Result.Trim();
        }

        public int FileSize(string filename) {
            sshCommand = sshClient.RunCommand("stat -c %s " + filename);
            if (sshCommand.ExitStatus == 1) {
                return -1;
            }
            // -1 is returned only for exit status 1. Non-numeric output makes int.Parse throw.
            return int.Parse(sshCommand.Result);
        }

        /***
         * Copies the INTERNAL_USE folder and the kernel, ramdisk and u-boot images to the /factory partition.
         * Note, it doesn't remove the source files.
         ***/ 
        public void FirstTimeSetup() {
            // Each copy runs only when its target is missing, so repeated setups leave existing
            // factory copies untouched.
            if (!FileExists("/factory/INTERNAL_USE")) {
                sshCommand = sshClient.RunCommand("cp -R /brimerel/INTERNAL_USE /factory");
            }

            if (!FileExists("/factory/uImage")) {
                sshCommand = sshClient.RunCommand("cp /uImage /factory");
            }
            if (!FileExists("/factory/initrd")){
                sshCommand = sshClient.RunCommand("cp /initrd /factory");
            }
            if (!FileExists("/factory/u-boot.imx")){
                sshCommand = sshClient.RunCommand("cp /u-boot.imx /factory");
            }
            sshCommand = sshClient.RunCommand("sync");
        }
    }
}
