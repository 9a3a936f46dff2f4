using System;
using System.Security.Permissions;
using System.Runtime.Remoting.Lifetime;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// Client-side callback target. The server raises events on this remotable object, which relays
    /// them to local subscribers such as BaseServer.
    /// </summary>
    public class EventProxy : MarshalByRefObject
    {
        // Specify that this method should last
        // as long as the remoting service (infinanly - or as needed).
        // In a production environment, you might not want to do this.
        [SecurityPermission(SecurityAction.LinkDemand,
            Flags = SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                // A zero initial lease time means the lease never expires, so the server's
                // reference stays valid for the process lifetime.
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }

        public event MessageArrivedEvent MessageArrived;

        public void LocallyHandleMessageArrived(string Message, string deviceId)
        {
            if (MessageArrived != null)
                MessageArrived(Message, deviceId);
        }

        public event ConnectedDevicesEvent ConnectedDevices;
        public void LocallyHandleConnectedDevices(System.Collections.Generic.List<string> devices)
        {
            if (ConnectedDevices != null)
                ConnectedDevices(devices);
        }
    }
}
