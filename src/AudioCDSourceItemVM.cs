/*
 * Wraps an audio-track D2DSourceItem as a view model whose properties read and write the item's
 * metadata through ID2DAudioSourceItem. Every COM access runs inside Infra.SafeCOMCall, so a
 * failed read yields a default and a failed write is dropped, and the getters put localized
 * placeholder strings in place of empty values. Most setters write only when the value differs
 * from what is stored, and then raise Changed. UpdateMetadata refreshes the cached track number,
 * raises property notifications and rebuilds the item's NameAndPath: the path is album artist then
 * album, and the name is the padded number plus the title.
 */
namespace Disc2Device {
    using D2DCOM;
    using System;

    public class AudioCDSourceItemVM : SourceItemVM {
        /// <summary>
        /// Cached by UpdateMetadata; stays 0 when the metadata read or the Int32 conversion fails.
        /// </summary>
        private int _itemNo;

        public AudioCDSourceItemVM() {
        }

        public AudioCDSourceItemVM(D2DSourceItem sourceItem) : base(sourceItem) {
            // Only audio track items are accepted, the same type Factory sends here.
            if ((sourceItem == null) || (sourceItem.ItemType != SourceItemType.AudioTrack)) {
                throw new ArgumentException();
            }
            // The metadata value is parsed as seconds using the current culture, e.g. "245.5"
            // gives 00:04:05.5; a null value or a non-numeric string makes the lambda throw, which
            // leaves Duration at TimeSpan.Zero.
            base.Duration = Infra.SafeCOMCall<TimeSpan>(TimeSpan.Zero, () => TimeSpan.FromSeconds(Convert.ToDouble((base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 2046401074).ToString())));
            Infra.SafeCOMCall(delegate {
                // Any non-null codec value marks the item as HD-only; the codec string itself is
                // not inspected here.
                if ((base.SourceItem as ID2DAudioSourceItem).GetMetadata(MetadataId.SG_CodecAbsolute) != null) {
                    base._isOnlyHDAudio = true;
                }
            });
            Infra.SafeCOMCall(delegate {
                (base.SourceItem as ID2DAudioSourceItem).Bitrate = 0xe0;
            });
            // Runs last, after the base constructor has stored SourceItem, because it reads
            // metadata and rebuilds NameAndPath from it.
            this.UpdateMetadata();
        }

        public string Artist {
            get => 
                Infra.SafeCOMCall<string>(string.Empty, delegate {
                    // A null metadata object makes ToString throw, so the getter then returns
                    // string.Empty from SafeCOMCall instead of the placeholder.
                    string artist = (base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 1280822963).ToString();
                    if (!string.IsNullOrEmpty(artist)) {
                        return artist;
                    }
                    return Helper.StringLoader.LoadString("idsUnknownArtist");
                });
            set => 
                Infra.SafeCOMCall(delegate {
                    // The new value is compared with the raw stored value, not with the getter's
                    // placeholder, so setting the placeholder text writes it as real metadata.
                    if (value != (base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 1280822963).ToString()) {
                        (base.SourceItem as ID2DAudioSourceItem).SetMetadata((MetadataId) 1280822963, value);
                        base.NotifyChangedEvent();
                    }
                });
        }

        public string AlbumArtist {
            get {
                string albumArtist = Infra.SafeCOMCall<string>(string.Empty, () => (base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 803610081).ToString());
                // Fallback order is the stored album artist, then the various-artists string when
                // the flag metadata converts to true, then the unknown-artist string. E.g. an
                // empty album artist with the flag true gives the various-artists string; a failed
                // flag read counts as false.
                if (Infra.SafeCOMCall<bool>(false, () => Convert.ToBoolean((base.SourceItem as ID2DAudioSourceItem).GetMetadata(unchecked((MetadataId) (-718423031))))) && string.IsNullOrEmpty(albumArtist)) {
                    albumArtist = Helper.StringLoader.LoadString("idsVariousArtists");
                }
                if (string.IsNullOrEmpty(albumArtist)) {
                    albumArtist = Helper.StringLoader.LoadString("idsUnknownArtist");
                }
                return albumArtist;
            }
            set => 
                Infra.SafeCOMCall(delegate {
                    if (value != (base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 803610081).ToString()) {
                        (base.SourceItem as ID2DAudioSourceItem).SetMetadata((MetadataId) 803610081, value);
                        // The path is rebuilt through the getter, so an empty value gets its
                        // placeholder as in SetPath.
                        base.SourceItem.NameAndPath.Path.Clear();
                        base.SourceItem.NameAndPath.Path.Append(this.AlbumArtist);
                        base.SourceItem.NameAndPath.Path.Append(this.ParentName);
                        base.NotifyChangedEvent();
                    }
                });
        }

