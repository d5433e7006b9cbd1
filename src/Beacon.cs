using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using ProtoBuf;

namespace XL5Dash
{
    /// <summary>
    /// Tracks devices heard on the beacon port and sends its own text beacon. A device stays in
    /// Devices once heard; nothing here removes it.
    /// </summary>
    internal class Beacon
    {
        #region Variables

        /// <summary>
        /// The same port is used to bind the receive socket and as the destination of every beacon
        /// we send.
        /// </summary>
        private const int ZBEACON_PORT = 9991;
        /// <summary>
        /// This is in seconds. It is only checked when UpdateDevices is called, so real spacing
        /// also depends on how often the caller polls.
        /// </summary>
        private const int BROADCAST_BEACON_INTERVAL = 3;

        private Dictionary<string, DeviceInfo> mDevices = new Dictionary<string, DeviceInfo>();

        // NetworkInterface[] does not detect interfaces connected after calling GetAllNetworkInterfaces(), even
        // if all references are set to null (so they can be re-created). So we use Microsoft's NetworkChange
        // to detect network changes ourselves.
        private NetworkInterface[] mNetworks;

        private Socket mSocketReceive;
        private Socket mSocketTransmit;

        /// <summary>
        /// This is parsed once at construction. A malformed setting makes IPAddress.Parse throw, so
        /// the Beacon cannot be created.
        /// </summary>
        private EndPoint mDirectConnectEP = new IPEndPoint(IPAddress.Parse(Properties.Settings.Default.DirectConnectAddress), ZBEACON_PORT);
        private DateTime mBroadcastBeaconSentTime;
        /// <summary>
        /// A random GUID per instance goes into our beacons. Packets carrying it back are dropped
        /// as our own.
        /// </summary>
        private readonly string mGuid = Guid.NewGuid().ToString();

        // Class used to serialize a single beacon new instrument discovery packet
        [ProtoContract]
        private class DeviceBeacon
        {
            /// <summary>
            /// protobuf-net runs this constructor and then sets only the fields present in the
            /// packet, so absent fields keep these defaults. The empty Guid never matches mGuid.
            /// </summary>
            public DeviceBeacon()
            {
                ProductType = "XRF";
                ProductName = "XL5";
                Guid = "";
            }

            /// <summary>
            /// Packets whose RequestNumber is 0 are discarded in ProcessBeaconPacket.
            /// </summary>
            [ProtoMember(1)]
            public int RequestNumber { get; set; }

            [ProtoMember(2)]
            public string DeviceName { get; set; }

            [ProtoMember(3)]
            public int Caps { get; set; }

            [ProtoMember(4)]
            public int Status { get; set; }

            [ProtoMember(5)]
            public int ZmqPort { get; set; }

            [ProtoMember(6)]
            public int ProtocolVersion { get; set; }

            [ProtoMember(7)]
            public int ProtocolVersionOldest { get; set; }

            [ProtoMember(8)]
            public string SerialNumber { get; set; }

            [ProtoMember(9)]
            public string ProductType { get; set; }

            [ProtoMember(10)]
            public string ProductName { get; set; }

            [ProtoMember(11)]
            public string Guid { get; set; }
        }

        // Instrument information values

        public string BroadcastAppName = "SyncManager";
        public string BroadcastAppType = "SyncManager";
        public string BroadcastSerialNumber = "";
        public string BroadcastUsername = Environment.UserName;

        /// <summary>
        /// Broadcasting is on only while this file exists, and its content is ignored. It sits
        /// under the common app data path, so the setting is shared by all users of the machine.
        /// </summary>
        private static string BROADCAST_BEACON_FILE_NAME = Path.Combine(Application.CommonAppDataPath, "BroadcastBeacon.ini");

        // Products for which we listen to for network broadcast messages
        private Dictionary<string, bool> mAllowedProductNames = new Dictionary<string,bool>() { { "XL5", true }, { "Lazarus", true }, { "XL5-W", true }, { "recovery", true } };
        #endregion

        // Accessors

        // The devices discovered on the network
        public Dictionary<string, DeviceInfo> Devices
        {
            get { return mDevices; }
        }

        // Creates and open sockets for supported products
        public bool Open()
        {
            try
            {
                mSocketReceive = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                mSocketReceive.ExclusiveAddressUse = false;
                // ReuseAddress lets other sockets on this machine also bind the beacon port.
                mSocketReceive.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                mSocketReceive.Bind(new IPEndPoint(IPAddress.Any, ZBEACON_PORT));

                // The transmit socket is never bound, so the OS picks a local port on the first
                // SendTo. Replies to our broadcasts arrive there, which is why UpdateDevices also
                // reads this socket.
                mSocketTransmit = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                mSocketTransmit.EnableBroadcast = true;
            }
            catch
            {
                // Close copes with sockets that were never created, so a partial Open is undone.
                Close();

                // Sync Manager still works. Just not the auto-connect to instrument or network discovery.
                MessageBox.Show("Could not connect through Windows Firewall. System Failed.");

                return false;
            }

            return true;
        }

