/*
 * Reads and writes two registry flags through a generic helper pair that catches and traces every
 * exception and reports success as a bool. The folder-scan flag lives under the current user and
 * can only be set, which writes DWORD 1. The usage-statistics flag is read-only from the local
 * machine hive. A missing key, a missing value, a value of another type or a read error all make a
 * flag read as false.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Disc2Device.Helper
{
    /// <summary>
    /// RegistryHelper
    /// </summary>
    public class RegistryHelper
    {
        const string folderScanPath = @"Software\Nero\Shared";
        const string folderScanKey = @"FolderScanDone";

        /// <summary>
        /// Gets or sets a value indicating whether folder scan done.
        /// </summary>
        public static bool IsFolderScanDone
        {
            get
            {
                int value;
                if (ReadFromRegistry<int>(Registry.CurrentUser, folderScanPath, folderScanKey, out value) )
                {
                    // Any nonzero value counts as done, not just 1.
                    return value != 0;
                }
                return false;
            }
            set
            {
                // Assigning false does nothing, so this property can never clear the flag.
                if (!value)
                {
                    return;
                }
                WriteToRegistry(Registry.CurrentUser, folderScanPath, folderScanKey, 1, RegistryValueKind.DWord);
            }
        }
        
        const string usageStatisticsPath = @"Software\Nero\Nero 10\Shared";
        const string usageStatisticsKey = @"SendUsageStatistics";
        /// <summary>
        /// flag for off on/off data sending
        /// </summary>
        public static bool IsEnableUsageStatistics
        {
            get
            {
                int value;
                if (ReadFromRegistry<int>(Registry.LocalMachine, usageStatisticsPath, usageStatisticsKey, out value))
                {
                    // A DWORD comes back as a signed int, so 0xFFFFFFFF reads as -1 and counts as
                    // disabled; only positive values enable sending.
                    return value > 0;
                }
                return false;
            }
        }

        private static bool ReadFromRegistry<T>(RegistryKey root, string path, string attr, out T value)
        {
            value = default(T);
            try
            {
                // OpenSubKey opens the key read-only and gives null when the path is missing,
                // which falls through to false.
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        object objectValue = key.GetValue(attr);
                        // The stored type must match T exactly; a DWORD matches int, but a string
                        // value "1" fails this check and reads as false.
                        if (objectValue is T)
                        {
                            value = (T)objectValue;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning(string.Format("Cannot get value \"{1}\" for registry key \"{0}\". Details: {2}", path, attr, e));
                return false;
            }
            return false;
        }

        private static bool WriteToRegistry(RegistryKey root, string path, string attr, object value, RegistryValueKind type)
        {
            try
            {
                // CreateSubKey opens the path or creates it, so the first write also succeeds when
                // the key does not exist yet.
                using (RegistryKey key = root.CreateSubKey(path))
                {
                    if (key != null)
                    {
                        key.SetValue(attr, value, type);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceWarning(string.Format("Cannot set value \"{1}\" for registry key \"{0}\". Details: {2}", path, attr, e));
                return false;
            }
            return false;
        }
    }
}
