/*
 * Opens the first detected MCU card in this process when constructed and publishes it through the
 * static ftdiDevice slot of the base class. Close closes every open channel and clears the slot,
 * after which GetDevice fails. Because the slot is static, closing any instance affects all of
 * them.
 */
using System;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    public class HardwareDeviceMcuCardDirect:HardwareDeviceMcuCardCommon
    {
        public HardwareDeviceMcuCardDirect()
        {
            Open();
        }

        /// <summary>
        /// The constructor passes no id, so GetPorts picks the first card found.
        /// </summary>
        private  void Open(string deviceId = null)
        {
            HardwareDeviceMcuCardCommon.ftdiDevice = new HardwareDeviceFtdi(GetPorts(deviceId));
            
        }

        public override void Close()
        {
            if (HardwareDeviceMcuCardCommon.ftdiDevice == null)
            {
                throw new Exception("Call 'Open()' function prior to 'Close()'");
            }

            for (int i = 0; i < HardwareDeviceMcuCardCommon.ftdiDevice.FtdiPorts.Length; i++)
            {
                if (HardwareDeviceMcuCardCommon.ftdiDevice.FtdiPorts[i].IsOpen)
                {
                    HardwareDeviceMcuCardCommon.ftdiDevice.FtdiPorts[i].Close();
                }
            }
            HardwareDeviceMcuCardCommon.ftdiDevice = null;
        }


        public override HardwareDeviceFtdi GetDevice()
        {
            if (HardwareDeviceMcuCardCommon.ftdiDevice == null)
            {
                throw new Exception("Call 'Open()' function prior to 'GetDevice()'");
            }
            return HardwareDeviceMcuCardCommon.ftdiDevice;
        }

    }
}
