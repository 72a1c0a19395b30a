/*
 * Drives a preview player for one source item at a time, keeping volume, mute, audio stream,
 * position and play state in bindable properties. All player calls go through the object's
 * Dispatcher wrapped in Infra.SafeCOMCall. The preview is created lazily by the Preview getter for
 * the current item and configured from the stored settings. While playing, a 300 ms timer polls
 * the player's state and position. An item change requested during playback is parked in
 * _nextSourceItem and applied when IsPlaying turns false, which Pause, Stop, the poll or
 * Play(item) can cause.
 */
namespace Disc2Device {
    using D2DCOM;
    using Helper;
    using Ellemex.License;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;

    public class PlaybackControllerVM : DispatcherObject, IDisposable, INotifyPropertyChanged {
        /// <summary>
        /// Lets only one Play(item) setup be queued at a time; it is cleared once the queued setup
        /// finishes.
        /// </summary>
        private InterlockedFlag _setupIsStarted = new InterlockedFlag();
        private ID2DPreview _preview;
        private Timer _timer;
        private double _volume;
        private bool _isMuted;
        private bool _isSeeking;
        private bool _isActive;
        private bool _isAudioOnly;
        private bool _isPlaying;
        private int _audioIndex;
        private TimeSpan _duration;
        private TimeSpan _position;
        private SourceItemVM _sourceItem;
        /// <summary>
        /// Item waiting to replace _sourceItem; SetSourceItem applies it when IsPlaying becomes
        /// false.
        /// </summary>
        private SourceItemVM _nextSourceItem;
        private IntPtr _previewWindow;
        /// <summary>
        /// Set first in Dispose so that the IsPlaying change made by Stop does not apply a pending
        /// item.
        /// </summary>
        private bool mIsDisposed;

        public PlaybackControllerVM(IntPtr previewWindow)
        {
            this._previewWindow = previewWindow;
            this.Volume = 1.0;
            this.IsMuted = false;
            // 100 seconds is the duration shown whenever no item with a preview is active.
            this.Duration = TimeSpan.FromSeconds(100.0);
            // System.Timers.Timer raises Elapsed on a pool thread and starts disabled; only the
            // IsPlaying setter enables it.
            this._timer = new Timer(300.0);
            this._timer.Elapsed += delegate (object sender, ElapsedEventArgs e) {
                this.UpdateState();
            };
            this.mIsDisposed = false;
        }

        private void BeginSafeInvoke(Action action)
        {
            // Queues the action on the dispatcher and returns at once; any exception it throws is
            // swallowed by SafeCOMCall.
            base.Dispatcher.BeginInvoke(new Action(delegate {
                Infra.SafeCOMCall(delegate {
                    action();
                });
            }));
        }

        private void SafeInvoke(Action action)
        {
            // Blocks until the dispatcher has run the action, so callers can rely on its effect
            // afterwards; exceptions are swallowed.
            base.Dispatcher.Invoke(new Action(delegate {
                Infra.SafeCOMCall(delegate {
                    action();
                });
            }));
        }

        private void SetPlaybackPosition()
        {
            if (this.IsActive)
            {
                this.BeginSafeInvoke(delegate {
                    this.Preview.Position = this._position.Ticks;
                });
            }
        }

        public bool SetSourceItem(SourceItemVM sourceItem)
        {
            // The request is recorded first so that a call made during playback is applied once
            // playback stops; false tells the caller the change was deferred.
            this._nextSourceItem = sourceItem;
            if (this.IsPlaying)
            {
                return false;
            }
            if (sourceItem == this._sourceItem)
            {
                return true;
            }
            // Play, Pause, seeking, the display area and the volume, mute and audio setters all
            // check this before touching the player.
            this.IsActive = (sourceItem != null) && sourceItem.SourceItem.HasPreview;
            this._sourceItem = sourceItem;
            this.IsAudioOnly = sourceItem is AudioCDSourceItemVM;
            // Position resumes from the item's saved LastPlaybackPosition, which Pause records.
            this.Position = (sourceItem != null) ? sourceItem.LastPlaybackPosition : TimeSpan.FromSeconds(0.0);
            this.AudioIndex = (sourceItem != null) ? sourceItem.GetDefaultAudioIndex() : 0;
            this.OnPropertyChanged("CurrentTitle");
            if (this._preview != null)
            {
                // IsPlaying is already false here, since the method returns early otherwise, so
                // Stop's IsPlaying assignment raises nothing and does not re-enter SetSourceItem.
                // Dropping _preview makes the next Preview access build a player for the new item.
                this.Stop();
                this._preview = null;
            }
            if (this.IsActive)
            {
                this.Duration = sourceItem.Duration;
            }
            else
            {
                this.Duration = TimeSpan.FromSeconds(100.0);
            }
            return true;
        }

