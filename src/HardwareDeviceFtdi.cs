/*
 * Defines device objects that hold an array of ports. They are passed by reference over remoting,
 * and their lease never expires. The subclasses fill the array during construction from the Mcu or
 * Thumbking port lookups.
 */
using System;
using System.Security.Permissions;
using System.Runtime.Remoting.Lifetime;
using Intel.GALDETRO.Wrappers.FtdiWrapper;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    [Serializable]
    public class HardwareDeviceFtdi : MarshalByRefObject
    {
        /// <summary>
        /// Static, so it must be set before a HardwareDeviceFtdiThumbking is constructed, and the
        /// value is shared by every instance.
        /// </summary>
        public static string DeviceId;

        public HardwareDeviceFtdi()
        {

        }

        public HardwareDeviceFtdi(FtdiPort[] ftdiPorts)
        {
            FtdiPorts = ftdiPorts;
        }

        public FtdiPort[] FtdiPorts { get; protected set; }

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
                lease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }
    }

    public class HardwareDeviceFtdiMcu : HardwareDeviceFtdi
    {
        public HardwareDeviceFtdiMcu()
            : base(HardwareDeviceMcuCardCommon.GetPorts(null))
        {
        }
    }

    [Serializable]
    public class HardwareDeviceFtdiThumbking : HardwareDeviceFtdi
    {
        /// <summary>
        /// DeviceId is read only at construction; changing it later does not change the ports
        /// already stored.
        /// </summary>
        public HardwareDeviceFtdiThumbking()
            : base(HardwareDeviceThumbkingCommon.GetPorts(DeviceId))
        { }
    }
}
