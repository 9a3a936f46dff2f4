/*
 * Runs the device manager as a caller would. It lists the connected ThumbKings, opens the first
 * one through the shared server, prints its port states and closes it. It then opens the MCU card
 * directly in this process and closes it. The finally block stops the server whether the run
 * returned or threw, and the exit code is 0 on success and 1 on any exception.
 */
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager.Example
{
    /// <summary>
    /// Uses the library as a caller does: lists the connected ThumbKings, opens the first one shared,
    /// opens the MCU card directly, and stops the server the library started.
    /// </summary>
    public static class Program
    {
        private const string McuCard = "McuCard";

        public static int Main()
        {
            try
            {
                List<string> thumbkings = HardwareDeviceManagerInterfaceControl.GetConnectedThumbkingDevices();
                // The null-coalescing only guards the print; the thumbkings[0] below still needs
                // at least one ThumbKing, and with none the run falls into the catch and returns
                // 1.
                Console.WriteLine("Connected ThumbKings: " + string.Join(", ", thumbkings ?? new List<string>()));

                IHardwareDeviceManager thumbking = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.Thumbking);
                PrintPorts("First ThumbKing, shared:", thumbking);
                // The first listed id is the device that the id-less GetDevice opened, so this
                // close releases that same open.
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(thumbking, thumbkings[0]);

                IHardwareDeviceManager mcu = HardwareDeviceManagerInterfaceControl.GetDevice(DeviceType.McuCard, AccessType.Direct, McuCard);
                PrintPorts("MCU card, direct:", mcu);
                HardwareDeviceManagerInterfaceControl.CloseDeviceIntrerface(mcu, McuCard);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed: " + e.Message);
                return 1;
            }
            finally
            {
                // Runs after either return, so the server is stopped even when opening or closing
                // failed.
                HardwareDeviceManagerInterfaceControl.StopServer();
                Console.WriteLine("Server stopped.");
            }
        }

        private static void PrintPorts(string title, IHardwareDeviceManager device)
        {
            Console.WriteLine(title);
            foreach (FtdiPort port in device.GetDevice().FtdiPorts)
            {
                Console.WriteLine("  " + port.GetType().Name + (port.IsOpen ? ": open" : ": closed"));
            }
        }
    }
}
