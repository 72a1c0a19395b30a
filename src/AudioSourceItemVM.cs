namespace Disc2Device {
    using D2DCOM;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// One audio stream of an aggregate item, shown as a language entry with a checkbox.
    /// </summary>
    public class AudioSourceItemVM : SourceItemVM {
        private bool _isChecksed;

        public AudioSourceItemVM(D2DSourceItem sourceItem, int index) : base(sourceItem) {
            this.AudioIndex = index;
            if ((sourceItem == null) || (sourceItem.ItemType != (SourceItemType) 2)) {
                throw new ArgumentException();
            }
            // Streams with an HD or unknown codec are flagged and deselected. If any read in this
            // delegate fails, the language is never read and the title falls back to the unknown
            // text.
            string str = Infra.SafeCOMCall<string>(string.Empty, delegate {
                object obj2 = ((ID2DAudioSourceItem)(sourceItem as ID2DAudioSourceItem)).GetMetadata((MetadataId) 1538429593);
                Trace.TraceInformation("AudioSourceItemVM -> codec = " + ((obj2 != null) ? obj2.ToString() : "Null") + "; AudioIndex = " + this.AudioIndex);
                if ((obj2 != null) && (obj2.ToString().EndsWith("Codec.HDA", StringComparison.CurrentCultureIgnoreCase) || obj2.ToString().EndsWith("Codec.HDAHD", StringComparison.CurrentCultureIgnoreCase))) {
                    base._isOnlyHDAudio = true;
                    this._isChecksed = false;
                    base.IsSelected = false;
                } else if ((obj2 != null) && obj2.ToString().EndsWith("Codec.Unknown", StringComparison.CurrentCultureIgnoreCase)) {
                    base._isOnlyUnknownAudio = true;
                    this._isChecksed = false;
                    base.IsSelected = false;
                }
                // This suffix is checked apart from the one above and sets its own flag.
                if ((obj2 != null) && obj2.ToString().EndsWith("Codec.UNKNOW", StringComparison.CurrentCultureIgnoreCase)) {
                    base._isOnlyUnknowAudio = true;
                    this._isChecksed = false;
                    base.IsSelected = false;
                }
                return ((ID2DAudioSourceItem)(sourceItem as ID2DAudioSourceItem)).GetMetadata(unchecked((MetadataId) (-1762352088))).ToString();
            });
            // The stored value is a two-letter language code, turned into a display name.
            base.Title = !string.IsNullOrEmpty(str) ? Helper.LanguageHelper.LanguageFromTwoLetterCode(str) : Helper.StringLoader.LoadString("idsUnknown");
        }

        public int AudioIndex { get; set; }

        public bool IsChecked {
            get => 
                this._isChecksed;
            set {
                // The checkbox and the underlying selection change together, and only on a real
                // change.
                if (value != this._isChecksed) {
                    this._isChecksed = value;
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
