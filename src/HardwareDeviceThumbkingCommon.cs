/*
 * Shared base for Thumbking adapter access: it lists attached adapters through the FTDI driver and
 * opens the four channels of one adapter. The static ftdiDevices map, keyed by adapter id, is
 * shared by every instance and filled by the direct access class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    [Serializable]
    public partial class HardwareDeviceThumbkingCommon : IHardwareDeviceManager, IServerStatusUpdate
    {
        /// <summary>
        /// An adapter id is the first 12 characters of a channel serial, because Remove(12) drops
        /// the rest. Channel serials of one adapter that differ only after that point therefore map
        /// to one id and are listed once.
        /// </summary>
        private const int TK_SERIAL_DEVICE_ID_LOCATION = 12;
        // List with all connected TK's
        public static Dictionary<string, HardwareDeviceFtdi> ftdiDevices;


        public event ServerUpDown ServerDownEvent;
        public event ServerUpDown ServerUpEvent;

        /// <summary>
        /// The first instance creates the static map; later instances keep the adapters that
        /// earlier instances registered in it.
        /// </summary>
        public HardwareDeviceThumbkingCommon()
        {
            if (ftdiDevices == null)
                ftdiDevices = new Dictionary<string, HardwareDeviceFtdi>();
        }


        public static List<string> GetCardSerialNumbers()
        {

            List<string> retval = new List<string>();

            FTDI2XX.FT_DEVICE_INFO_NODE[] devList = null;
            uint numDevs = 0;
            FTDI2XX.FT_STATUS ftStatus = FTDI2XX.FT_STATUS.FT_OK;

            FTDI2XX ft = new FTDI2XX();

            ftStatus = ft.GetNumberOfDevices(ref numDevs);
            // When there is no device or the count fails, an empty list is returned.
            if (ftStatus == FTDI2XX.FT_STATUS.FT_OK && numDevs > 0)
            {
                devList = new FTDI2XX.FT_DEVICE_INFO_NODE[numDevs + 16];
                ftStatus = ft.GetDeviceList(devList);
                if (ftStatus == FTDI2XX.FT_STATUS.FT_OK)
                {
                    for (int i = 0; i < numDevs; i++)
                    {
                        // The description is matched in lower case, but the serial checks are
                        // case-sensitive, and serials containing 'AD106CS' are excluded.
                        if (devList[i].Description.ToLower().Contains("thumbkingl") || devList[i].Description.ToLower().Contains("thumbkingx"))
                        {
                            if (devList[i].SerialNumber.Contains("AD106") && !devList[i].SerialNumber.Contains("AD106CS"))
                            {
                                string adapterId = devList[i].SerialNumber.Remove(TK_SERIAL_DEVICE_ID_LOCATION);
                                if (!retval.Contains(adapterId))
                                {
                                    retval.Add(adapterId);
                                }
                            }
                        }
                    }
                }


            }

            return retval;
        }

        public static FtdiPort[] GetPorts(string deviceId)
        {
            string currentSn = deviceId;
            // With no id the first detected adapter is used. When none is found, the error text
            // depends on whether a process named 'TTK2BiosProgrammer' is running.
            if (currentSn == null)
            {
                List<string> serialNumbers = GetCardSerialNumbers();
                if (serialNumbers.Count == 0)
                {
                    Process[] processArr = Process.GetProcessesByName("TTK2BiosProgrammer");
                    if (processArr.Length == 0)
                    {
                        throw new Exception("HardwareDeviceThumbkingCommon.GetPorts failed to get card SN.\nMake sure that thumbking is connected ");
                    }
                    else
                    {
                        throw new Exception("HardwareDeviceThumbkingCommon.GetPorts Failed to detect ThumbKing device.\n open instance of BIOS programmer detected");
                    }

                }
                else
                {
                    currentSn = serialNumbers[0];
                }

            }
            // Channel letters A to D are appended to the adapter id: A is opened as SPI, B as I2C,
            // and C and D as asynchronous bit-bang.
            FtdiPort[] ports = new FtdiPort[]
            {
               new FtdiPortSpi(currentSn + "A"),
               new FtdiPortI2C(currentSn + "B"),
               new FtdiPortAsyncBitBang(currentSn + "C"),                   
               new FtdiPortAsyncBitBang(currentSn + "D")                   
            };

            try
            {
                // Channels are initialized in order from A to D; the bare throw below keeps the
                // original exception and its stack trace.
                for (int i = 0; i < ports.Length; i++)
                {
                    ports[i].InitDevice();
                }
            }
            catch
            {
                // Channels initialized before the failing one are closed again, so none stays held.
                foreach (FtdiPort port in ports.Where(p => p.IsOpen))
                    port.Close();
                throw;
            }
            return ports;
        }

    }
}
