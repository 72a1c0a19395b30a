// Stand-in for the disc engine (D2DCOM); see README.
// Sending: a converter is not rebuilt, so each selected item's files (a title's stream files one
// after the other, a CD track's file) are copied to
// ParsingPath\NameAndPath.Path…\NameAndPath.Name + the original extension, on a worker thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace D2DCOM
{
    /// <summary>
    /// Sending copies items to folders on a background thread. StartTranscode takes the selected
    /// items as the pending list and starts one thread, unless a send is already running;
    /// RestartOnError starts another thread over whatever is still pending. Each run first creates
    /// every target folder and writes a probe file in it, so it can end with a refusal code before
    /// any progress is reported. Each item's files are then joined into one output file, read in 1
    /// MiB blocks, with progress reported at most every 250 ms. The cancel flag is checked before
    /// each block. An item is dropped from pending once it is written; an item whose source can't
    /// be read goes to the failed list, and its partial output is deleted. When the thread ends, it
    /// clears the busy flag and, unless the controller is stopped, passes its result to
    /// OnFatalError: NoError, LicenseSystemFailed when any item failed, or the error that stopped
    /// the run. A cancel while idle reports UserCancelled from a thread-pool thread.
    /// </summary>
    internal class ProgressDetail : IProgressDetail
    {
        public int EstimatedDuration { get; set; }
    }

    public partial class D2DControllerClass
    {
        private readonly object _copyLock = new object();
        private List<ItemBase> _pending = new List<ItemBase>();
        private readonly List<ItemBase> _failed = new List<ItemBase>();
        private bool _copying;
        private volatile bool _cancelRequested;

        public IEnumerable FailedSourceItems
        {
            get { lock (_copyLock) return _failed.ToArray(); }
        }

        public void StartTranscode(D2DTarget target)
        {
            List<ItemBase> selected;
            lock (_lock)
            {
                selected = _items.Where(i => i.IsSelected).ToList();
            }
            lock (_copyLock)
            {
                if (!_copying)
                {
                    _pending = selected;
                    StartCopy(target.ParsingPath);
                }
            }
        }

        /// <summary>Sends again what is left: the items not yet written, including those that failed.</summary>
        public void RestartOnError(D2DTarget target)
        {
            lock (_copyLock)
            {
                if (!_copying)
                {
                    StartCopy(target.ParsingPath);
                }
            }
        }

        /// <summary>Stops the send; it ends with ErrorCode_UserCancelled.</summary>
        public void CancelTranscode()
        {
            lock (_copyLock)
            {
                if (_copying)
                {
                    _cancelRequested = true;
                    return;
                }
            }
            ThreadPool.QueueUserWorkItem(_ => OnFatalError?.Invoke(ErrorCode.ErrorCode_UserCancelled));
        }

        private void StopCopy()
        {
            _cancelRequested = true;
        }

        private void StartCopy(string root)
        {
            _failed.Clear();
            _cancelRequested = false;
            _copying = true;
            new Thread(() =>
            {
                ErrorCode result = Copy(root);
                lock (_copyLock)
                {
                    _copying = false;
                }
                if (!_stopped)
                {
                    OnFatalError?.Invoke(result);
                }
            }) { IsBackground = true, Name = "D2DCOM send" }.Start();
        }

        private ErrorCode Copy(string root)
        {
            List<ItemBase> items;
            lock (_copyLock)
            {
                items = _pending.ToList();
            }
            long total = items.Sum(i => i.Files.Sum(SizeOf));
            long done = 0, copied = 0;
            Stopwatch clock = Stopwatch.StartNew();
            long lastReport = 0;
            // The destination is checked before any progress, so the program can still offer another one.
            ErrorCode? refused = CheckDestination(root, items);
            if (refused != null)
            {
                return refused.Value;
            }
            Report(0, total, 0, clock);
            byte[] buffer = new byte[1 << 20];

            foreach (ItemBase item in items)
            {
                if (item.Files.Count == 0)
                {
                    lock (_copyLock) _pending.Remove(item);
                    continue;
                }
                long itemSize = item.Files.Sum(SizeOf), itemDone = 0;
                string destination;
                FileStream output;
                try
                {
                    destination = Destination(root, item);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                catch (Exception e) when (IsFileError(e))
                {
                    return IsDiskFull(e) ? ErrorCode.ErrorCode_NoEnoughSpace : ErrorCode.ErrorCode_TargetCapacityExceeded;
                }

                ErrorCode? stop = null;
                bool readFailed = false;
                try
                {
                    foreach (string file in item.Files)
                    {
                        FileStream input;
                        try
                        {
                            input = File.OpenRead(file);
                        }
                        catch (Exception e) when (IsFileError(e))
                        {
                            readFailed = true;
                            break;
                        }
                        using (input)
                        {
                            while (true)
                            {
                                if (_cancelRequested)
                                {
                                    stop = ErrorCode.ErrorCode_UserCancelled;
                                    break;
                                }
                                int n;
                                try
                                {
                                    n = input.Read(buffer, 0, buffer.Length);
                                }
                                catch (Exception e) when (IsFileError(e))
                                {
                                    readFailed = true;
                                    break;
                                }
                                if (n == 0)
                                {
                                    break;
                                }
                                try
                                {
                                    output.Write(buffer, 0, n);
                                }
                                catch (IOException e)
                                {
                                    stop = IsDiskFull(e) ? ErrorCode.ErrorCode_NoEnoughSpace : ErrorCode.ErrorCode_TargetCapacityExceeded;
                                    break;
                                }
                                itemDone += n;
                                done += n;
                                copied += n;
                                if (clock.ElapsedMilliseconds - lastReport >= 250)
                                {
                                    lastReport = clock.ElapsedMilliseconds;
                                    Report(done, total, copied, clock);
                                }
                            }
                        }
                        if (stop != null || readFailed)
                        {
                            break;
                        }
                    }
                    if (stop == null && !readFailed)
                    {
                        try
                        {
                            output.Flush(true);
                        }
                        catch (IOException e)
                        {
                            stop = IsDiskFull(e) ? ErrorCode.ErrorCode_NoEnoughSpace : ErrorCode.ErrorCode_TargetCapacityExceeded;
                        }
                    }
                }
                finally
                {
                    try { output.Dispose(); }
                    catch (IOException) { }
                }

                if (stop != null || readFailed)
                {
                    // A file cut short is not left behind.
                    try { File.Delete(destination); }
                    catch (Exception e) when (IsFileError(e)) { }
                }
                if (stop != null)
                {
                    return stop.Value;
                }
                lock (_copyLock)
                {
                    if (readFailed)
                    {
                        _failed.Add(item);
                    }
                    else
                    {
                        _pending.Remove(item);
                    }
                }
                done += itemSize - itemDone;
            }

            Report(total, total, copied, clock);
            lock (_copyLock)
            {
                // The program lists the failed items for this code (see FailedSourceItems).
                return _failed.Count > 0 ? ErrorCode.ErrorCode_LicenseSystemFailed : ErrorCode.ErrorCode_NoError;
            }
        }

        /// <summary>
        /// Makes the root and the items' folders and a file in each: no permission → CopyProtected,
        /// any other failure → TargetCapacityExceeded; null when all can be written.
        /// </summary>
        private static ErrorCode? CheckDestination(string root, List<ItemBase> items)
        {
            try
            {
                var folders = new[] { root }.Concat(items.Where(i => i.Files.Count > 0).Select(i => Path.GetDirectoryName(Destination(root, i))));
                foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(folder);
                    string probe = Path.Combine(folder, Path.GetRandomFileName());
                    using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                }
                return null;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return e is UnauthorizedAccessException ? ErrorCode.ErrorCode_CopyProtected : ErrorCode.ErrorCode_TargetCapacityExceeded;
            }
        }

        /// <summary>Percent done; seconds left from the rate copied so far.</summary>
        private void Report(long done, long total, long copied, Stopwatch clock)
        {
            float percent = total > 0 ? (float)(done * 100.0 / total) : 100f;
            double seconds = clock.Elapsed.TotalSeconds;
            int left = copied > 0 && seconds > 0 ? (int)((total - done) / (copied / seconds)) : 0;
            if (!_stopped)
            {
                OnProgress?.Invoke(percent, new ProgressDetail { EstimatedDuration = left });
            }
        }

        private static string Destination(string root, ItemBase item)
        {
            var parts = new List<string> { root };
            parts.AddRange(item.PathSegments.Select(Clean).Where(s => s.Length > 0));
            string name = Clean(item.NameAndPath.Name);
            if (name.Length == 0)
            {
                name = Path.GetFileNameWithoutExtension(item.Files[0]);
            }
            parts.Add(name + Path.GetExtension(item.Files[0]));
            return Path.Combine(parts.ToArray());
        }

        /// <summary>A file or folder name: characters a name can't hold become '_'.</summary>
        private static string Clean(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string((name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        private static long SizeOf(string file)
        {
            try { return new FileInfo(file).Length; }
            catch (Exception e) when (IsFileError(e)) { return 0; }
        }

        private static bool IsFileError(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                || e is NotSupportedException || e is System.Security.SecurityException;
        }

        /// <summary>ERROR_DISK_FULL (112) or ERROR_HANDLE_DISK_FULL (39).</summary>
        private static bool IsDiskFull(Exception e)
        {
            int code = e.HResult & 0xFFFF;
            return e is IOException && (code == 112 || code == 39);
        }
    }
}
