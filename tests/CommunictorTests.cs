using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace XL5Dash.Tests
{
    // Against the stand-in device: 127.0.0.2 answers, 127.0.0.5 reports an error, nothing listens at 127.0.0.9
    public class CommunictorTests
    {
        private static readonly IPAddress Device = IPAddress.Parse("127.0.0.2");

        /// <summary>
        /// Each read opens its own connection, so a command's effect must last on the device beyond
        /// the connection that sent it.
        /// </summary>
        private static XL5Dashboard Dashboard(IPAddress address)
        {
            Communictor communictor = new Communictor();
            communictor.Open(address);
            XL5Dashboard dashboard = communictor.GetXl5Dashboard();
            communictor.Close();
            return dashboard;
        }

        // Sends a command as the start does, then reads the dashboard that shows its effect
        private static XL5Dashboard Command(Action<Communictor> command)
        {
            Communictor communictor = new Communictor();
            communictor.Open(Device);
            command(communictor);
            communictor.Close();
            return Dashboard(Device);
        }

        [Fact]
        public void DashboardReadTellsSubscribers()
        {
            List<string> events = new List<string>();
            DeviceConnectionEvent connection = new DeviceConnectionEvent();
            connection.DeviceConnected += () => events.Add("connected");
            connection.DeviceDisconnected += () => events.Add("disconnected");
            connection.LoadingStarted += () => events.Add("loading started");
            connection.LoadingFinished += () => events.Add("loading finished");
            Communictor communictor = new Communictor();

            // The same call sequence as the dashboard command, so the event order asserted below
            // is what that command prints.
            connection.DeviceIsConnected(false, true);
            communictor.Open(Device);
            XL5Dashboard dashboard = communictor.GetXl5Dashboard();
            connection.DeviceIsConnected(communictor.IsOpen, false);
            communictor.Close();
            connection.DeviceIsConnected(communictor.IsOpen, false);

            Assert.Equal("TRUE", dashboard.SuccessOrFailureCode);
            Assert.NotNull(dashboard.SerialNum);
            Assert.Equal(new[] { "loading started", "loading finished", "connected", "disconnected" }, events);
        }

        [Fact]
        public void StatusRequestReturnsTheState()
        {
            Communictor communictor = new Communictor();
            communictor.Open(Device);
            Xl5ActivationMessage status = communictor.Send(new Request(RequestIds.GetStatus));
            communictor.Close();

            Assert.Equal("TRUE", status.DashData.SuccessOrFailureCode);
        }

        [Fact]
        public void CommandsShowInTheNextDashboard()
        {
            // Each command reads its own reply, so a dashboard read on the same connection gets its own
            Assert.Equal("SN-42", Command(c =>
            {
                c.SetSerialNumber("SN-41");
                c.SetSerialNumber("SN-42");
                Assert.Equal("SN-42", c.GetXl5Dashboard().SerialNum);
            }).SerialNum);
            Assert.Equal("Manual sync done", Command(c => c.DoManualSync()).SuccessOrFailureMessage);
            Assert.Equal("Diagnostic sync done", Command(c => c.DoDiagnosticSync()).SuccessOrFailureMessage);
            Assert.Equal("Ready for customer shipping", Command(c => c.SetDeviceReadyForCustomerShip()).SuccessOrFailureMessage);
            // GoNuclear clears the serial number.
            Assert.Equal("", Command(c => c.GoNuclear()).SerialNum);
            // Factory reset runs last so the device is left with serial number XL5-1001, which
            // BeaconTests expects.
            XL5Dashboard dashboard = Command(c => c.DoFactoryReset());
            Assert.Equal("XL5-1001", dashboard.SerialNum);
            Assert.Equal("Factory reset done", dashboard.SuccessOrFailureMessage);
        }

        [Fact]
        public void LongSerialNumberTravelsInALongFrame()
        {
            string serialNumber = new string('7', 300);
            Assert.Equal(serialNumber, Command(c => c.SetSerialNumber(serialNumber)).SerialNum);
            // Restores the factory serial number so later tests do not see the long one.
            Command(c => c.DoFactoryReset());
        }

        [Fact]
        public void DeviceErrorComesBackAsFalse()
        {
            // This device answers with an error; both the dashboard read and the status request
            // report it as FALSE with the device's message.
            XL5Dashboard dashboard = Dashboard(IPAddress.Parse("127.0.0.5"));

            Assert.Equal("FALSE", dashboard.SuccessOrFailureCode);
            Assert.Equal("Detector fault", dashboard.SuccessOrFailureMessage);

            Communictor communictor = new Communictor();
            communictor.Open(IPAddress.Parse("127.0.0.5"));
            XL5Dashboard status = communictor.Send(new Request(RequestIds.GetStatus)).DashData;
            communictor.Close();
            Assert.Equal("FALSE", status.SuccessOrFailureCode);
            Assert.Equal("Detector fault", status.SuccessOrFailureMessage);
        }

        [Fact]
        public void NoDeviceOrNoOpenFails()
        {
            Communictor communictor = new Communictor();
            // Calls before Open throw a plain Exception rather than a socket error.
            Assert.Equal("Connection not opened", Assert.Throws<Exception>(() => communictor.GetXl5Dashboard()).Message);
            Assert.Equal("Connection not opened", Assert.Throws<Exception>(() => communictor.Send(new Request(RequestIds.GetStatus))).Message);

            // A failed Open must leave IsOpen false, which Program relies on when it reports the
            // disconnect.
            Assert.ThrowsAny<Exception>(() => communictor.Open(IPAddress.Parse("127.0.0.9")));
            Assert.False(communictor.IsOpen);
        }
    }
}
