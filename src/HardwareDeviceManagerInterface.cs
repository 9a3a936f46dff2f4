using System;
using System.Collections.Generic;
using Intel.GALDETRO.Hardware;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// Types of access to the FTDI wrapper.
    /// </summary>
    public enum AccessType { Direct = 0, Remoting = 1 };

    /// <summary>
    /// Possible type of minitube
    /// </summary>
    public enum DeviceType { McuCard, Thumbking };

    /// <summary>
    /// Event that runs when a new client is connected (sends the list of connected clients).
    /// </summary>
    public delegate void ConnectedDevicesEvent(List<string> devices);

    /// <summary>
    /// Common methods for all FTDI wrappers (hardware device managers).
    /// </summary>
    public interface IDeviceDetection
    {
        /// <summary>
        /// Raised with the full list of connected devices each time a new client connects.
        /// </summary>
        event ConnectedDevicesEvent ConnectedDevices;
        void PublishDevices(List<string> devices);  
    }

    /// <summary>
    /// The delegate that executes an event when the MicroServer (instance of an Intel.GALDETRO.Wrappers.exe application) gets down (stops listening).
    /// </summary>
    [Serializable]
    public delegate void ServerUpDown();

    /// <summary>
    /// The delegate that executes an event when the server for the given device goes up or down.
    /// </summary>
    public delegate void ServerUpDownDeviceId(string deviceId);

    /// <summary>
    /// Specific method to work with FTDI devices.
    /// </summary>
    public interface IHardwareDeviceManager : IServerStatusUpdate
    {
        HardwareDeviceFtdi GetDevice();
        void Close();
    }

    /// <summary>
    /// Methods to get access to the actual communication object.
    /// </summary>
    public interface IServerStatusUpdate
    {
        /// <summary>
        /// Raised when the connection to the local server process is lost; implementers may also
        /// release the device at that point.
        /// </summary>
        event ServerUpDown ServerDownEvent; // Event that runs when the client connection (instance of this class) gets disconnected.
        /// <summary>
        /// Raised when the server process becomes reachable again after it was started.
        /// </summary>
        event ServerUpDown ServerUpEvent; // Event that runs when the client connection (instance of this class) gets connected.
    }
}
