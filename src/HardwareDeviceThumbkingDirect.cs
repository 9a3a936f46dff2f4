/*
 * Opens all four channels of one Thumbking adapter in this process and stores them in the shared
 * ftdiDevices map under the adapter id. GetDevice reads that entry. Close closes its open channels
 * and sets the entry to null but keeps the key, so GetDevice for that id fails until a new
 * instance opens it again.
 */
using System;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    public class HardwareDeviceThumbkingDirect : HardwareDeviceThumbkingCommon
    {
        private string deviceId;
        private BaseServer serverOperationsObject;

        public HardwareDeviceThumbkingDirect(string deviceId)
        {
            Open(deviceId);
        }

        private void Open(string deviceId)
        {
            this.deviceId = deviceId;
            var thumbKingDevice = new HardwareDeviceFtdi(GetPorts(this.deviceId));
            // An existing entry for the id, including a null left by Close, is replaced.
            if (ftdiDevices.ContainsKey(this.deviceId))
            {
                ftdiDevices[deviceId] = thumbKingDevice;
            }
            else
            {
                ftdiDevices.Add(this.deviceId, thumbKingDevice);
            }

            serverOperationsObject = BaseServerControl.GetBaseServerObject(deviceId);
        }

        public override HardwareDeviceFtdi GetDevice()
        {

            if (ftdiDevices == null || !ftdiDevices.ContainsKey(deviceId) || ftdiDevices[deviceId]==null)
            {
                throw new Exception("Call 'Open()' function prior to 'GetDevice()'");
            }
            return ftdiDevices[deviceId];
        }

        public override void Close()
        {
            // A second Close finds the entry null and does nothing.
            if (ftdiDevices.ContainsKey(deviceId) && ftdiDevices[deviceId] != null)
            {
                for (int i = 0; i < ftdiDevices[deviceId].FtdiPorts.Length; i++)
                {
                    if (ftdiDevices[deviceId].FtdiPorts[i].IsOpen)
                    {
                        ftdiDevices[deviceId].FtdiPorts[i].Close();
                    }
                }
                ftdiDevices[deviceId] = null;
                

            }
        }
    }
}
