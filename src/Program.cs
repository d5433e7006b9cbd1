using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace XL5Dash
{
    internal static class Program
    {
        /// <summary>
        /// Every usage error prints this text and exits with 1; serial is the only command that
        /// needs a second argument.
        /// </summary>
        private const string USAGE = "Usage: XL5Dash.exe discover [seconds] | broadcast on|off | dashboard <ip> | status <ip>\n" +
            "       | sync <ip> | diagsync <ip> | serial <ip> <number> | factoryreset <ip> | ship <ip> | reset <ip> | info <ip>";

        private static int Main(string[] args)
        {
            // No arguments gives an empty command, which matches no case and falls through to the
            // usage text.
            string command = args.Length > 0 ? args[0] : "";
            try
            {
                switch (command)
                {
                    case "discover":
                        // A non-numeric seconds value makes int.Parse throw; the catch below
                        // reports it and returns 1.
                        Discover(args.Length > 1 ? int.Parse(args[1]) : 10);
                        return 0;
                    case "broadcast":
                        // Break leaves the switch and reaches the usage text, so a bad argument
                        // exits with 1.
                        if (args.Length < 2 || (args[1] != "on" && args[1] != "off"))
                        {
                            break;
                        }
                        Beacon.BroadcastBeacon = args[1] == "on";
                        Console.WriteLine("Broadcast beacon: " + (Beacon.BroadcastBeacon ? "on" : "off"));
                        return 0;
                    case "info":
                        if (args.Length < 2)
                        {
                            break;
                        }
                        return Info(args[1]);
                    case "dashboard":
                    case "status":
                    case "sync":
                    case "diagsync":
                    case "factoryreset":
                    case "ship":
                    case "reset":
                    case "serial":
                        // Serial needs the IP and the number; the others need only the IP, and any
                        // extra argument is passed on but used only by serial.
                        if (args.Length < (command == "serial" ? 3 : 2))
                        {
                            break;
                        }
                        // An unparsable IP makes IPAddress.Parse throw, which is reported as an
                        // error with exit code 1.
                        Command(command, IPAddress.Parse(args[1]), args.Length > 2 ? args[2] : null);
                        return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }

            Console.WriteLine(USAGE);
            return 1;
        }

        // Lists each device once, when its beacon is first heard
        private static void Discover(int seconds)
        {
            Beacon beacon = new Beacon();
            if (!beacon.Open())
            {
                throw new Exception("Could not open the beacon sockets");
            }

            HashSet<string> printed = new HashSet<string>();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                beacon.UpdateDevices();
                foreach (var item in beacon.Devices)
                {
                    // Devices is read again every round, so Add returning false keeps a device
                    // from being printed twice.
                    if (printed.Add(item.Key))
                    {
                        DeviceInfo device = item.Value;
                        Console.WriteLine(device.IpAddress.Address + "  " + device.ProductName + "  S/N " + device.SerialNumber +
                            (device.InRecovery ? "  (in recovery)" : ""));
                    }
                }
                Thread.Sleep(100);
            }

            if (printed.Count == 0)
            {
                Console.WriteLine("No device was heard in " + seconds + " seconds");
            }
            beacon.Close();
        }

        private static void Command(string command, IPAddress address, string serialNumber)
        {
            Communictor communictor = new Communictor();
            if (command == "dashboard")
            {
                DeviceConnectionEvent connection = new DeviceConnectionEvent();
                connection.DeviceConnected += () => Console.WriteLine("Device connected");
                connection.DeviceDisconnected += () => Console.WriteLine("Device disconnected");
                connection.LoadingStarted += () => Console.WriteLine("Loading started");
                connection.LoadingFinished += () => Console.WriteLine("Loading finished");

                // Subscribers see loading started here, then loading finished and connected after
                // the read, then disconnected after Close; the dashboard test checks this order.
                connection.DeviceIsConnected(false, true);
                try
                {
                    communictor.Open(address);
                    PrintDashboard(communictor.GetXl5Dashboard());
                }
                finally
                {
                    // Called before Close so IsOpen still reports the open connection.
                    connection.DeviceIsConnected(communictor.IsOpen, false);
                    communictor.Close();
                    connection.DeviceIsConnected(communictor.IsOpen, false);
                }
                return;
            }

            communictor.Open(address);
            switch (command)
            {
                case "status":
                    PrintDashboard(communictor.Send(new Request(RequestIds.GetStatus)).DashData);
                    break;
                case "sync":
                    communictor.DoManualSync();
                    break;
                case "diagsync":
                    communictor.DoDiagnosticSync();
                    break;
                case "factoryreset":
                    communictor.DoFactoryReset();
                    break;
                case "ship":
                    communictor.SetDeviceReadyForCustomerShip();
                    break;
                case "reset":
                    communictor.GoNuclear();
                    break;
                case "serial":
                    communictor.SetSerialNumber(serialNumber);
                    break;
            }
            communictor.Close();
            // Status has already printed the dashboard, so only the other commands confirm what
            // was sent.
            if (command != "status")
            {
                Console.WriteLine("Sent " + command + " to " + address);
            }
        }

        private static void PrintDashboard(XL5Dashboard dashboard)
        {
            Console.WriteLine("Serial number: " + dashboard.SerialNum);
            Console.WriteLine("Code: " + dashboard.SuccessOrFailureCode);
            Console.WriteLine("Message: " + dashboard.SuccessOrFailureMessage);
        }

        // Opens a maintenance session and prints the device's package and versions
        private static int Info(string ipAddress)
        {
            ConnectionClass connection = new ConnectionClass();
            if (!connection.MakeConnection(ipAddress))
            {
                // MakeConnection returns false rather than throwing, so its reason is read from
                // LastError.
                Console.WriteLine("Error: " + connection.LastError);
                return 1;
            }

            Console.WriteLine("Package build: " + connection.getRemoteManifestPackageBuild);
            Console.WriteLine("Device type: " + connection.GetDeviceType());
            Console.WriteLine("Boot mode: " + connection.GetBootMode());
            Console.WriteLine("OS version: " + connection.GetOsVersion());
            connection.Close();
            return 0;
        }
    }
}
