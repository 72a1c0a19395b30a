/*
 * Presents one audio stream of a source item as a checkable entry titled with its language name.
 * The constructor reads the stream's codec and, for HD or unknown codecs, sets the matching flag
 * and leaves the stream unchecked and deselected; the caller-supplied index is kept as AudioIndex.
 */
namespace Disc2Device {
    using D2DCOM;
    using System;
    using System.Diagnostics;

    public class AudioSourceItemVM : SourceItemVM {
        private bool _isChecked;

        public AudioSourceItemVM(D2DSourceItem sourceItem, int index) : base(sourceItem) {
            this.AudioIndex = index;
            if ((sourceItem == null) || (sourceItem.ItemType != SourceItemType.AudioTrack)) {
                throw new ArgumentException();
            }
            string languageCode = Infra.SafeCOMCall<string>(string.Empty, delegate {
                object codec = (sourceItem as ID2DAudioSourceItem).GetMetadata(MetadataId.SG_CodecAbsolute);
                Trace.TraceInformation("AudioSourceItemVM -> codec = " + ((codec != null) ? codec.ToString() : "Null") + "; AudioIndex = " + this.AudioIndex);
                // The suffix checks ignore case, so "...codec.hdahd" matches the second test; a
                // value ending in "Codec.UNKNOWN" matches only the Codec.Unknown test, since it
                // does not end in "Codec.UNKNOW".
                if ((codec != null) && (codec.ToString().EndsWith("Codec.HDA", StringComparison.CurrentCultureIgnoreCase) || codec.ToString().EndsWith("Codec.HDAHD", StringComparison.CurrentCultureIgnoreCase))) {
                    base._isOnlyHDAudio = true;
                    this._isChecked = false;
                    base.IsSelected = false;
                } else if ((codec != null) && codec.ToString().EndsWith("Codec.Unknown", StringComparison.CurrentCultureIgnoreCase)) {
                    base._isOnlyUnknownAudio = true;
                    this._isChecked = false;
                    base.IsSelected = false;
                }
                if ((codec != null) && codec.ToString().EndsWith("Codec.UNKNOW", StringComparison.CurrentCultureIgnoreCase)) {
                    base._isOnlyUnknowAudio = true;
                    this._isChecked = false;
                    base.IsSelected = false;
                }
                // This return value is taken as a two-letter language code; any failure inside the
                // lambda yields string.Empty, which gets the unknown title below.
                return (sourceItem as ID2DAudioSourceItem).GetMetadata(unchecked((MetadataId) (-1762352088))).ToString();
            });
            base.Title = !string.IsNullOrEmpty(languageCode) ? Helper.LanguageHelper.LanguageFromTwoLetterCode(languageCode) : Helper.StringLoader.LoadString("idsUnknown");
        }

        public int AudioIndex { get; set; }

        public bool IsChecked {
            get => 
                this._isChecked;
            // Checking also selects the underlying source item, keeping the two in step.
            set {
                if (value != this._isChecked) {
                    this._isChecked = value;
                    base.IsSelected = value;
                    base.OnPropertyChanged("IsChecked");
                }
            }
        }

        public override string ParentName { get; set; }

        public override int ItemNo =>
            0;
    }
}
