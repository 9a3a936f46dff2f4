using System;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// The exception that appears when the server expected in the Client/Server model (meant for Intel.GALDETRO.Wrappers.exe in this case) is not running.
    /// </summary>
    public class ServerDownException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ServerDownException()
            : base("A client which uses the FTDI drivers directly is running (BIOS programmer or other process). No other connections are allowed.")
        {

        }
    }
}
