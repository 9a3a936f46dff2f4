/*
 * Checks how card serial numbers are derived from the FTDI_DEVICES entries, for ThumbKings and for
 * MCU cards, and what GetPorts raises when no channel is attached at all.
 */
using System;
using Intel.GALDETRO.Hardware.HardwareDeviceManager;
using Xunit;

namespace Intel.GALDETRO.Hardware.HardwareDeviceManager.Tests
{
    /// <summary>
    /// Card detection from the attached FTDI channels (FTDI_DEVICES).
    /// </summary>
    public class CardSerialNumberTests
    {
        [Fact]
        public void ThumbkingIdsAreTakenFromThumbkingChannelsOnly()
        {
            // The expected result keeps only ThumbKingL and ThumbKingX descriptions, in any case,
            // and drops the port letter; the two channels of AD1060000001 yield one id, while
            // AD106CS00003, AD2070000004 and the other adapter are left out.
            Environment.SetEnvironmentVariable("FTDI_DEVICES",
                "AD1060000001A=ThumbKingL A;AD1060000001B=thumbkingl B;AD1060000002A=THUMBKINGX A;" +
                "AD106CS00003A=ThumbKingL A;AD2070000004A=ThumbKingL A;AD1060000005A=Other adapter;MC123B=DVP MCU Card B");

            Assert.Equal(new[] { "AD1060000001", "AD1060000002" }, HardwareDeviceThumbkingCommon.GetCardSerialNumbers());
        }

        [Fact]
        public void McuCardSerialsDropThePortLetter()
        {
            Environment.SetEnvironmentVariable("FTDI_DEVICES",
                "MC123A=DVP MCU Card A;mc123B=dvp mcu card B;MC456B=DVP MCU CARD B;XM789B=DVP MCU Card B;MC999B=ThumbKingL B");

            // Only B channels described as a DVP MCU Card, in any case, with an MC serial come
            // back, so MC123A, XM789B and the ThumbKing-described MC999B drop out.
            Assert.Equal(new[] { "MC123", "mc123", "MC456" }, HardwareDeviceMcuCardCommon.GetCardSerialNumbers());
        }

        [Fact]
        public void GetPortsWithNothingAttachedThrows()
        {
            // Empty means no channel is attached, so each card lookup fails before any port is
            // made.
            Environment.SetEnvironmentVariable("FTDI_DEVICES", "");

            Assert.Contains("Failed to detect MCU card.", Assert.Throws<Exception>(() => HardwareDeviceMcuCardCommon.GetPorts(null)).Message);
            Assert.Contains("failed to get card SN", Assert.Throws<Exception>(() => HardwareDeviceThumbkingCommon.GetPorts(null)).Message);
        }
    }
}
