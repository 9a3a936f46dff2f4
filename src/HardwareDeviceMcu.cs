/*
 * Shared base for both MCU card access modes: it lists attached MCU cards through the FTDI driver
 * and builds the one serial channel used to talk to a card. The static ftdiDevice is a single slot
 * shared by every instance, direct or remoting, so whichever instance sets or clears it does so
 * for all.
 */
namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    using System;
    using System.Collections.Generic;
    using Intel.GALDETRO.Wrappers.FtdiWrapper;


    [Serializable]
    public partial class HardwareDeviceMcuCardCommon : IHardwareDeviceManager, IServerStatusUpdate
    {

        public static HardwareDeviceFtdi ftdiDevice;

        public event ServerUpDown ServerDownEvent;
        public event ServerUpDown ServerUpEvent;



        /// <summary>
        /// Gets the serial numbers of available MCU cards
        /// </summary>
        public static List<string> GetCardSerialNumbers()
        {
            string serialNumber = string.Empty;
            uint numDevs = 0;
            FTDI2XX.FT_STATUS ftStatus = FTDI2XX.FT_STATUS.FT_OK;

            List<string> retval = new List<string>();

            FTDI2XX ft = new FTDI2XX();

            //  Determine the number of FTDI devices connected to the machine
            ftStatus = ft.GetNumberOfDevices(ref numDevs);
            // Check status
            if (ftStatus == FTDI2XX.FT_STATUS.FT_OK)
            {
                Console.WriteLine("Found {0} FTDI2XX devices", numDevs);
                // The list buffer has 16 more slots than the reported count, but only the first
                // numDevs entries are read.
                if (numDevs > 0)
                {
                    // Allocate storage for device info list
                    FTDI2XX.FT_DEVICE_INFO_NODE[] devList = new FTDI2XX.FT_DEVICE_INFO_NODE[numDevs + 16];

                    // Populate device list
                    try
                    {
                        ftStatus = ft.GetDeviceList(devList);
                    }
                    catch (Exception ex)
                    {

                        throw ex;
                    }



                    if (ftStatus == FTDI2XX.FT_STATUS.FT_OK)
                    {
                        for (uint i = 0; i < numDevs; i++)
                        {
                            // A card entry needs 'dvp mcu card' in its description and a serial
                            // starting with 'mc', both compared in lower case. The last serial
                            // character is dropped so the channels of one card collapse to one id:
                            // 'MCxyzA' and 'MCxyzB' both give 'MCxyz', which is added once.
                            if (devList[i].Description.ToLower().Contains("dvp mcu card") && (devList[i].SerialNumber.ToLower().StartsWith("mc")))
                            {
                                string cardSerialNumber = devList[i].SerialNumber.Remove(devList[i].SerialNumber.Length - 1);
                                if (!retval.Contains(cardSerialNumber))
                                {
                                    retval.Add(cardSerialNumber);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A failed count is only logged, and an empty list is returned.
                Console.WriteLine("Failed to get number of devices (error {0})", ftStatus);
            }

            return retval;

        }

    

        /// <summary>
        /// Gets the MCU card ports.
        /// </summary>
        public static FtdiPort[] GetPorts(string deviceId)
        {
            string currentSn = deviceId;
            // A null id takes the first detected card and fails when none is found.
            if (currentSn == null)
            {
                List<string> serialNumbers = GetCardSerialNumbers();

                if (serialNumbers.Count == 0)
                {
                    throw new Exception("Failed to detect MCU card.\nMake sure that there is no open instance of BIOS programmer.");
                }
                else
                {
                    currentSn = serialNumbers[0];
                }
            }

            FtdiPort[] ports = new FtdiPort[1];

            // Only channel 'B' of the card is used, as a serial port at 38400 baud, and it is
            // initialized before the array is returned.
            ports[0] = new FtdiPortSerialPort(currentSn + "B", 38400, 8, 0, 0);
            ports[0].InitDevice();

             return ports;
        }
    }
}
