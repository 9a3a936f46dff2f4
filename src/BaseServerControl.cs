/*
 * Holds one BaseServer shared across the process, created on the first request, and registers a
 * device on it whenever a non-empty id is passed.
 */
using Intel.GALDETRO.Common.Paths;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;


namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    public class BaseServerControl
    {
        #region members

        static private BaseServer baseServerObject;

        public static BaseServer GetBaseServerObject(string deviceId = null)
        {
            if (baseServerObject == null)
                baseServerObject = new BaseServer();

            // An id passed after the first registration is ignored.
            if (!string.IsNullOrEmpty(deviceId))
                baseServerObject.RegisterDevice(deviceId);
            return baseServerObject;
        }

        #endregion
    }
}
