namespace Intel.GALDETRO.Hardware.HardwareDeviceManager
{
    /// <summary>
    /// The device members each access type (direct or remoting) provides.
    /// </summary>
    public abstract partial class HardwareDeviceMcuCardCommon
    {
        public abstract HardwareDeviceFtdi GetDevice();
        public abstract void Close();
    }

    /// <summary>
    /// The device members each access type (direct or remoting) provides.
    /// </summary>
    public abstract partial class HardwareDeviceThumbkingCommon
    {
        public abstract HardwareDeviceFtdi GetDevice();
        public abstract void Close();
    }
}
