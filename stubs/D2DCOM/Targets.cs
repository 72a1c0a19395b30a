// Stand-in for the disc engine (D2DCOM); see README.
// Destinations: the ready removable drives and a local folder. Browse shows the system folder
// picker (shell32, Windows only; elsewhere the path stays as it is). The last folder picked per
// destination is kept in a small file until ResetBrowseLocations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace D2DCOM
{
    /// <summary>
    /// Removable drives and a local folder are offered as folder destinations, handed out one at a
    /// time by a queue that gives null once it is empty. A destination's starting path is its
    /// remembered Browse folder if that is still usable, else the default path if usable, else the
    /// default path as given. A path counts as usable only when it is rooted, names an existing
    /// folder and, for a restricted destination, lies under the restricted root; the ParsingPath
    /// setter throws COMException for any other path. Browse asks the shell picker for a folder
    /// and, when the result is usable, both switches to it and records it under the destination's
    /// id. That id is a hash of a fixed text for the local folder and of the drive name plus label
    /// for a drive. Remembered folders sit in a tab-separated id-to-path file that is read again on
    /// each lookup and rewritten on each change, under one shared lock.
    /// </summary>
    public interface ID2DTarget
    {
        /// <summary>Lets the user pick the folder; hwnd is the owner window.</summary>
        void Browse(int hwnd, BrowseOptions options);
    }

    public interface D2DTarget : ID2DTarget
    {
        string DisplayName { get; }
        string DisplayPath { get; }
        /// <summary>The folder written to. Setting a path that can't be used throws COMException.</summary>
        string ParsingPath { get; set; }
        bool CanEditPath { get; }
        bool HasRestrictedRoot { get; }
        string RestrictedRoot { get; }
        bool SupportsVideo { get; }
        bool IsBrowsable { get; }
        TargetType TargetType { get; }
        /// <summary>The same for the same destination across runs.</summary>
        int UniqueId { get; }
        void ReleaseItem();
    }

    public interface ID2DVideoTarget
    {
        bool HasSuggestedVideoSizes { get; }
        int SuggestedWidth { get; }
        int SuggestedHeight { get; }
    }

    public interface EnumD2DTarget
    {
        /// <summary>The next target, or null at the end.</summary>
        void NextOne(out D2DTarget target);
    }

    internal class TargetEnumerator : EnumD2DTarget
    {
        private readonly Queue<D2DTarget> _targets;
        public TargetEnumerator(IEnumerable<D2DTarget> targets) { _targets = new Queue<D2DTarget>(targets); }
        public void NextOne(out D2DTarget target) { target = _targets.Count > 0 ? _targets.Dequeue() : null; }
    }

    /// <summary>A folder destination: a removable drive (restricted to its root) or a local folder.</summary>
    public class D2DTargetClass : D2DTarget
    {
        private string _path;

        internal D2DTargetClass(TargetType type, int uniqueId, string displayName, string restrictedRoot, string defaultPath)
        {
            TargetType = type;
            UniqueId = uniqueId;
            DisplayName = displayName;
            RestrictedRoot = restrictedRoot ?? string.Empty;
            _path = Usable(BrowseLocations.Get(uniqueId)) ?? Usable(defaultPath) ?? defaultPath;
        }

        public string DisplayName { get; private set; }
        public string DisplayPath { get { return _path; } }
        public bool CanEditPath { get { return true; } }
        public bool HasRestrictedRoot { get { return RestrictedRoot.Length > 0; } }
        public string RestrictedRoot { get; private set; }
        public bool SupportsVideo { get { return true; } }
        public bool IsBrowsable { get { return true; } }
        public TargetType TargetType { get; private set; }
        public int UniqueId { get; private set; }

        public string ParsingPath
        {
            get { return _path; }
            set
            {
                string full = Usable(value);
                if (full == null)
                {
                    // 0x80070003: the path was not found.
                    throw new COMException("The folder can't be used: " + value, unchecked((int)0x80070003));
                }
                _path = full;
            }
        }

        public void Browse(int hwnd, BrowseOptions options)
        {
            string full = Usable(FolderPicker.Pick(new IntPtr(hwnd), _path));
            if (full != null)
            {
                _path = full;
                BrowseLocations.Set(UniqueId, full);
            }
        }

        public void ReleaseItem()
        {
        }

        /// <summary>The full path of an existing folder (below the restricted root, if any), else null.</summary>
        private string Usable(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                {
                    return null;
                }
                string full = Path.GetFullPath(path);
                if (!Directory.Exists(full) || (HasRestrictedRoot && !full.StartsWith(RestrictedRoot, StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }
                return full;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException || e is System.Security.SecurityException)
            {
                return null;
            }
        }

        /// <summary>FNV-1a of the text: the same value in every run (string.GetHashCode is not).</summary>
        internal static int StableId(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return unchecked((int)hash);
        }

        internal static D2DTargetClass LocalFolder(string name, string path, bool restrictToPath)
        {
            string folder = string.IsNullOrEmpty(path) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : path;
            return new D2DTargetClass(TargetType.LocalFolderTarget, StableId("local folder"), name, restrictToPath ? path : null, folder);
        }

        /// <summary>The ready removable drives, shown as "Label (E:)".</summary>
        internal static List<D2DTargetClass> RemovableDrives()
        {
            var drives = new List<D2DTargetClass>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    {
                        continue;
                    }
                    string label = drive.VolumeLabel ?? string.Empty;
                    string letter = drive.Name.TrimEnd('\\', '/');
                    drives.Add(new D2DTargetClass(TargetType.BurnTarget,
                        StableId("drive|" + drive.Name.ToUpperInvariant() + "|" + label),
                        (label + " (" + letter + ")").Trim(), drive.Name, drive.Name));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Removed or locked while being read: not offered.
                }
            }
            return drives;
        }
    }

    /// <summary>The last folder picked with Browse, per destination id, in the user's application data.</summary>
    internal static class BrowseLocations
    {
        private static readonly object Lock = new object();
        private static readonly string StoreFile = Path.Combine(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "D2DCOM"), "browse-locations.txt");

        public static string Get(int id)
        {
            string path;
            return Load().TryGetValue(id, out path) ? path : null;
        }

        public static void Set(int id, string path)
        {
            lock (Lock)
            {
                Dictionary<int, string> all = Load();
                all[id] = path;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                    File.WriteAllLines(StoreFile, all.Select(p => p.Key + "\t" + p.Value));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Not remembered; the folder is still used for this run.
                }
            }
        }

        public static void Reset()
        {
            lock (Lock)
            {
                if (File.Exists(StoreFile))
                {
                    File.Delete(StoreFile);
                }
            }
        }

        private static Dictionary<int, string> Load()
        {
            var all = new Dictionary<int, string>();
            lock (Lock)
            {
                try
                {
                    if (File.Exists(StoreFile))
                    {
                        foreach (string line in File.ReadAllLines(StoreFile))
                        {
                            int tab = line.IndexOf('\t');
                            int id;
                            if (tab > 0 && int.TryParse(line.Substring(0, tab), out id))
                            {
                                all[id] = line.Substring(tab + 1);
                            }
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return all;
        }
    }

    /// <summary>The shell's folder picker. Returns null when cancelled or where there is no shell.</summary>
    internal static class FolderPicker
    {
        private const uint BIF_RETURNONLYFSDIRS = 0x0001;
        private const uint BIF_NEWDIALOGSTYLE = 0x0040;
        private const uint BFFM_INITIALIZED = 1;
        private const uint BFFM_SETSELECTIONW = 0x0400 + 103;

        private delegate int BrowseCallback(IntPtr hwnd, uint msg, IntPtr lParam, IntPtr data);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallback lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO info);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder path);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, string lParam);

        public static string Pick(IntPtr owner, string start)
        {
            IntPtr name = Marshal.AllocCoTaskMem(260 * 2);
            try
            {
                BrowseCallback callback = (hwnd, msg, lParam, data) =>
                {
                    if (msg == BFFM_INITIALIZED && !string.IsNullOrEmpty(start))
                    {
                        SendMessageW(hwnd, BFFM_SETSELECTIONW, new IntPtr(1), start);
                    }
                    return 0;
                };
                var info = new BROWSEINFO
                {
                    hwndOwner = owner,
                    pszDisplayName = name,
                    ulFlags = BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE,
                    lpfn = callback,
                };
                IntPtr pidl = SHBrowseForFolderW(ref info);
                GC.KeepAlive(callback);
                if (pidl == IntPtr.Zero)
                {
                    return null;
                }
                var path = new StringBuilder(260);
                bool ok = SHGetPathFromIDListW(pidl, path);
                Marshal.FreeCoTaskMem(pidl);
                return ok ? path.ToString() : null;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return null;
            }
            finally
            {
                Marshal.FreeCoTaskMem(name);
            }
        }
    }
}
