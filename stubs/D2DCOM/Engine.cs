// Stand-in for the disc engine (D2DCOM); see README.
// The controller: reads the source, offers the destinations, sends (Transcode.cs). Callbacks are
// raised from worker threads, as the engine does. There is no album lookup service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace D2DCOM
{
    public interface D2DController
    {
        event SourceDetectedEventHandler OnSourceDetected;
        event SourceItemEventHandler OnSourceItem;
        event ProgressEventHandler OnProgress;
        event FatalErrorEventHandler OnFatalError;
        event MetadataArrivalEventHandler OnMetadataArrival;
        event MetadataMismatchEventHandler OnMetadataMismatch;
        event MetadataNoMatchEventHandler OnMetadataNoMatch;
        event MetadataQueryStartEventHandler OnMetadataQueryStart;
        event TargetChangedEventHandler OnTargetChanged;

        string Proxy { set; }
        /// <summary>The items of the last send that could not be read.</summary>
        IEnumerable FailedSourceItems { get; }

        /// <summary>Reads the source on a worker thread: OnSourceDetected, then OnSourceItem per item.</summary>
        void SetAndInitSource(D2DSource source);
        void EnumerateTargets(TargetType type, out EnumD2DTarget targets);
        void CreateLocalFolderTarget(string name, string path, bool restrictToPath, out D2DTarget target);
        /// <summary>Reads the drives again and frees the buffer (CoTaskMem).</summary>
        void NotifyDeviceArrival(IntPtr dbt);
        void StartTranscode(D2DTarget target);
        void RestartOnError(D2DTarget target);
        void CancelTranscode();
        /// <summary>Stops everything without further callbacks.</summary>
        void Cancel();
        void ResetBrowseLocations();
        void SelectMatch(IDiskInfo match);
    }

    public partial class D2DControllerClass : D2DController
    {
        private readonly object _lock = new object();
        private List<ItemBase> _items = new List<ItemBase>();
        private List<D2DTargetClass> _drives = new List<D2DTargetClass>();
        private Timer _drivePoll;
        private volatile bool _stopped;

        public event SourceDetectedEventHandler OnSourceDetected;
        public event SourceItemEventHandler OnSourceItem;
        public event ProgressEventHandler OnProgress;
        public event FatalErrorEventHandler OnFatalError;
        public event MetadataArrivalEventHandler OnMetadataArrival;
#pragma warning disable 67 // never raised: there is no lookup service, so there are never matches
        public event MetadataMismatchEventHandler OnMetadataMismatch;
#pragma warning restore 67
        public event MetadataNoMatchEventHandler OnMetadataNoMatch;
        public event MetadataQueryStartEventHandler OnMetadataQueryStart;
        public event TargetChangedEventHandler OnTargetChanged;

        /// <summary>Kept; there is no service to reach through it.</summary>
        public string Proxy { get; set; }

        public void SetAndInitSource(D2DSource source)
        {
            string path = source.SelectedPath;
            bool lookup = source.IsSupportGracenote;
            new Thread(() => ReadSource(path, lookup)) { IsBackground = true, Name = "D2DCOM source" }.Start();
        }

        private void ReadSource(string path, bool lookup)
        {
            SourceType type;
            int flags;
            List<ItemBase> items = SourceReader.Read(path, out type, out flags);
            lock (_lock)
            {
                _items = items;
            }
            OnSourceDetected?.Invoke(type, flags);
            if (type == SourceType.Unsupported)
            {
                return;
            }
            if (items.Count == 0)
            {
                OnSourceItem?.Invoke(null, 0);
            }
            foreach (ItemBase item in items)
            {
                if (_stopped)
                {
                    return;
                }
                OnSourceItem?.Invoke(item, items.Count);
            }
            if (type == SourceType.AudioCD && lookup && !_stopped)
            {
                OnMetadataQueryStart?.Invoke();
                OnMetadataNoMatch?.Invoke();
            }
        }

        /// <summary>Takes album, album artist and track texts from the match, then OnMetadataArrival.</summary>
        public void SelectMatch(IDiskInfo match)
        {
            if (match == null)
            {
                return;
            }
            List<ITrackInfo> tracks = match.Tracks == null ? new List<ITrackInfo>() : match.Tracks.OfType<ITrackInfo>().ToList();
            lock (_lock)
            {
                foreach (TrackItem item in _items.OfType<TrackItem>())
                {
                    item.SetMetadata(MetadataId.MetadataId_Album, match.AlbumName ?? string.Empty);
                    item.SetMetadata(MetadataId.MetadataId_AlbumArtist, match.AlbumArtist ?? string.Empty);
                    ITrackInfo track = tracks.FirstOrDefault(t => t != null && Equals(t.Number, item.GetMetadata(MetadataId.MetadataId_TrackNumber)));
                    if (track != null)
                    {
                        item.SetMetadata(MetadataId.MetadataId_TrackTitle, track.title ?? string.Empty);
                        item.SetMetadata(MetadataId.MetadataId_Artist, track.Artist ?? string.Empty);
                    }
                }
            }
            ThreadPool.QueueUserWorkItem(_ => OnMetadataArrival?.Invoke());
        }

        public void EnumerateTargets(TargetType type, out EnumD2DTarget targets)
        {
            var found = new List<D2DTarget>();
            if (type == TargetType.TargetType_All || type == TargetType.BurnTarget)
            {
                lock (_lock)
                {
                    _drives = D2DTargetClass.RemovableDrives();
                    found.AddRange(_drives);
                    // Unplugging raises no message the program passes on, so the drives are also
                    // read every two seconds.
                    if (_drivePoll == null && !_stopped)
                    {
                        _drivePoll = new Timer(PollDrives, null, 2000, Timeout.Infinite);
                    }
                }
            }
            targets = new TargetEnumerator(found);
        }

        public void CreateLocalFolderTarget(string name, string path, bool restrictToPath, out D2DTarget target)
        {
            target = D2DTargetClass.LocalFolder(name, path, restrictToPath);
        }

        public void NotifyDeviceArrival(IntPtr dbt)
        {
            RefreshDrives();
            Marshal.FreeCoTaskMem(dbt);
        }

        private void PollDrives(object state)
        {
            if (_stopped)
            {
                return;
            }
            RefreshDrives();
            lock (_lock)
            {
                if (!_stopped)
                {
                    _drivePoll.Change(2000, Timeout.Infinite);
                }
            }
        }

        /// <summary>Reads the drives and raises OnTargetChanged for each one gone or new.</summary>
        private void RefreshDrives()
        {
            List<D2DTargetClass> removed, added;
            lock (_lock)
            {
                List<D2DTargetClass> now = D2DTargetClass.RemovableDrives();
                removed = _drives.Where(d => !now.Any(n => n.UniqueId == d.UniqueId)).ToList();
                added = now.Where(n => !_drives.Any(d => d.UniqueId == n.UniqueId)).ToList();
                _drives = _drives.Except(removed).Concat(added).ToList();
            }
            foreach (D2DTargetClass target in removed)
            {
                OnTargetChanged?.Invoke(false, target);
            }
            foreach (D2DTargetClass target in added)
            {
                OnTargetChanged?.Invoke(true, target);
            }
        }

        public void ResetBrowseLocations()
        {
            BrowseLocations.Reset();
        }

        public void Cancel()
        {
            lock (_lock)
            {
                _stopped = true;
                if (_drivePoll != null)
                {
                    _drivePoll.Dispose();
                }
            }
            StopCopy();
        }
    }
}