        // Closes sockets for supported products
        public void Close()
        {
            try
            {
                mSocketReceive.Close();
            }
            catch
            {
            }

            try
            {
                mSocketTransmit.Close();
            }
            catch
            {
            }
            
            // Removing a handler that was never added has no effect.
            NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

            mSocketReceive = null;
            mSocketTransmit = null;
            // A null list makes the next broadcast enumerate interfaces again and subscribe again.
            mNetworks = null;
        }

        // Main loop of this module
        public void UpdateDevices()
        {
            // Sends out broadcast beacon for us at intervals
            SendBroadcastBeacon();

            // Instruments send beacon packets when they power up
            while ((mSocketReceive != null) && (mSocketReceive.Available > 0))
            {
                // Each call reads one datagram, and the loop drains everything queued.
                ProcessBeaconPacket(mSocketReceive);
            }

            // Instruments respond to our broadcast packets
            while ((mSocketTransmit != null) && (mSocketTransmit.Available > 0))
            {
                ProcessBeaconPacket(mSocketTransmit);
            }
        }

        public static bool BroadcastBeacon
        {
            get
            {
                try
                {
                    return File.Exists(BROADCAST_BEACON_FILE_NAME);
                }
                catch
                {
                    return false;
                }
            }

            set
            {
                // The getter swallows IO errors and reports false, but exceptions from
                // WriteAllText or Delete propagate to the caller.
                if (value != BroadcastBeacon)
                {
                    if (value)
                    {
                        File.WriteAllText(BROADCAST_BEACON_FILE_NAME, "X");
                    }
                    else
                    {
                        File.Delete(BROADCAST_BEACON_FILE_NAME);
                    }
                }
            }
        }

        private void SendBroadcastBeacon()
        {
            if (mSocketReceive == null)
            {
                return;
            }

            // mBroadcastBeaconSentTime starts at DateTime.MinValue, so the first call always
            // passes this check.
            if ((DateTime.Now - mBroadcastBeaconSentTime).TotalSeconds < BROADCAST_BEACON_INTERVAL)
            {
                return;
            }

            // The timestamp is set before the enabled check, so the file is probed at most once
            // per interval even while broadcasting is off.
            mBroadcastBeaconSentTime = DateTime.Now;

            if (!BroadcastBeacon)
            {
                return;
            }

            try
            {
                // The direct-connect beacon always carries echo "0". Interface broadcasts are
                // numbered from 1 in enumeration order.
                mSocketTransmit.SendTo(GenerateBroadcastBeacon("0"), SocketFlags.None, mDirectConnectEP);
            }
            catch
            {
            }

            // Subscribing only here, alongside the first enumeration, keeps the handler from being
            // added twice.
            if (mNetworks == null)
            {
                mNetworks = NetworkInterface.GetAllNetworkInterfaces();
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            }

            int echo = 1;
            foreach (NetworkInterface networkInterface in mNetworks)
            {
                if (networkInterface.IsReceiveOnly)
                {
                    continue;
                }

                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation information in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (information.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    if (IPAddress.IsLoopback(information.Address))
                    {
                        continue;
                    }

                    long ip = BitConverter.ToUInt32(information.Address.GetAddressBytes(), 0);
                    long mask = BitConverter.ToUInt32(information.IPv4Mask.GetAddressBytes(), 0);
                    // ~mask also sets the upper 32 bits of the long.
                    long broadcast = (ip & mask) | ~mask;

                    // Masking to 32 bits is required, because the IPAddress(long) constructor
                    // throws for values above 0xFFFFFFFF.
                    IPEndPoint localEndPoint = new IPEndPoint(new IPAddress(broadcast & 0xFFFFFFFF), ZBEACON_PORT);
                    try
                    {
                        mSocketTransmit.SendTo(GenerateBroadcastBeacon((echo++).ToString()), SocketFlags.None, localEndPoint);
                    }
                    catch
                    {
                    }

                }
            }
        }

        /// <summary>
        /// This replaces the array reference. A foreach already running keeps iterating the array
        /// it started with.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            mNetworks = NetworkInterface.GetAllNetworkInterfaces();
        }

        private byte[] GenerateBroadcastBeacon(string echo)
        {
            // The "&\n" prefix is what ProcessBeaconPacket uses to tell text beacons from protobuf
            // ones. Each following line is KEY:value.
            return Encoding.UTF8.GetBytes("&\n" +
                "GUID:" + mGuid + "\n" +
                "PRODUCT_NAME:" + BroadcastAppName + "\n" +
                "PRODUCT_TYPE:" + BroadcastAppType + "\n" +
                "SERIAL_NUMBER:" + BroadcastSerialNumber + "\n" +
                "USER:" + BroadcastUsername + "\n" +
                "RESPOND_XL5:1\n" +
                "ECHO:" + echo + "\n");
        }

