using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ProtoBuf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XL5Dash.Tests
{
    /// <summary>
    /// Every test opens a Beacon on UDP port 9991, so the assembly turns off parallel test runs.
    /// </summary>
    public class BeaconTests
    {
        // Sends a packet to Beacon's port, then lets the Beacon read what arrived
        private static Beacon Receive(byte[] packet)
        {
            Beacon beacon = new Beacon();
            Assert.True(beacon.Open());
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Port 9991 is the one Beacon listens on; the sender's own port is left to the
                // system.
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 9991));
            }
            // The pause lets the datagram arrive before UpdateDevices reads what is waiting.
            Thread.Sleep(200);
            beacon.UpdateDevices();
            beacon.Close();
            return beacon;
        }

        // Reads beacons for up to four seconds, until the devices with these keys are heard
        private static Beacon Listen(params string[] keys)
        {
            Beacon beacon = new Beacon();
            Assert.True(beacon.Open());
            // 40 rounds of 100 ms give about four seconds; the loop stops early once every key is
            // listed.
            for (int i = 0; i < 40 && !Array.TrueForAll(keys, beacon.Devices.ContainsKey); i++)
            {
                beacon.UpdateDevices();
                Thread.Sleep(100);
            }
            beacon.Close();
            return beacon;
        }

        [ProtoContract]
        private class ProtobufBeacon
        {
            [ProtoMember(1)]
            public int RequestNumber { get; set; }

            [ProtoMember(10)]
            public string ProductName { get; set; }
        }

        private static byte[] TextBeacon(string productName, string serialNumber)
        {
            return Encoding.UTF8.GetBytes("&\nGUID:" + Guid.NewGuid() + "\nPRODUCT_NAME:" + productName +
                "\nPRODUCT_TYPE:XRF\nSERIAL_NUMBER:" + serialNumber + "\n");
        }

        [Fact]
        public void TextBeaconIsListed()
        {
            Beacon beacon = Receive(TextBeacon("XL5-W", "TB-100"));

            // Devices are keyed by sender address and product name.
            DeviceInfo device = beacon.Devices["127.0.0.1 XL5-W"];
            Assert.Equal("XL5-W", device.ProductName);
            Assert.Equal("TB-100", device.SerialNumber);
            Assert.False(device.InRecovery);
        }

        [Fact]
        public void ProductNotAllowedIsIgnored()
        {
            Beacon beacon = Receive(TextBeacon("Toaster", "TB-200"));

            Assert.False(beacon.Devices.ContainsKey("127.0.0.1 Toaster"));
        }
    
        [Fact]
        public void StandInsAreDiscoveredInEachFormat()
        {
            Beacon beacon = Listen("127.0.0.3 XL5", "127.0.0.4 recovery", "127.0.0.5 XL5");

            Assert.Equal("XL5-1001", beacon.Devices["127.0.0.3 XL5"].SerialNumber);
            Assert.True(beacon.Devices["127.0.0.4 recovery"].InRecovery);
            Assert.Equal("XL5-1001", beacon.Devices["127.0.0.5 XL5"].SerialNumber);
            // The stand-in at 127.0.0.2 only answers our own beacon
            Assert.False(beacon.Devices.ContainsKey("127.0.0.2 XL5"));
        }

        [Fact]
        public void BroadcastBeaconIsAnswered()
        {
            // Our beacon goes to the stand-in, not to the direct-connect default, and to the broadcast address
            // of the veth pair that tests/run.sh gives the namespace (10.9.0.0/24)
            Properties.Settings.Default["DirectConnectAddress"] = "127.0.0.2";
            using (UdpClient listener = new UdpClient())
            {
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Binding to the broadcast address catches the beacon this process broadcasts;
                // ReuseAddress lets it share the port with Beacon's socket.
                listener.Client.Bind(new IPEndPoint(IPAddress.Parse("10.9.0.255"), 9991));
                listener.Client.ReceiveTimeout = 2000;
                // BroadcastBeacon is static; the finally resets it so later tests do not send
                // broadcasts.
                Beacon.BroadcastBeacon = true;
                try
                {
                    Assert.True(Beacon.BroadcastBeacon);
                    Assert.True(Listen("127.0.0.2 XL5").Devices.ContainsKey("127.0.0.2 XL5"));
                }
                finally
                {
                    Beacon.BroadcastBeacon = false;
                }
                Assert.False(Beacon.BroadcastBeacon);

                IPEndPoint sender = null;
                // Receive waits at most the 2000 ms timeout and then throws, failing the test.
                string beacon = Encoding.UTF8.GetString(listener.Receive(ref sender));
                Assert.Contains("RESPOND_XL5:1\n", beacon);
                Assert.Contains("ECHO:1\n", beacon);
            }
        }

        [Fact]
        public void ShortPacketAndRequestNumberZeroAreIgnored()
        {
            MemoryStream stream = new MemoryStream();
            Serializer.Serialize(stream, new ProtobufBeacon { RequestNumber = 0, ProductName = "XL5" });
            Assert.False(Receive(stream.ToArray()).Devices.ContainsKey("127.0.0.1 XL5"));

            // Field 1 = 1: a beacon whose product name would default to XL5
            Assert.False(Receive(new byte[] { 0x08, 0x01 }).Devices.ContainsKey("127.0.0.1 XL5"));
        }
    }
}
