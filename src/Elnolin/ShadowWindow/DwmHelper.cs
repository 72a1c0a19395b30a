/*
 * Reports whether the desktop window manager API is present and, if so, whether composition is on.
 * The presence check loads dwmapi.dll once, looks for the DwmIsCompositionEnabled export, and
 * caches the answer for the rest of the process.
 */
using System;
using Disc2Device.Helper;

namespace Elnolin.ShadowWindow
{
    public static class DwmHelper
    {
        #region Fields

        /// <summary>
        /// Null until the first probe, then holds the cached answer.
        /// </summary>
        private static bool? isDwmApiSupported;

        #endregion Fields

        #region Properties

        public static bool IsDwmApiSupported
        {
            get
            {
                if (!isDwmApiSupported.HasValue)
                {
                    // Set to false before probing, so a library that fails to load is cached as
                    // unsupported and is not probed again.
                    isDwmApiSupported = false;
                    IntPtr hMod = Disc2Device.Helper.NativeMethods.LoadLibrary("dwmapi.dll");
                    if (hMod != IntPtr.Zero)
                    {
                        IntPtr fAddress = Disc2Device.Helper.NativeMethods.GetProcAddress(hMod, "DwmIsCompositionEnabled");
                        isDwmApiSupported = fAddress != IntPtr.Zero;
                        // The library is freed right after the export lookup. Only the yes/no
                        // answer is kept.
                        Disc2Device.Helper.NativeMethods.FreeLibrary(hMod);
                        hMod = IntPtr.Zero;
                    }
                }

                return isDwmApiSupported.Value;
            }
        }

        public static bool IsCompositionEnabled
        {
            get
            {
                // Calls into dwmapi only after the probe confirms the export exists. Without the
                // API it reports false.
                if (IsDwmApiSupported)
                {
                    bool pfEnabled = false;
                    Disc2Device.Helper.NativeMethods.DwmIsCompositionEnabled(out pfEnabled);
                    return pfEnabled;
                }

                return false;
            }
        }

        #endregion Properties
    }
}
