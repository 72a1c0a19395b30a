/*
 * Base view model for one source item: it holds the wrapped D2DSourceItem, the selection and
 * playing state, the last playback position and the HD and unknown audio flags that subclasses
 * set. Factory picks the subclass by item type, and subclasses raise Changed through
 * NotifyChangedEvent when an edit alters the item.
 */
namespace Disc2Device {
    using D2DCOM;
    using Helper;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public abstract class SourceItemVM : NotifyPropertyBase {
        private bool _isPlaying;
        protected bool _isOnlyHDAudio;
        protected bool _isOnlyUnknownAudio;
        protected bool _isOnlyUnknowAudio;

        /// <summary>
        /// LastPlaybackPosition starts at zero; the other constructor leaves it at TimeSpan's
        /// default, which is also zero.
        /// </summary>
        public SourceItemVM()
        {
            this.LastPlaybackPosition = TimeSpan.Zero;
        }

        public SourceItemVM(D2DSourceItem sourceItem)
        {
            this.SourceItem = sourceItem;
        }

        public event EventHandler Changed;

        /// <summary>
        /// Returns null for a null item or for any type other than aggregate and audio track; index
        /// reaches only the aggregate view model, and -1 is its default.
        /// </summary>
        public static SourceItemVM Factory(D2DSourceItem item, int index = -1)
        {
            if (item == null)
            {
                return null;
            }
            switch (item.ItemType)
            {
                case SourceItemType.AggregateItemType:
                    return new AggregateSourceItemVM(item, index);

                case SourceItemType.AudioTrack:
                    return new AudioCDSourceItemVM(item);
            }
            return null;
        }

        protected IEnumerable<ID2DAudioSourceItem> GetAudioStreams()
        {
            // An iterator: nothing runs until enumeration, and the stream count is read once when
            // it starts, e.g. a count of 3 yields items 0, 1 and 2.
            ID2DAggregateSourceItem AggregateSourceItem = this.SourceItem as ID2DAggregateSourceItem;
            uint streamCount = AggregateSourceItem.GetAudioItemCount();
            for (uint i = 0; i < streamCount; i++)
            {
                ID2DAudioSourceItem item;
                AggregateSourceItem.GetAudioItem(i, out item);
                yield return item;
            }
        }

        protected void NotifyChangedEvent()
        {
            if (this.Changed != null)
            {
                this.Changed(this, EventArgs.Empty);
            }
        }

        public virtual void SetFlatIndex(int index)
        {
        }

        public virtual int GetDefaultAudioIndex()
        {
            return 0;
        }

        public virtual void UpdateMetadata()
        {
        }

        public abstract int ItemNo { get; }

        public bool IsOnlyHDAudio =>
            this._isOnlyHDAudio;

        public bool IsOnlyUnknowAudio =>
            this._isOnlyUnknowAudio;

        public virtual bool IsSelected {
            get
            {
                // Stays false when SourceItem is null or the COM read fails.
                bool result = false;
                Infra.SafeCOMCall(delegate {
                    result = this.SourceItem.IsSelected;
                });
                return result;
            }
            set {
                if ((this.SourceItem != null) && (value != this.IsSelected))
                {
                    // Select and the IsSelected notification share one SafeCOMCall, so a failed
                    // Select raises no PropertyChanged, but Changed below is still raised.
                    Infra.SafeCOMCall(delegate {
                        this.SourceItem.Select(value);
                        this.OnPropertyChanged("IsSelected");
                    });
                    this.NotifyChangedEvent();
                }
            }
        }

        public TimeSpan LastPlaybackPosition { get; set; }

        public bool IsPlaying {
            get => 
                this._isPlaying;
            set {
                if (value != this._isPlaying)
                {
                    this._isPlaying = value;
                    this.OnPropertyChanged("IsPlaying");
                }
            }
        }

        public D2DSourceItem SourceItem { get; private set; }

        public TimeSpan Duration { get; protected set; }

        public abstract string ParentName { get; set; }

        public virtual string Title { get; set; }
    }
}