        private void ProcessBeaconPacket(Socket socket)
        {
            // Available can cover more than one queued datagram, so the text and protobuf parsing
            // below limits itself to the received byte count.
            byte[] buffer = new byte[socket.Available];
            EndPoint ep = new IPEndPoint(0, 0);

            int bytes = 0;
            try
            {
                bytes = socket.ReceiveFrom(buffer, ref ep);
            }
            catch
            {
                return;
            }

            // Two bytes or fewer cannot hold even the "&\n" marker plus any content.
            if (buffer.Length <= 2)
            {
                return;
            }
            if (bytes <= 2)
            {
                return;
            }

            Dictionary<string, string> deviceInfo = new Dictionary<string, string>();

            // Seeding these keys means the GUID and product name lookups below never throw, even
            // when a text beacon omits them.
            deviceInfo[DeviceInfo.SERIAL_NUMBER_KEY] = "";
            deviceInfo[DeviceInfo.PRODUCT_NAME_KEY] = "";
            deviceInfo[DeviceInfo.PRODUCT_TYPE_KEY] = "";
            deviceInfo[DeviceInfo.GUID_KEY] = "";

            bool inRecovery = false;

            // Our own beacons use this format too, so they are parsed here and then dropped by the
            // GUID check.
            if ((buffer[0] == '&') && (buffer[1] == '\n'))
            {
                string[] lines = Encoding.UTF8.GetString(buffer, 0, bytes).Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    int index = lines[i].IndexOf(':');
                    if (index >= 0)
                    {
                        // The line is split at the first colon only, so values may contain colons.
                        // Lines without a colon, such as "&", are skipped, and a repeated key
                        // keeps its last value.
                        deviceInfo[lines[i].Substring(0, index)] = lines[i].Substring(index + 1);
                    }
                }
            }
            else
            {
                // The recovery marker is matched case-insensitively at the start of the packet.
                if (Encoding.UTF8.GetString(buffer).ToLower().StartsWith("recovery"))
                {
                    deviceInfo[DeviceInfo.PRODUCT_NAME_KEY] = "recovery";
                    deviceInfo[DeviceInfo.SERIAL_NUMBER_KEY] = "?";
                    deviceInfo[DeviceInfo.PRODUCT_NAME_KEY] = "recovery";
                    inRecovery = true;
                }
                else
                {
                    DeviceBeacon beacon;
                    try
                    {
                        // Anything that is neither a text beacon nor recovery is tried as
                        // protobuf, and undecodable packets are dropped.
                        beacon = Serializer.Deserialize<DeviceBeacon>(new MemoryStream(buffer, 0, bytes));
                    }
                    catch
                    {
                        return;
                    }

                    if (beacon.RequestNumber == 0)
                    {
                        return;
                    }

                    deviceInfo[DeviceInfo.PRODUCT_NAME_KEY] = beacon.ProductName;
                    deviceInfo[DeviceInfo.SERIAL_NUMBER_KEY] = beacon.SerialNumber;
                    deviceInfo[DeviceInfo.PRODUCT_TYPE_KEY] = beacon.ProductType;
                    deviceInfo[DeviceInfo.DEVICE_NAME_KEY] = beacon.DeviceName;
                    deviceInfo[DeviceInfo.PROTOCOL_VERSION_KEY] = "" + beacon.ProtocolVersion;
                    deviceInfo[DeviceInfo.PROTOCOL_VERSION_OLDEST_KEY] = "" + beacon.ProtocolVersionOldest;
                    deviceInfo[DeviceInfo.GUID_KEY] = beacon.Guid;
                }
            }

            // This drops our own beacons received back through broadcast.
            if (deviceInfo[DeviceInfo.GUID_KEY] == mGuid)
            {
                return;
            }

            // Product names are matched exactly and case-sensitively against the allowed list.
            if (!mAllowedProductNames.ContainsKey(deviceInfo[DeviceInfo.PRODUCT_NAME_KEY]))
            {
                return;
            }

            string key = ((IPEndPoint)ep).Address.ToString() + " " + deviceInfo[DeviceInfo.PRODUCT_NAME_KEY];
            if (!mDevices.ContainsKey(key))
            {
                DeviceInfo device = new DeviceInfo();
                // The count before insertion gives indexes 0, 1, 2 in discovery order. Entries are
                // never removed here, so indexes stay unique.
                device.Index = mDevices.Count;
                mDevices[key] = device;
            }

            DeviceInfo info = mDevices[key];

            info.TimeReceived = DateTime.Now;
            info.IpAddress = (IPEndPoint)ep;

            // This merges into the existing entry. Keys from earlier packets that are absent from
            // this one are kept.
            foreach (var item in deviceInfo)
            {
                info[item.Key] = item.Value;
            }
            info.InRecovery = inRecovery;
        }
    }
}
