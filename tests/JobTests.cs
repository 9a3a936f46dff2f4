/*
 * Calls each public HardwareDeviceManagerInterfaceControl method as a caller would, against the
 * server process that the library starts itself. ServerFixture sets the attached adapters before
 * that start, and its Dispose stops and kills the server after the last test. The tests share the
 * server and the library's static state, so DeclarationOrderer runs them in declaration order, and
 * each test closes what it opens so that the next one starts clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using Intel.GALDETRO.Wrappers.FtdiWrapper;
using Xunit;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager.Tests
{
    /// <summary>
    /// Sets the attached adapters once, before the library first starts the server, and stops the
    /// server after the last job.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string FirstThumbking = "AD1060000001";
        public const string SecondThumbking = "AD1060000002";

        public ServerFixture()
        {
            // Two ThumbKings with four channels each, A to D, and one MCU card with channels A and
            // B; set before the first test so that the server started later sees the same
            // adapters.
            Environment.SetEnvironmentVariable("FTDI_DEVICES",
                "AD1060000001A=ThumbKingL A;AD1060000001B=ThumbKingL B;AD1060000001C=ThumbKingL C;AD1060000001D=ThumbKingL D;" +
                "AD1060000002A=ThumbKingX A;AD1060000002B=ThumbKingX B;AD1060000002C=ThumbKingX C;AD1060000002D=ThumbKingX D;" +
                "MC123A=DVP MCU Card A;MC123B=DVP MCU Card B");
        }

        public void Dispose()
        {
            HardwareDeviceManagerInterfaceControl.StopServer();
            // KillServer leaves no server process behind, as the last test shows it does before
            // returning.
            BaseServerControl.GetBaseServerObject().KillServer();
        }
    }

    /// <summary>
    /// Each public call of HardwareDeviceManagerInterfaceControl, as a caller makes it, with the server
    /// started by the library itself.
    /// </summary>
    [TestCaseOrderer("Intel.GALDETRO.Hardware.HardwareDeviceManager.Tests.DeclarationOrderer", "HardwareDeviceManager.Tests")]
    public class JobTests : IClassFixture<ServerFixture>
    {
        private const string McuCard = "McuCard";

        [Fact]
        public void ConnectedThumbkingsAreListed()
        {
            // This first call also starts the server, which IsServerRunning then confirms.
            Assert.Equal(new[] { ServerFixture.FirstThumbking, ServerFixture.SecondThumbking }, HardwareDeviceManagerInterfaceControl.GetConnectedThumbkingDevices());
            Assert.True(BaseServer.IsServerRunning());
        }

        [Fact]
        public void McuCardIsShared()
        {
            // Without an AccessType the card is opened through the server, so its single serial
            // port is a proxy to a port that the server process holds.
            IHardwareDeviceManager mcu = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.McuCard, McuCard);
            FtdiPort port = Assert.Single(mcu.GetDevice().FtdiPorts);
            Assert.IsType<FtdiPortSerialPort>(port);
            Assert.True(RemotingServices.IsTransparentProxy(port) && port.IsOpen);

            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(mcu, McuCard);
            // The server closes the port once it has read the close message.
            Thread.Sleep(1000);
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void McuCardIsOpenedDirectly()
        {
            // Direct access opens the port in this process: it is a local object, so the close
            // below takes effect at once and needs no wait.
            IHardwareDeviceManager mcu = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.McuCard, AccessType.Direct, McuCard);
            FtdiPort port = Assert.Single(mcu.GetDevice().FtdiPorts);
            Assert.False(RemotingServices.IsTransparentProxy(port));
            Assert.True(port.IsOpen);

            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(mcu, McuCard);
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void ThumbkingIsSharedByIdUntilTheLastClose()
        {
            string id = ServerFixture.FirstThumbking;
            IHardwareDeviceManager device = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, id);
            FtdiPort[] ports = device.GetDevice().FtdiPorts;
            // A ThumbKing has four ports in this order: SPI, I2C and two async bit-bang ports.
            Assert.Equal(new[] { typeof(FtdiPortSpi), typeof(FtdiPortI2C), typeof(FtdiPortAsyncBitBang), typeof(FtdiPortAsyncBitBang) }, ports.Select(p => p.GetType()));
            Assert.All(ports, p => Assert.True(RemotingServices.IsTransparentProxy(p) && p.IsOpen));
            // A second GetDevice with the same id returns the same interface and counts as a
            // second open.
            Assert.Same(device, HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, id));

            // The null close does not count: after it and one real close the ports are still open,
            // and only the second real close, matching the two opens, closes them.
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(null, id);
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, id);
            Assert.All(ports, p => Assert.True(p.IsOpen));
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, id);
            Assert.All(ports, p => Assert.False(p.IsOpen));
        }

        [Fact]
        public void DirectThumbkingTakesTheAdapterFromTheServerAndGivesItBack()
        {
            string id = ServerFixture.SecondThumbking;
            // Events reach the interfaces again after the server object is unregistered.
            BaseServerControl.GetBaseServerObject().UnregisterDevice(null);
            IHardwareDeviceManager shared = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, id);
            FtdiPort serverPort = shared.GetDevice().FtdiPorts[0];
            ManualResetEvent serverDown = new ManualResetEvent(false);
            ManualResetEvent serverUp = new ManualResetEvent(false);
            shared.ServerDownEvent += () => serverDown.Set();
            shared.ServerUpEvent += () => serverUp.Set();

            // Opening the same id directly makes the server release its copy: it closes the
            // server's port and raises ServerDownEvent on the shared interface, while the first
            // ThumbKing can still be opened through the server.
            IHardwareDeviceManager direct = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, AccessType.Direct, id);
            Assert.True(serverDown.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.False(serverPort.IsOpen);
            IHardwareDeviceManager other = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, ServerFixture.FirstThumbking);
            FtdiPort[] ports = direct.GetDevice().FtdiPorts;
            Assert.All(ports, p => Assert.True(!RemotingServices.IsTransparentProxy(p) && p.IsOpen));

            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(other, ServerFixture.FirstThumbking);
            // Closing the direct device hands the adapter back; the server reopens it and raises
            // ServerUpEvent, and the direct interface then refuses GetDevice.
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(direct, id);
            Assert.True(serverUp.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.All(ports, p => Assert.False(p.IsOpen));
            Assert.Equal("Call 'Open()' function prior to 'GetDevice()'", Assert.Throws<Exception>(() => direct.GetDevice()).Message);
        }

        [Fact]
        public void FirstDetectedThumbkingIsOpenedWithoutAnId()
        {
            // Without an id the first detected ThumbKing is opened; the Remoting, empty-id and
            // explicit-id calls below return the same interface, so its four opens need the four
            // closes at the end.
            IHardwareDeviceManager device = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking);
            Assert.Same(device, HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, AccessType.Remoting));
            Assert.Same(device, HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, ""));
            Assert.Same(device, HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, ServerFixture.FirstThumbking));
            Assert.All(device.GetDevice().FtdiPorts, p => Assert.True(p.IsOpen));

            for (int i = 0; i < 4; i++)
            {
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(device, ServerFixture.FirstThumbking);
            }
        }

        [Fact]
        public void DirectOpenOfAnAdapterNotAttachedThrowsAndLeavesOtherDevicesOpen()
        {
            IHardwareDeviceManager mcu = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.McuCard, AccessType.Direct, McuCard);
            IHardwareDeviceManager shared = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, ServerFixture.FirstThumbking);
            FtdiPort[] ports = shared.GetDevice().FtdiPorts;

            // AD1069999999 is not in FTDI_DEVICES, so opening its ports fails, while the MCU card
            // and ThumbKing already open stay open.
            Assert.Throws<Exception>(() => HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking, AccessType.Direct, "AD1069999999"));
            Assert.True(Assert.Single(mcu.GetDevice().FtdiPorts).IsOpen);
            Assert.All(ports, p => Assert.True(p.IsOpen));

            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(shared, ServerFixture.FirstThumbking);
            HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(mcu, McuCard);
        }

        [Fact]
        public void RegisteringOnAnotherPortConnectsToThatPort()
        {
            // Nothing listens on 9798: a client that connects there fails instead of reaching the server on 9797.
            Assert.Throws<Exception>(() => new BaseServer(9798).RegisterDevice("AnotherPort"));
        }

        [Fact]
        public void StopServerEndsTheServerAndKillServerKillsIt()
        {
            BaseServer server = BaseServerControl.GetBaseServerObject();
            server.StartServer();
            HardwareDeviceManagerInterfaceControl.StopServer();
            // StopServer only asks the server to quit, so this loop polls up to 600 times at 100
            // ms, about one minute, until the process is gone; KillServer below ends it before
            // returning.
            for (int i = 0; i < 600 && BaseServer.IsServerRunning(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(BaseServer.IsServerRunning());

            server.StartServer();
            Assert.True(BaseServer.IsServerRunning());
            server.KillServer();
            Assert.False(BaseServer.IsServerRunning());
        }
    }
}
