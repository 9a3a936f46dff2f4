// Stand-in for the FTDI adapter ports (see FTDI2XX.cs): a port opens when a channel with its serial
// number is attached, and closes again. Ports are handed to the server's clients by reference.
using System;

namespace Intel.GALDETRO.Wrappers.FtdiWrapper
{
    /// <summary>
    /// One channel of an FTDI adapter, named by its serial number.
    /// </summary>
    public abstract class FtdiPort : MarshalByRefObject
    {
        private readonly string serialNumber;

        protected FtdiPort(string serialNumber)
        {
            this.serialNumber = serialNumber;
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Opens the port; throws when no attached channel has its serial number.
        /// </summary>
        public void InitDevice()
        {
            if (!FTDI2XX.AttachedDevices().Exists(d => d.SerialNumber == serialNumber))
            {
                throw new Exception("Failed to open FTDI device " + serialNumber + ".");
            }
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The lease never ends, as for HardwareDeviceFtdi.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class FtdiPortSerialPort : FtdiPort
    {
        public FtdiPortSerialPort(string serialNumber, int baudRate, int dataBits, int stopBits, int parity)
            : base(serialNumber)
        { }
    }

    public class FtdiPortSpi : FtdiPort
    {
        public FtdiPortSpi(string serialNumber)
            : base(serialNumber)
        { }
    }

    public class FtdiPortI2C : FtdiPort
    {
        public FtdiPortI2C(string serialNumber)
            : base(serialNumber)
        { }
    }

    public class FtdiPortAsyncBitBang : FtdiPort
    {
        public FtdiPortAsyncBitBang(string serialNumber)
            : base(serialNumber)
        { }
    }
}
