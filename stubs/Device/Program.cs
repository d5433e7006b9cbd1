// Stand-in for the analyzer instrument: answers XL5Dash's requests on ZeroMQ port 5556 and sends its
// beacons on UDP port 9991, keeping the device's state in memory. It is not the instrument's software.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using ProtoBuf;
using XL5Dash;

namespace Device
{
    // The beacon an instrument sends in protobuf form, fields as XL5Dash's Beacon reads them
    [ProtoContract]
    public class DeviceBeacon
    {
        [ProtoMember(1)] public int RequestNumber { get; set; }
        [ProtoMember(2)] public string DeviceName { get; set; }
        [ProtoMember(3)] public int Caps { get; set; }
        [ProtoMember(4)] public int Status { get; set; }
        [ProtoMember(5)] public int ZmqPort { get; set; }
        [ProtoMember(6)] public int ProtocolVersion { get; set; }
        [ProtoMember(7)] public int ProtocolVersionOldest { get; set; }
        [ProtoMember(8)] public string SerialNumber { get; set; }
        [ProtoMember(9)] public string ProductType { get; set; }
        [ProtoMember(10)] public string ProductName { get; set; }
        [ProtoMember(11)] public string Guid { get; set; }
    }

    public static class Program
    {
        private static string mAddress = "127.0.0.2";
        private static string mTarget = "127.0.0.1";
        private static string mFormat = "text";
        private static string mProduct = "XL5";
        private static string mFactorySerial = "XL5-1001";
        private static string mError;

        private static readonly object mLock = new object();
        private static readonly string mGuid = Guid.NewGuid().ToString();
        private static string mSerial;
        private static string mMessage = "Ready";
        private static int mRequestNumber;

        public static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--address": mAddress = args[i + 1]; break;
                    case "--target": mTarget = args[i + 1]; break;
                    case "--beacon": mFormat = args[i + 1]; break;
                    case "--product": mProduct = args[i + 1]; break;
                    case "--serial": mFactorySerial = args[i + 1]; break;
                    case "--error": mError = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("Usage: Device [--address IP] [--target IP] [--beacon text|protobuf|recovery] " +
                            "[--product NAME] [--serial NUMBER] [--error TEXT]");
                        return 1;
                }
            }
            mSerial = mFactorySerial;

            new Thread(Beacons) { IsBackground = true }.Start();

            using (var socket = new ResponseSocket())
            {
                socket.Bind("tcp://" + mAddress + ":5556");
                Console.WriteLine("Device stand-in on " + mAddress + ", " + mFormat + " beacons to " + mTarget);
                for (; ; )
                {
                    byte[] reply = Answer(socket.ReceiveFrameBytes());
                    socket.SendFrame(reply);
                }
            }
        }

        private static byte[] Answer(byte[] requestBytes)
        {
            var request = Serializer.Deserialize<Request>(new MemoryStream(requestBytes));
            lock (mLock)
            {
                if (mError != null)
                {
                    return Serialize(new Response { ErrorCode = 1, ErrorString = mError });
                }
                if (request.RequestId != RequestIds.SyncResponse)
                {
                    return Serialize(new Response { ProtoBuffer = Serialize(State()) });
                }

                var message = Serializer.Deserialize<Xl5ActivationMessage>(new MemoryStream(request.ProtoBuffer ?? new byte[0]));
                var dashboard = message.DashData ?? new XL5Dashboard();
                switch (dashboard.ACode)
                {
                    case XL5Dashboard.ActionCode.SetSerialNum:
                        mSerial = dashboard.SerialNum;
                        mMessage = "Serial number set";
                        break;
                    case XL5Dashboard.ActionCode.ManualSync:
                        mMessage = "Manual sync done";
                        break;
                    case XL5Dashboard.ActionCode.DiagnosticSync:
                        mMessage = "Diagnostic sync done";
                        break;
                    case XL5Dashboard.ActionCode.FactoryReset:
                        mSerial = mFactorySerial;
                        mMessage = "Factory reset done";
                        break;
                    case XL5Dashboard.ActionCode.FactoryEnable:
                        mMessage = "Ready for customer shipping";
                        break;
                    case XL5Dashboard.ActionCode.ResetDevice:
                        mSerial = "";
                        mMessage = "Device reset";
                        break;
                }
                return Serialize(new Response { ProtoBuffer = Serialize(State()) });
            }
        }

        private static Xl5ActivationMessage State()
        {
            return new Xl5ActivationMessage
            {
                DashData = new XL5Dashboard { SerialNum = mSerial, SuccessOrFailureCode = "TRUE", SuccessOrFailureMessage = mMessage }
            };
        }

        private static byte[] Serialize<T>(T value)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, value);
            return stream.ToArray();
        }

        // Sends a beacon about once a second, and answers each beacon that asks instruments to respond
        private static void Beacons()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Parse(mAddress), 9991));
            EndPoint target = new IPEndPoint(IPAddress.Parse(mTarget), 9991);
            var buffer = new byte[65536];
            DateTime sent = DateTime.MinValue;
            for (; ; )
            {
                if ((DateTime.Now - sent).TotalSeconds >= 1)
                {
                    socket.SendTo(MakeBeacon(), target);
                    sent = DateTime.Now;
                }
                if (!socket.Poll(100000, SelectMode.SelectRead))
                {
                    continue;
                }
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int bytes = socket.ReceiveFrom(buffer, ref sender);
                if (Encoding.UTF8.GetString(buffer, 0, bytes).Contains("RESPOND_XL5:1\n"))
                {
                    socket.SendTo(MakeBeacon(), sender);
                }
            }
        }

        private static byte[] MakeBeacon()
        {
            lock (mLock)
            {
                switch (mFormat)
                {
                    case "recovery":
                        return Encoding.UTF8.GetBytes("recovery");
                    case "protobuf":
                        return Serialize(new DeviceBeacon
                        {
                            RequestNumber = ++mRequestNumber, DeviceName = "Stand-in " + mSerial, ZmqPort = 5556,
                            ProtocolVersion = 1, ProtocolVersionOldest = 1, SerialNumber = mSerial,
                            ProductType = "XRF", ProductName = mProduct, Guid = mGuid
                        });
                    default:
                        return Encoding.UTF8.GetBytes("&\nGUID:" + mGuid + "\nPRODUCT_NAME:" + mProduct + "\nPRODUCT_TYPE:XRF\n" +
                            "SERIAL_NUMBER:" + mSerial + "\nDEVICE_NAME:Stand-in " + mSerial + "\n");
                }
            }
        }
    }
}