        public void Dispose()
        {
            this.mIsDisposed = true;
            // Stop must run before InvokeShutdown, because it waits on the dispatcher through
            // SafeInvoke.
            this.Stop();
            base.Dispatcher.InvokeShutdown();
            this._sourceItem = null;
            this._nextSourceItem = null;
            this._preview = null;
            if (this._timer != null)
            {
                this._timer.Dispose();
            }
            this._timer = null;
            this._isActive = false;
        }

        public void OnPropertyChanged(string strPropertyName)
        {
            PropertyChangedEventHandler propertyChangedEvent = this.PropertyChanged;
            if (propertyChangedEvent != null)
            {
                propertyChangedEvent(this, new PropertyChangedEventArgs(strPropertyName));
            }
        }

        public void Pause()
        {
            if (this.IsActive && this.IsPlaying)
            {
                this.BeginSafeInvoke(delegate {
                    if (this._sourceItem != null)
                    {
                        // Saved so that SetSourceItem restores this position when the item is
                        // selected again.
                        this._sourceItem.LastPlaybackPosition = this.Position;
                    }
                    this._timer.Enabled = false;
                    this.Preview.Pause();
                    this.IsPlaying = false;
                });
            }
        }

        public void Play()
        {
            if (this.IsActive && !this.IsPlaying)
            {
                this.BeginSafeInvoke(delegate {
                    this.Preview.Play();
                    this.IsPlaying = true;
                });
            }
        }

        public void SetDisplayArea(int width, int height)
        {
            if (this.IsActive)
            {
                this.BeginSafeInvoke(delegate {
                    this.Preview.DisplayArea = new tagSIZE { cx = width, cy = height };
                });
            }
        }

        public void Stop()
        {
            // An existing preview is stopped even when the item that replaces it has none, so
            // IsActive may already be false here.
            if (this._preview != null)
            {
                this._timer.Enabled = false;
                this.SafeInvoke(delegate {
                    this.Preview.Stop();
                });
                // If IsPlaying was true, clearing it applies any pending item unless the
                // controller has been disposed.
                this.IsPlaying = false;
            }
        }

        private void UpdateState()
        {
            this.BeginSafeInvoke(delegate {
                // Any state other than (PreviewState)0 counts as stopped, which ends playback and
                // applies a pending item. A newly applied item keeps the position it resumes from.
                SourceItemVM polledItem = this._sourceItem;
                this.IsPlaying = this.Preview.State == (PreviewState) 0;
                // Skipped while the user seeks, so the polled player position does not overwrite
                // the value being dragged.
                if (!this.IsSeeking && polledItem == this._sourceItem)
                {
                    TimeSpan time = TimeSpan.FromTicks(this.Preview.Position);
                    if (time != this.Position)
                    {
                        // Writes the field rather than Position, because the Position setter would
                        // push the value back to the player as a seek.
                        this._position = time;
                        this.OnPropertyChanged("Position");
                    }
                }
            });
        }

        public void Play(SourceItemVM sourceItem)
        {
            // Proceeds only when the flag's Set returns false; the setup is queued, and the Clear
            // in the finally block lets the next call through.
            if (this.IsActive && !this._setupIsStarted.Set())
            {
                // Set before queuing, so while active the new stream index goes to the current
                // preview and is also stored for any preview built later.
                this.AudioIndex = (sourceItem != null) ? sourceItem.GetDefaultAudioIndex() : 0;
                this.BeginSafeInvoke(delegate {
                    try
                    {
                        // Switching items while playing: pausing and clearing IsPlaying runs
                        // SetSourceItem on the parked item, which drops the old preview, so the
                        // Preview calls below build and play one for the new item.
                        if (this.IsPlaying && (sourceItem != this._sourceItem))
                        {
                            this._nextSourceItem = sourceItem;
                            this._timer.Enabled = false;
                            this.Preview.Pause();
                            this.IsPlaying = false;
                        }
                        // Playback starts from the beginning whether or not the item changed.
                        this.Preview.Position = 0L;
                        if (!this.IsPlaying)
                        {
                            this.Preview.Play();
                            this.IsPlaying = true;
                        }
                    }
                    finally
                    {
                        this._setupIsStarted.Clear();
                    }
                });
            }
        }

        public bool IsSeeking {
            get => 
                this._isSeeking;
            set {
                if (this._isSeeking != value)
                {
                    this._isSeeking = value;
                    // Seeking ends by pushing the final Position to the player; while seeking, the
                    // Position setter holds the value back.
                    if (!value)
                    {
                        this.SetPlaybackPosition();
                    }
                }
            }
        }

        public bool IsActive {
            get => 
                this._isActive;
            set {
                if (this._isActive != value)
                {
                    this._isActive = value;
                    this.OnPropertyChanged("IsActive");
                }
            }
        }

