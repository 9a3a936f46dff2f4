using System;
using System.Runtime.Remoting;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// This delegate send the messages that come from one of the Intel.GALDETRO.Wrappers.exe instances that work as server.
    /// </summary>
    /// <param name="Message">String containing the event info.</param>
    /// <param name="deviceId">Name of the event that has ocurred.</param>
    public delegate void MessageArrivedEvent(string Message, string deviceId);

    /// <summary>
    /// This interface is implemented by the server component at the on the MicroServer (instance of an Intel.GALDETRO.Wrappers.exe application).
    /// </summary>
    public interface IServerObject
    {
        /// <summary>
        /// Event that sends the message received.
        /// </summary>
        event MessageArrivedEvent MessageArrived;

        /// <summary>
        /// Inidcates that a message has arrived.
        /// </summary>
        void PublishMessage(string Message);
    }
}
