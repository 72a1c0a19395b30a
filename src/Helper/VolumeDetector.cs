using System;
using System.Runtime.InteropServices;

namespace Disc2Device.Helper
{
    /// <summary>
    /// Class to detect volume arrival/removal events.
    /// </summary>
    public class VolumeDetector
    {
        private const uint DBT_DEVICEARRIVAL = 0x8000;
        private const uint DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const uint DBT_DEVTYP_VOLUME = 0x00000002;

        private const ushort DBTF_MEDIA = 0x0001;
        private const ushort DBTF_NET = 0x0002;

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_HDR
        {
            public uint dbch_Size;
            public uint dbch_DeviceType;
            public uint dbch_Reserved;
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_VOLUME
        {
            public uint dbcv_size;
            public uint dbcv_devicetype;
            public uint dbcv_reserved;
            public uint dbcv_unitmask;
            public ushort dbcv_flags;
        }

        /// <summary>
        /// The event is triggered when a volume is arrived.
        /// </summary>
        public event VolumeDetectorEventHandler VolumeArrived = delegate { };

        /// <summary>
        /// The event is triggered when a volume is removed.
        /// </summary>
        public event VolumeDetectorEventHandler VolumeRemoved = delegate { };

        /// <summary>
        /// Handles Windows messages
        /// </summary>
        /// <param name="msg">Message to process</param>
        /// <param name="wParam">Message related information</param>
        /// <param name="lParam">Message related information</param>
        /// <returns></returns>
        public bool HandleMessage(int msg, IntPtr wParam, IntPtr lParam)
        {
            // Only device change notifications are handled; every other message is left for other
            // handlers.
            if (msg != 537)
            {
                return false;
            }

            if (wParam != (IntPtr)DBT_DEVICEARRIVAL && 
                wParam != (IntPtr)DBT_DEVICEREMOVECOMPLETE)
            {
                return false;
            }

            bool handled = false;
            try
            {
                // The common header is read first to learn the type before the payload is read as
                // the longer volume struct.
                DEV_BROADCAST_HDR dbch_hdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
                if (dbch_hdr.dbch_DeviceType != DBT_DEVTYP_VOLUME)
                {
                    return false;
                }

                DEV_BROADCAST_VOLUME volume = (DEV_BROADCAST_VOLUME)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_VOLUME));
                // Only volumes with media, such as inserted discs, raise events; volumes without
                // the flag are ignored.
                if ((volume.dbcv_flags & DBTF_MEDIA) == 0)
                {
                    //only notify type of media volumes -based events
                    return false;
                }

                const char DriveFirstLetter = 'A';
                VolumeDetectorEventHandler handler = wParam == (IntPtr)DBT_DEVICEARRIVAL ? VolumeArrived : VolumeRemoved;
                // Bit i of the unit mask stands for the drive letter 'A'+i; for example, a mask of
                // 0x14 gives C:\ and E:\.
                for (int i = 0; i < 32; i++)
                {
                    if ((volume.dbcv_unitmask & 1) != 0)
                    {
                        char driveLetter = (char)(DriveFirstLetter + i);
                        string path = string.Format(@"{0}:\", driveLetter);
                        handler(null, new VolumeDetectorEventArgs(path));
                        handled = true;
                    }

                    volume.dbcv_unitmask >>= 1;
                }
            }
            catch (ArgumentException)
            {
            }

            return handled;
        }
    }

    /// <summary>
    /// postargs for volume detector events
    /// </summary>
    public class VolumeDetectorEventArgs : EventArgs
    {
        /// <summary>
        /// Inits new instance of class <see cref="VolumeDetectorEventArgs"/>.
        /// </summary>
        /// <param name="path">Path to volume</param>
        public VolumeDetectorEventArgs(string path)
        {
            this.Path = path;
        }

        /// <summary>
        /// Gets path to volume.
        /// </summary>
        public string Path { get; private set; }
    }

    public delegate void VolumeDetectorEventHandler(object sender, VolumeDetectorEventArgs e);

}
