// Stand-in for the maker's usage-statistics client (NeGA); see README.
// Items wait in a queue that a timer empties; they are sent nowhere (no server, no network).
using System.Collections.Generic;
using System.Threading;

namespace NeGA
{
    public class StartupInfo
    {
        public string TrackingId { get; set; }
        public string ClientId { get; set; }
        public string Domain { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string Solution { get; set; }
        public int OneSessionCount { get; set; }
        public int IntervalInMilliseconds { get; set; }
    }

    public abstract class TrackedItem
    {
        public string Screen { get; set; }
    }

    public class TrackEvent : TrackedItem
    {
        public string Category { get; set; }
        public string Action { get; set; }
        public string Label { get; set; }
    }

    public class TrackPageView : TrackedItem
    {
        public string PageUrl { get; set; }
    }

    public class TrackCustomData : TrackedItem
    {
        public uint Position { get; set; }
        public string Value { get; set; }
    }

    public class TrackerManager
    {
        private readonly Queue<TrackedItem> _queue = new Queue<TrackedItem>();
        private Timer _timer;

        public int QueuedItemCount
        {
            get { lock (_queue) return _queue.Count; }
        }

        public void StartAnalyticsTrack(StartupInfo info)
        {
            _timer = new Timer(_ => SendQueued(), null, info.IntervalInMilliseconds, info.IntervalInMilliseconds);
        }

        public void StopAnalyticsTrack()
        {
            _timer?.Dispose();
            _timer = null;
            SendQueued();
        }

        public void TrackItem(TrackedItem item)
        {
            lock (_queue) _queue.Enqueue(item);
        }

        // There is no server: the items are taken off the queue and dropped.
        private void SendQueued()
        {
            lock (_queue) _queue.Clear();
        }
    }
}
