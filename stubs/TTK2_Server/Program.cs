// Stand-in for the TTK2_Server program, which can't be had here. It serves what the library expects of
// it: the server object at tcp://localhost:9797/TTK2_server, the devices it opens for its clients, and
// one-message connections on the named pipe TTKServerPipe that tell it what to open, close or detect.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.TTK2_Server
{
    /// <summary>
    /// The object the clients subscribe to for server messages and detected devices.
    /// </summary>
    public class ServerObject : MarshalByRefObject, IServerObject, IDeviceDetection
    {
        public event MessageArrivedEvent MessageArrived;

        public event ConnectedDevicesEvent ConnectedDevices;

        /// <summary>
        /// The lease never ends.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Raises MessageArrived with a "message~deviceId" text split in two.
        /// </summary>
        public void PublishMessage(string Message)
        {
            string[] parts = Message.Split(new[] { '~' }, 2);
            foreach (MessageArrivedEvent handler in Subscribers(MessageArrived))
            {
                try
                {
                    handler(parts[0], parts[1]);
                }
                catch (Exception e)
                {
                    if (IsUnreachable(e))
                    {
                        MessageArrived -= handler;
                    }
                }
            }
        }

        public void PublishDevices(List<string> devices)
        {
            foreach (ConnectedDevicesEvent handler in Subscribers(ConnectedDevices))
            {
                try
                {
                    handler(devices);
                }
                catch (Exception e)
                {
                    if (IsUnreachable(e))
                    {
                        ConnectedDevices -= handler;
                    }
                }
            }
        }

        private static Delegate[] Subscribers(Delegate subscribers)
        {
            return subscribers == null ? new Delegate[0] : subscribers.GetInvocationList();
        }

        /// <summary>
        /// A subscriber whose process is gone cannot be reached any more and is dropped.
        /// </summary>
        private static bool IsUnreachable(Exception e)
        {
            Console.WriteLine(e.Message);
            return e is SocketException || e is RemotingException;
        }
    }

    public static class Program
    {
        #region members

        private static readonly ServerObject serverObject = new ServerObject();
        private static readonly Dictionary<string, HardwareDeviceFtdi> openDevices = new Dictionary<string, HardwareDeviceFtdi>();
        private static readonly BlockingCollection<string> messages = new BlockingCollection<string>();

        #endregion

        /// <summary>
        /// Serves until a Stop_Server message. Started with "McuCard" it opens the MCU card at once, with
        /// "Thumbking" every detected ThumbKing.
        /// </summary>
        public static void Main(string[] args)
        {
            BinaryServerFormatterSinkProvider serverProv = new BinaryServerFormatterSinkProvider();
            serverProv.TypeFilterLevel = TypeFilterLevel.Full;
            Hashtable channelProperties = new Hashtable();
            channelProperties["port"] = new BaseServer().PortNum;
            ChannelServices.RegisterChannel(new TcpChannel(channelProperties, new BinaryClientFormatterSinkProvider(), serverProv), false);
            RemotingServices.Marshal(serverObject, "TTK2_server");

            if (args.Length > 0 && args[0] == DeviceType.McuCard.ToString())
            {
                messages.Add("Open_McuCard~McuCard");
            }
            else if (args.Length > 0 && args[0] == DeviceType.Thumbking.ToString())
            {
                foreach (string deviceId in HardwareDeviceThumbkingCommon.GetCardSerialNumbers())
                {
                    messages.Add("Open_Thumbking~" + deviceId);
                }
            }

            new Thread(ReceiveMessages) { IsBackground = true }.Start();
            // Messages are handled one at a time, in their order, while the pipe goes on taking new ones.
            foreach (string message in messages.GetConsumingEnumerable())
            {
                try
                {
                    HandleMessage(message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(message + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Takes one message from each connection to the pipe.
        /// </summary>
        private static void ReceiveMessages()
        {
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("TTKServerPipe", PipeDirection.In))
                {
                    pipe.WaitForConnection();
                    messages.Add(new StreamReader(pipe).ReadToEnd());
                }
            }
        }

        private static void HandleMessage(string message)
        {
            string[] parts = message.Split(new[] { '~' }, 2);
            string deviceId = parts.Length > 1 ? parts[1] : null;
            switch (parts[0])
            {
                case "Open_McuCard":
                case "Open_Thumbking":
                    Open(deviceId);
                    serverObject.PublishMessage("ObjectCreated~" + deviceId);
                    break;
                case "Close_McuCard":
                case "Close_Thumbking":
                    Release(deviceId);
                    break;
                case "CloseRemotingConnections":
                    Release(deviceId);
                    serverObject.PublishMessage("Server_Down~" + deviceId);
                    break;
                case "RenewRemotingConnections":
                    Open(deviceId);
                    serverObject.PublishMessage("Server_Up~" + deviceId);
                    break;
                case "DetectDevices":
                    serverObject.PublishDevices(HardwareDeviceThumbkingCommon.GetCardSerialNumbers());
                    break;
                case "Stop_Server":
                    foreach (string openId in openDevices.Keys.ToList())
                    {
                        Release(openId);
                        serverObject.PublishMessage("Server_Down~" + openId);
                    }
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("Unknown message: " + message);
                    break;
            }
        }

        /// <summary>
        /// Opens the device's ports here and publishes it for the clients; an open device is kept.
        /// </summary>
        private static void Open(string deviceId)
        {
            if (openDevices.ContainsKey(deviceId))
            {
                return;
            }
            HardwareDeviceFtdi device;
            if (deviceId == DeviceType.McuCard.ToString())
            {
                device = new HardwareDeviceFtdiMcu();
                RemotingServices.Marshal(device, "FtdiDeviceMcuUri");
            }
            else
            {
                HardwareDeviceFtdi.DeviceId = deviceId;
                device = new HardwareDeviceFtdiThumbking();
                RemotingServices.Marshal(device, "FtdiDeviceThumbkingUri_" + deviceId);
            }
            openDevices.Add(deviceId, device);
        }

        /// <summary>
        /// Closes the device's open ports and takes it off the remoting channel.
        /// </summary>
        private static void Release(string deviceId)
        {
            HardwareDeviceFtdi device;
            if (deviceId != null && openDevices.TryGetValue(deviceId, out device))
            {
                foreach (FtdiPort port in device.FtdiPorts.Where(p => p.IsOpen))
                {
                    port.Close();
                }
                RemotingServices.Disconnect(device);
                openDevices.Remove(deviceId);
            }
        }
    }
}
