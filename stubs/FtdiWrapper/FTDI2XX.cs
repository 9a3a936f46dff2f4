// Stand-in for FTDI's D2XX driver and the adapters plugged into this machine, which can't be had here.
// The attached channels come from the environment variable FTDI_DEVICES, read at each call:
// "SERIAL=Description;SERIAL=Description", one entry per FTDI channel.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Wrappers.FtdiWrapper
{
    /// <summary>
    /// Lists the FTDI channels attached to this machine.
    /// </summary>
    public class FTDI2XX
    {
        #region Types

        public enum FT_STATUS { FT_OK = 0 };

        /// <summary>
        /// One attached channel.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        #endregion

        #region Public methods

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)AttachedDevices().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the caller's array with the attached channels, in the order FTDI_DEVICES names them.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<FT_DEVICE_INFO_NODE> devices = AttachedDevices();
            for (int i = 0; i < devices.Count; i++)
            {
                devicelist[i] = devices[i];
            }
            return FT_STATUS.FT_OK;
        }

        #endregion

        #region Internal methods

        internal static List<FT_DEVICE_INFO_NODE> AttachedDevices()
        {
            List<FT_DEVICE_INFO_NODE> devices = new List<FT_DEVICE_INFO_NODE>();
            string attached = Environment.GetEnvironmentVariable("FTDI_DEVICES") ?? string.Empty;
            foreach (string entry in attached.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { '=' }, 2);
                devices.Add(new FT_DEVICE_INFO_NODE { SerialNumber = parts[0].Trim(), Description = parts.Length > 1 ? parts[1].Trim() : string.Empty });
            }
            return devices;
        }

        #endregion
    }
}