        public override int ItemNo =>
            this._itemNo;

        public override string Title {
            get => 
                Infra.SafeCOMCall<string>(string.Empty, delegate {
                    string title = (base.SourceItem as ID2DAudioSourceItem).GetMetadata(unchecked((MetadataId) (-1973750809))).ToString();
                    if (!string.IsNullOrEmpty(title)) {
                        return title;
                    }
                    return Helper.StringLoader.LoadString("idsUnknownTitle");
                });
            set {
                Infra.SafeCOMCall(delegate {
                    if (value != (base.SourceItem as ID2DAudioSourceItem).GetMetadata(unchecked((MetadataId) (-1973750809))).ToString()) {
                        (base.SourceItem as ID2DAudioSourceItem).SetMetadata(unchecked((MetadataId) (-1973750809)), value);
                        base.NotifyChangedEvent();
                    }
                });
                // Runs even when the title is unchanged, so NameAndPath.Name is rebuilt from the
                // current title and number.
                this.UpdateMetadata();
            }
        }

        public override string ParentName {
            get => 
                Infra.SafeCOMCall<string>(string.Empty, delegate {
                    string album = (base.SourceItem as ID2DAudioSourceItem).GetMetadata(MetadataId.MetadataId_Album).ToString();
                    if (string.IsNullOrEmpty(album)) {
                        return Helper.StringLoader.LoadString("idsUnknownAlbum");
                    }
                    return album;
                });
            set => 
                Infra.SafeCOMCall(delegate {
                    (base.SourceItem as ID2DAudioSourceItem).SetMetadata(MetadataId.MetadataId_Album, value);
                    // Unlike the other setters, this one writes without comparing and raises no
                    // Changed; it only rebuilds the path.
                    this.SetPath();
                });
        }

        public override void UpdateMetadata()
        {
            ID2DMetadataProvider sourceItem = (ID2DMetadataProvider) base.SourceItem;
            this._itemNo = Infra.SafeCOMCall<int>(0, () => Convert.ToInt32(sourceItem.GetMetadata((MetadataId) 1109891994)));
            // Passes the stored value through the Artist setter, which writes only on a
            // difference, so an unchanged artist writes nothing and raises no Changed.
            this.Artist = Infra.SafeCOMCall<string>(string.Empty, () => (base.SourceItem as ID2DAudioSourceItem).GetMetadata((MetadataId) 1280822963).ToString());
            base.OnPropertyChanged("ItemNo");
            base.OnPropertyChanged("Title");
            base.OnPropertyChanged("Artist");
            base.OnPropertyChanged("ParentName");
            base.OnPropertyChanged("AlbumArtist");
            this.SetPath();
            // For ItemNo 3 and the title "Intro" the name is "03 Intro"; numbers with three or
            // more digits are not cut.
            base.SourceItem.NameAndPath.Name = $"{this.ItemNo:00} {this.Title}";
        }

        private void SetPath()
        {
            // The path is cleared and refilled from the getters, so an empty album artist or album
            // lands in the path as its placeholder.
            base.SourceItem.NameAndPath.Path.Clear();
            base.SourceItem.NameAndPath.Path.Append(this.AlbumArtist);
            base.SourceItem.NameAndPath.Path.Append(this.ParentName);
        }
    }
}