        public ID2DPreview Preview {
            get
            {
                // Built on first use for the current item and configured from the stored mute,
                // volume and audio index, so it matches settings changed while no preview existed.
                if (this._preview == null)
                {
                    using (AdvertisingSessionWrapper wrapper = new AdvertisingSessionWrapper((EllemexAdverSessionMode) 1))
                    {
                        // SafeInvoke swallows failures, so the getter can return null, or a
                        // preview whose settings were only partly applied.
                        this.SafeInvoke(delegate {
                            this._preview = this._sourceItem.SourceItem.GetPreview(this._previewWindow.ToInt32());
                            this._preview.Muted = this.IsMuted;
                            this._preview.Volume = (float)this.Volume;
                            this._preview.AUDIO = this.AudioIndex;
                        });
                        // When DisplayMessages returns this result, the preview is built and
                        // configured again, replacing the first one.
                        if (wrapper.DisplayMessages(string.Empty) == (DisplayMessagesResult) 3)
                        {
                            this.SafeInvoke(delegate {
                                this._preview = this._sourceItem.SourceItem.GetPreview(this._previewWindow.ToInt32());
                                this._preview.Muted = this.IsMuted;
                                this._preview.Volume = (float)this.Volume;
                                this._preview.AUDIO = this.AudioIndex;
                            });
                        }
                    }
                }
                return this._preview;
            }
        }

        public bool IsAudioOnly {
            get => 
                this._isAudioOnly;
            set {
                if (this._isAudioOnly != value)
                {
                    this._isAudioOnly = value;
                    this.OnPropertyChanged("IsAudioOnly");
                }
            }
        }

        public bool IsPlaying {
            get => 
                this._isPlaying;
            set {
                if (this._isPlaying != value)
                {
                    this._isPlaying = value;
                    this.OnPropertyChanged("IsPlaying");
                    // The timer stops first and restarts last, so no poll runs while a pending
                    // item is being applied.
                    if (!value)
                    {
                        this._timer.Enabled = false;
                    }
                    SourceItemVM sourceItem = this._sourceItem;
                    if (sourceItem != null)
                    {
                        sourceItem.IsPlaying = value;
                    }
                    if (!value && !this.mIsDisposed)
                    {
                        // The pending item is applied when playback stops; SetSourceItem returns
                        // at once if it equals the current item.
                        this.SetSourceItem(this._nextSourceItem);
                    }
                    if (value)
                    {
                        this._timer.Enabled = true;
                    }
                }
            }
        }

        public TimeSpan Duration {
            get => 
                this._duration;
            set {
                if (this._duration != value)
                {
                    this._duration = value;
                    this.OnPropertyChanged("Duration");
                }
            }
        }

        public TimeSpan Position {
            get => 
                this._position;
            set {
                if (this._position != value)
                {
                    this._position = value;
                    this.OnPropertyChanged("Position");
                    // Held back while seeking; IsSeeking pushes the value when seeking ends.
                    if (!this.IsSeeking)
                    {
                        this.SetPlaybackPosition();
                    }
                }
            }
        }

        public bool IsMuted {
            get => 
                this._isMuted;
            set {
                if (this._isMuted != value)
                {
                    this._isMuted = value;
                    this.OnPropertyChanged("IsMuted");
                    // Pushed only when active; otherwise the Preview getter applies the stored
                    // value when it builds a player.
                    if (this.IsActive)
                    {
                        this.BeginSafeInvoke(delegate {
                            this.Preview.Muted = value;
                        });
                    }
                }
            }
        }

        public int AudioIndex {
            get => 
                this._audioIndex;
            set {
                // Raises no PropertyChanged, unlike the other settings.
                if (this._audioIndex != value)
                {
                    this._audioIndex = value;
                    if (this.IsActive)
                    {
                        this.BeginSafeInvoke(delegate {
                            this.Preview.AUDIO = value;
                        });
                    }
                }
            }
        }

        public double Volume {
            get => 
                this._volume;
            set {
                if (this._volume != value)
                {
                    this._volume = value;
                    this.OnPropertyChanged("Volume");
                    if (this.IsActive)
                    {
                        this.BeginSafeInvoke(delegate {
                            // The player takes the volume as a float; the default of 1.0 is set in
                            // the constructor.
                            this.Preview.Volume = (float)value;
                        });
                    }
                }
            }
        }

        public string CurrentTitle {
            get
            {
                if (this._sourceItem == null)
                {
                    return string.Empty;
                }
                // Has no setter; SetSourceItem raises its change notification when the item
                // changes.
                return this._sourceItem.Title;
            }
        }

        public SourceItemVM CurrentSourceItem =>
            this._sourceItem;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
