/*
 * Tests feed VolumeDetector a device-change arrival message built in unmanaged memory and check
 * which drive paths it raises. The helper fills the broadcast struct, copies it to a buffer passed
 * as lParam, collects VolumeArrived paths, then frees the buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Disc2Device.Helper;
using Xunit;

namespace D2D.Tests
{
    public class VolumeDetectorTests
    {
        private const int WM_DEVICECHANGE = 537;
        private static readonly IntPtr DBT_DEVICEARRIVAL = (IntPtr)0x8000;

        /// <summary>
        /// Sequential layout keeps the Win32 field order, so StructureToPtr writes what the
        /// detector reads natively.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_VOLUME
        {
            public uint dbcv_size;
            public uint dbcv_devicetype;
            public uint dbcv_reserved;
            public uint dbcv_unitmask;
            public ushort dbcv_flags;
        }

        private static List<string> Arrivals(uint deviceType, ushort flags, out bool handled)
        {
            var paths = new List<string>();
            var detector = new VolumeDetector();
            detector.VolumeArrived += (s, e) => paths.Add(e.Path);
            // Unit mask 0x14 sets bits 2 and 4, counting A as bit 0, giving C and E.
            var volume = new DEV_BROADCAST_VOLUME
            {
                dbcv_size = (uint)Marshal.SizeOf(typeof(DEV_BROADCAST_VOLUME)),
                dbcv_devicetype = deviceType,
                dbcv_unitmask = 0x14,
                dbcv_flags = flags
            };
            // The finally frees this buffer even if HandleMessage throws.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(volume));
            try
            {
                Marshal.StructureToPtr(volume, buffer, false);
                handled = detector.HandleMessage(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return paths;
        }

        [Fact]
        public void AMediaArrivalRaisesOneEventPerDriveOfTheUnitMask()
        {
            bool handled;
            // Type 2 is the Win32 volume type; flag 0x0001 marks media.
            Assert.Equal(new[] { @"C:\", @"E:\" }, Arrivals(2, 0x0001, out handled));
            Assert.True(handled);
        }

        [Fact]
        public void NoMediaFlagOrAnotherDeviceTypeRaisesNothing()
        {
            bool handled;
            // Neither the 0x0002 flag alone nor type 5 may be handled.
            Assert.Empty(Arrivals(2, 0x0002, out handled));
            Assert.False(handled);
            Assert.Empty(Arrivals(5, 0x0001, out handled));
            Assert.False(handled);
        }
    }
}
