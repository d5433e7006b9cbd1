using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XL5Dash.Tests
{
    public class BeaconTests
    {
        // Sends a packet to Beacon's port, then lets the Beacon read what arrived
        private static Beacon Receive(byte[] packet)
        {
            Beacon beacon = new Beacon();
            Assert.True(beacon.Open());
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 9991));
            }
            Thread.Sleep(200);
            beacon.UpdateDevices();
            beacon.Close();
            return beacon;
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
    }
}
