/*
 * Gives access to the MCU card through the server process. GetDevice returns a remoting proxy to
 * the server's FTDI device, starting the server first when needed, and Close hands the release
 * back to the server. Server up and down notifications for the 'McuCard' id are forwarded to this
 * object's own events. A down notification also clears the client count and releases this
 * interface through HardwareDeviceManagerInterfaceControl.
 */
using System;
using System.Threading;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    public class HardwareDeviceMcuCardRemoting : HardwareDeviceMcuCardCommon, IServerStatusUpdate
    {
        /// <summary>
        /// Key under which the server object and its notifications identify the MCU card.
        /// </summary>
        private string deviceId = "McuCard";
        public event ServerUpDown ServerDownEvent;
        public event ServerUpDown ServerUpEvent;
        private BaseServer serverOperationsObject;

        public HardwareDeviceMcuCardRemoting()
        {
            serverOperationsObject = BaseServerControl.GetBaseServerObject(deviceId);
            serverOperationsObject.ServerUpEvent += serverOperationsObject_ServerUpEvent;
            serverOperationsObject.ServerDownEvent += serverOperationsObject_ServerDownEvent;
        }

        public override HardwareDeviceFtdi GetDevice()
        {
           
            // The cached proxy is reused only while the server is running. Otherwise the server is
            // started for the MCU card and a new proxy is made for its FtdiDeviceMcuUri endpoint
            // on the server's port.
            if (HardwareDeviceMcuCardCommon.ftdiDevice != null && (BaseServer.IsServerRunning()))
            {
                return HardwareDeviceMcuCardCommon.ftdiDevice;
            }
            else
            {
                serverOperationsObject.StartServer(DeviceType.McuCard, deviceId);

                HardwareDeviceMcuCardCommon.ftdiDevice = (HardwareDeviceFtdi)Activator.GetObject(typeof(HardwareDeviceFtdi), "tcp://localhost:" + serverOperationsObject.PortNum + "/FtdiDeviceMcuUri");

                return HardwareDeviceMcuCardCommon.ftdiDevice;
            }
           

            
        }

        public override void Close()
        {
           
            // The count is read again after CloseInterface, so the shared proxy is dropped only
            // once no client is left.
            if (serverOperationsObject.ClientsCounter > 0)
            {
                serverOperationsObject.CloseInterface(DeviceType.McuCard, deviceId);
            }

            if (serverOperationsObject.ClientsCounter == 0)
            {
                HardwareDeviceMcuCardCommon.ftdiDevice = null;
            }
        }

        /// <summary>
        /// When the server goes down for the MCU card, the client count is cleared and this
        /// interface is released through the control class.
        /// </summary>
        private void serverOperationsObject_ServerDownEvent(string deviceId)
        {
            if (deviceId == this.deviceId)
            {
                if (ServerDownEvent != null)
                {
                    ServerDownEvent();
                }
                // With the count zeroed first, the following CloseDeviceIntrerface call runs
                // Close, which skips CloseInterface and clears ftdiDevice, and then drops the
                // cached MCU interface.
                serverOperationsObject.ClientsCounter = 0;
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(this, deviceId);
            }
        }

        private void serverOperationsObject_ServerUpEvent(string deviceId)
        {
           
            if (deviceId == this.deviceId && ServerUpEvent != null)
            {
                // The up notification is raised on a new thread after a one-second pause, so the
                // server's event call returns at once.
                Thread serverUpEventThread = new Thread(SendServerUpEvent);
                serverUpEventThread.Start();
            }
        }

        private void SendServerUpEvent()
        {
            Thread.Sleep(1000);
            ServerUpEvent?.Invoke();
        }

       
    }
}
