using System;
using Intel.GALDETRO.Wrappers.FtdiWrapper;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Runtime.Remoting.Channels.Tcp;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Intel.GALDETRO.Common.Paths;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// This class opens an instance of the device through a FTDI wrapper, and returns a client for using it.
    /// </summary>
    public class HardwareDeviceThumbkingRemoting : HardwareDeviceThumbkingCommon, IServerStatusUpdate
    {
        /// <summary>
        /// Identifier this instance filters server notifications by and uses as the key into the
        /// shared device and counter tables.
        /// </summary>
        private string deviceId;
        BaseServer serverOperationsObject;

        /// <summary>
        /// This even is triggered when the FtdiController connection is closed (Intel.GALDETRO.Wrappers.exe is not running).
        /// </summary>
        public event ServerUpDown ServerDownEvent;

        /// <summary>
        /// This even is triggered when the FtdiController connection is opened (Intel.GALDETRO.Wrappers.exe is running).
        /// </summary>
        public event ServerUpDown ServerUpEvent;
        
        /// <summary>
        /// Constructor. Just connects to the server that allows using device clients.
        /// </summary>
        public HardwareDeviceThumbkingRemoting(string deviceId)
        {
            this.deviceId = deviceId;
            // Handlers are attached to the shared server object, so they stay attached for the
            // lifetime of that object even after Close.
            serverOperationsObject = BaseServerControl.GetBaseServerObject(deviceId);
            serverOperationsObject.ServerUpEvent += serverOperationsObject_ServerUpEvent;
            serverOperationsObject.ServerDownEvent += serverOperationsObject_ServerDownEvent;
        }

        /// <summary>
        /// Notifies the client when the FtdiController (server started with Intel.GALDETRO.Wrappers.exe) has been closed.
        /// </summary>
        private void serverOperationsObject_ServerDownEvent(string deviceId)
        {
            // The server object is shared across device ids, so only notifications for this
            // instance's own id reach its listeners.
            if (deviceId == this.deviceId)
            {
                if (ServerDownEvent != null)
                {
                    ServerDownEvent();
                }
                // The count is reset and the interface closed regardless of who listens.
                serverOperationsObject.ClientsCounters[deviceId] = 0;
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(this, deviceId);
            }
        }

        /// <summary>
        /// Notifies the client when the FtdiController (server started with Intel.GALDETRO.Wrappers.exe) has been started.
        /// </summary>
        private void serverOperationsObject_ServerUpEvent(string deviceId)
        {
            if (deviceId == this.deviceId)
            {
                if (ServerUpEvent != null)
                {
                    // We need to create a thread as the handler may return an object.
                    System.Threading.Thread sendServerUpEventThread = new System.Threading.Thread(SendServerUpEvent);
                    // Listeners run on a separate thread, so this handler returns before they
                    // finish and their results are not awaited.
                    sendServerUpEventThread.Start();
                }
            }
        }

        /// <summary>
        /// Send the ServerUp event to all the registered listeners.
        /// </summary>
        private void SendServerUpEvent()
        {
            // The listener list is read again here on the new thread, so it can differ from the
            // one checked before the thread started, and may be empty by now.
            ServerUpEvent?.Invoke();
        }

        /// <summary>
        /// This method returns the FtdiHardwareDevice object of that accesses the controller via remoting.
        /// </summary>
        /// <returns>A FtdiHardwareDevice object.</returns>
        public override HardwareDeviceFtdi GetDevice()
        {
            // A cached proxy is reused only while the server process is running and Close has not
            // cleared it; otherwise the server is started and a fresh proxy replaces the stale one.
            if (ftdiDevices == null || !ftdiDevices.ContainsKey(deviceId) || ftdiDevices[deviceId] == null || !BaseServer.IsServerRunning())
            {
                serverOperationsObject.StartServer(DeviceType.Thumbking, deviceId);

                // The proxy URI is built from the server's port and the device id, so it matches
                // only an object registered under exactly that name on the local server.
                HardwareDeviceFtdiThumbking theDevice = (HardwareDeviceFtdiThumbking)Activator.GetObject(
                    typeof(HardwareDeviceFtdiThumbking),
                     "tcp://localhost:" + serverOperationsObject.PortNum + "/FtdiDeviceThumbkingUri_" + deviceId);
                if (ftdiDevices.ContainsKey(deviceId))
                {
                    ftdiDevices[deviceId] = theDevice;
                }
                else
                {
                    ftdiDevices.Add(deviceId, theDevice);
                }
            }
            return ftdiDevices[deviceId];
        }

        public override void Close()
        {
            // Releases one client reference on the server, and only when this id still has a
            // positive count.
            if (serverOperationsObject.ClientsCounters != null && serverOperationsObject.ClientsCounters.ContainsKey(deviceId) && serverOperationsObject.ClientsCounters[deviceId] > 0)
            {
                serverOperationsObject.CloseInterface(DeviceType.Thumbking, deviceId);
            }
            // The cached proxy is cleared only when no remoting clients and no direct clients
            // remain for this id; otherwise it stays cached for them.
            if (!serverOperationsObject.ClientsCounters.ContainsKey(deviceId) || serverOperationsObject.ClientsCounters[deviceId] == 0)
            {
                if (ftdiDevices != null && ftdiDevices.ContainsKey(deviceId))
                {
                    if (serverOperationsObject.ThumbkingDirectCounters == null || !serverOperationsObject.ThumbkingDirectCounters.ContainsKey(deviceId) || serverOperationsObject.ThumbkingDirectCounters[deviceId] == 0)
                    {
                        ftdiDevices[deviceId] = null;
                    }
                }
            }
        }        
    }
}
