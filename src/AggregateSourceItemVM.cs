/*
 * Wraps one aggregate source item (a title holding video and audio streams) as a view model: it
 * names the item, reads its duration and frame rate, and builds the list of audio tracks a user
 * can check. Audio tracks that are only HD audio or only an unknown format are kept aside,
 * unchecked, and are not shown in AudioTracks. Video and audio streams are read lazily from the
 * item through GetVideoStreams and GetAudioStreams. Most COM reads go through Infra.SafeCOMCall
 * with a fallback value. Output size follows the last quality setting, which is stored statically
 * and applied again whenever an item is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using Disc2Device.Helper;
using Ellemex.License;

namespace Disc2Device
{
    public class AggregateSourceItemVM : SourceItemVM
    {
        #region construct
        public AggregateSourceItemVM() { }

        /// <summary>
        /// Throws ArgumentException for a null item or for any item that is not AggregateItemType.
        /// When no index is passed, the last two digits of ItemNo are used, so item 105 gets index
        /// 5.
        /// </summary>
        public AggregateSourceItemVM(D2DCOM.D2DSourceItem sourceItem, int index = -1)
            : base(sourceItem)
        {
            if(sourceItem == null || sourceItem.ItemType != D2DCOM.SourceItemType.AggregateItemType)
                throw new ArgumentException();

            if (index == -1)
                index = ItemNo % 100;

            UpdateTitleAndFileName(index);
            // Duration
            Duration = Infra.SafeCOMCall(TimeSpan.Zero,
                () =>
                {
                    double frames = 0;
                    D2DCOM.ID2DVideoSourceItem video = GetVideoStreams().FirstOrDefault();
                    if (video != null)
                    {
                        // SG_FrameCount frames at SG_FrameRate frames per second, rounded to whole
                        // seconds; a count that does not parse or no rate gives TimeSpan.Zero.
                        double framerate = Convert.ToDouble(video.GetMetadata(D2DCOM.MetadataId.SG_FrameRate));
                        if (double.TryParse(video.GetMetadata(D2DCOM.MetadataId.SG_FrameCount).ToString(), out frames) && framerate > 0)
                        { 
                            return TimeSpan.FromSeconds(Math.Round(frames / framerate)); 
                        }
                    }
                    return TimeSpan.Zero;
                }
            );

            // Framerate
            Infra.SafeCOMCall(
                () =>
                {
                    // Copies the rate read from the first video stream's metadata onto that
                    // stream's Framerate property. A failure is swallowed by SafeCOMCall and
                    // leaves the rate unchanged.
                    D2DCOM.ID2DVideoSourceItem video = GetVideoStreams().FirstOrDefault();
                    if (video != null)
                    {
                        double framerate = Convert.ToDouble(video.GetMetadata(D2DCOM.MetadataId.SG_FrameRate));
                        video.Framerate = framerate;
                    }
                }
            );

            // subitems
            AudioTracks = new ObservableCollection<AudioSourceItemVM>();

            // streams
            Infra.SafeCOMCall(() => 
            {
                // Both flags start true and stay true only if no ordinary track turns up, which
                // includes an item with no audio at all. The first ordinary track clears both
                // flags.
                _isOnlyHDAudio = true;
                _isOnlyUnknowAudio = true;
                int i = 0;
                foreach (D2DCOM.ID2DAudioSourceItem sourceItemaudio in GetAudioStreams())
                {
                    //可以针对source进行排序，如果有需要的话，目前我们缺保留原来的顺序
                    AudioSourceItemVM audioTrack = new AudioSourceItemVM(sourceItemaudio as D2DCOM.D2DSourceItem, i);
                    i++;
                    // HD-only and unknown-only tracks are unchecked and parked in their own lists.
                    // They get no PropertyChanged handler, so they never affect Languages.
                    if (audioTrack.IsOnlyHDAudio)
                    {
                        audioTrack.IsChecked = false;
                        listHDAudioTracks.Add(audioTrack);
                    }
                    else if (audioTrack.IsOnlyUnknowAudio)
                    {
                        audioTrack.IsChecked = false;
                        listUnknowAudioTracks.Add(audioTrack);
                    }
                    else
                    {
                        _isOnlyHDAudio = false;
                        _isOnlyUnknowAudio = false;
                        // Checking or unchecking a listed track raises a change notice for
                        // Languages.
                        audioTrack.PropertyChanged += audioSourceItem_PropertyChanged;
                        AudioTracks.Add(audioTrack);
                    }
                }
            });

            // select one item
            AudioSourceItemVM firstSelected = AudioTracks.FirstOrDefault(o => o.Title == LanguageHelper.UserLanguage)??AudioTracks.FirstOrDefault();
            if (firstSelected != null && !firstSelected.IsOnlyHDAudio && !firstSelected.IsOnlyUnknowAudio)
            {
                 firstSelected.IsChecked = true;
            }
        }

        /// <summary>
        /// Returns the AudioIndex of the first checked track, or of the first track if none is
        /// checked, or -1 when there are no audio tracks.
        /// </summary>
        public override int GetDefaultAudioIndex()
        {
            return AudioTracks.Count > 0
                ? (AudioTracks.FirstOrDefault(item => item.IsChecked) ?? AudioTracks.FirstOrDefault()).AudioIndex
                : -1;       
        }
        #endregion construct

        #region functions
        /// <summary>
        /// Resets the path to ParentName, then writes SG_Title and the file name from ItemNo. Items
        /// 100–199 are main movies numbered ItemNo-99, so 101 gives title number 2 and file number
        /// "002". Items 200 and up are extras numbered ItemNo-199. All others use the given index.
        /// The title uses the plain number, while the file name pads it to three digits. Once any
        /// title has been edited by the user, the static flag makes this return at once for every
        /// instance.
        /// </summary>
        void UpdateTitleAndFileName(int index)
        {
            if (isTitleChangedByUser)
                return;            
            SourceItem.NameAndPath.Path.Clear();
            SourceItem.NameAndPath.Path.Append(ParentName);
            Infra.SafeCOMCall(() =>           
            {
                if (ItemNo >= 100 && ItemNo <= 199)
                {
                    (SourceItem as D2DCOM.ID2DAggregateSourceItem).SetMetadata(D2DCOM.MetadataId.SG_Title, String.Format(StringLoader.LoadString("idsMainMovie"), ItemNo - 99));
                    SourceItem.NameAndPath.Name = String.Format(StringLoader.LoadString("idsMainMovie"), String.Format("{0:000}", ItemNo - 99));
                }
                else if (ItemNo >= 200)
                {
                    (SourceItem as D2DCOM.ID2DAggregateSourceItem).SetMetadata(D2DCOM.MetadataId.SG_Title, String.Format(StringLoader.LoadString("idsExtraMovie"), ItemNo - 199));
                    SourceItem.NameAndPath.Name = String.Format(StringLoader.LoadString("idsExtraMovie"), String.Format("{0:000}", ItemNo - 199));
                }
                else
                {
                    (SourceItem as D2DCOM.ID2DAggregateSourceItem).SetMetadata(D2DCOM.MetadataId.SG_Title, String.Format(StringLoader.LoadString("idsTitleMovie"), index));
                    SourceItem.NameAndPath.Name = string.Format(StringLoader.LoadString("idsTitleName"), String.Format("{0:000}", index));
                }
            }
            );
        }

        /// <summary>
        /// Renames only when the index really changes. _index is stored before the rename, so a
        /// repeated call with the same value does nothing.
        /// </summary>
        public override void SetFlatIndex(int index)
        {
            if (index != _index)
            {
                UpdateTitleAndFileName(_index = index);
            }
        }

        void audioSourceItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                OnPropertyChanged("Languages");
            }
        }


        /// <summary>
        /// Static, so the last quality chosen for any item is shared by all instances. The
        /// IsSelected setter applies it again.
        /// </summary>
        static OutputQualityItem mLastQualityItem = null;
        /// <summary>
        /// Scales the first video stream's output size so it fits within the quality's suggested
        /// resolution while keeping the source aspect ratio. If there is no suggestion, the output
        /// width is capped at MaxWidth. If neither applies, the source size is kept. The result is
        /// written to the stream's OutputWidth and OutputHeight.
        /// </summary>
        public void ApplyQualitySetting(OutputQualityItem quality)
        {
            mLastQualityItem = quality;
            Infra.SafeCOMCall(
                () =>
                {
                    D2DCOM.ID2DVideoSourceItem video = GetVideoStreams().FirstOrDefault();
                    if (video != null)
                    {
                        int width = Convert.ToInt32(video.GetMetadata(D2DCOM.MetadataId.SG_SourceWidth));
                        int height = Convert.ToInt32(video.GetMetadata(D2DCOM.MetadataId.SG_SourceHeight));
                        double aspectRatio = (double)width / height;

                        Resolution outputResolution = new Resolution(width, height);
                        
                        if (quality != null && quality.SuggestedResolution != null)
                        {
                            // Scaling happens only when the source exceeds the suggestion in
                            // either dimension. A source that already fits keeps its size, and
                            // MaxWidth is not consulted in that case.
                            if ((height > quality.SuggestedResolution.Height) || 
                                (width > quality.SuggestedResolution.Width))
                            {                
                                // If the suggested box is wider than the source, height is the
                                // binding limit. For example, 1440x1080 (ratio 1.33) into 1280x720
                                // (ratio 1.78) gives 960x720. Otherwise width is the binding
                                // limit. For example, 1920x1200 into 1280x720 gives 1280x800.
                                if ((double)quality.SuggestedResolution.Width / quality.SuggestedResolution.Height > aspectRatio)
                                {                    
                                    outputResolution = new Resolution((int)(quality.SuggestedResolution.Height * aspectRatio), quality.SuggestedResolution.Height);                    
                                }
                                else
                                {                    
                                    outputResolution = new Resolution(quality.SuggestedResolution.Width, (int)(quality.SuggestedResolution.Width / aspectRatio));
                                }
                            }
                        }
                        else if (quality != null && quality.MaxWidth != 0 && quality.MaxWidth <= width)
                        { 
                            outputResolution = new Resolution(quality.MaxWidth, (int)(quality.MaxWidth / aspectRatio));
                        }

                        // update here!
                        video.OutputWidth = outputResolution.Width;
                        video.OutputHeight = outputResolution.Height;
                    }
                }
            );
        }

        /// <summary>
        /// Walks every stream without stopping early and returns false if any license consumption
        /// fails or throws. SafeCOMCall's false fallback counts a throw as a failure.
        /// </summary>
        public bool CheckLicenseLimitations()
        {
            bool ret = true;
            foreach (D2DCOM.ID2DAudioSourceItem audio in GetAudioStreams())
            {
                var codec = audio.GetMetadata(D2DCOM.MetadataId.SG_CodecAbsolute);
                // An AC3 track, matched by a codec string that ends with Codec_AC3, consumes the
                // AC3 limitation only when CheckActivationWithoutAdvertising returns true. Other
                // audio codecs are skipped.
                if (codec != null && codec.ToString().EndsWith(Codec_AC3) && LicenseHelper.CheckActivationWithoutAdvertising(LicenseLimitationId.AC3CodecLimitation))
                {
                    bool bConsume = Infra.SafeCOMCall(false, () => LicenseHelper.ConsumeLicenseLimitation(LicenseLimitationId.AC3CodecLimitation));
                    if (!bConsume)
                    {
                        ret = false;
                    }
                }
            }
            foreach (D2DCOM.ID2DVideoSourceItem video in GetVideoStreams())
            {
                // Every video stream consumes the limitation for its codec. Codecs without a
                // mapping pass LicenseLimitationId.Invalid.
                if (!Infra.SafeCOMCall(false, () => LicenseHelper.ConsumeLicenseLimitation(GetVideoCodecLimitationID(video))))
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps the numeric SG_CodecType metadata to a license limitation. The five listed codecs
        /// have their own IDs, and every other type gives Invalid.
        /// </summary>
        LicenseLimitationId GetVideoCodecLimitationID(D2DCOM.ID2DVideoSourceItem video)
        {
            D2DCOM.CodecType codecType = (D2DCOM.CodecType)Convert.ToInt32(video.GetMetadata(D2DCOM.MetadataId.SG_CodecType));
            switch (codecType)
            {
                case D2DCOM.CodecType.CodecDivx: return LicenseLimitationId.DivXCodecLimitation;
                case D2DCOM.CodecType.CodecH264: return LicenseLimitationId.H264CodecLimitation;
                case D2DCOM.CodecType.CodecMpeg2: return LicenseLimitationId.MPEG2CodecLimitation;
                case D2DCOM.CodecType.CodecMpeg4ASP: return LicenseLimitationId.MPEG4ASPCodecLimitation;
                case D2DCOM.CodecType.CodecMpeg4SP: return LicenseLimitationId.MPEG4SPCodecLimitation;
            }
            return LicenseLimitationId.Invalid;
        }
        #endregion functions

        #region iterator
        /// <summary>
        /// A lazy iterator. The count is read when enumeration starts, and each stream is fetched
        /// only when it is reached, so FirstOrDefault fetches just index 0.
        /// </summary>
        IEnumerable<D2DCOM.ID2DAudioSourceItem> GetAudioStreams()
        {
            D2DCOM.ID2DAggregateSourceItem AggregateSourceItem = this.SourceItem as D2DCOM.ID2DAggregateSourceItem;
            uint count = AggregateSourceItem.GetAudioItemCount();            
            for (uint i = 0; i < count; ++i)
            {
                D2DCOM.ID2DAudioSourceItem audio;
                AggregateSourceItem.GetAudioItem(i, out audio);
                yield return audio;
            }
        }

        /// <summary>
        /// Same lazy pattern as GetAudioStreams, but for video streams. Every property that calls
        /// it queries the COM item again.
        /// </summary>
        IEnumerable<D2DCOM.ID2DVideoSourceItem> GetVideoStreams()
        {
            D2DCOM.ID2DAggregateSourceItem AggregateSourceItem = this.SourceItem as D2DCOM.ID2DAggregateSourceItem;
            uint count = AggregateSourceItem.GetVideoItemCount();
            for (uint i = 0; i < count; ++i)
            {
                D2DCOM.ID2DVideoSourceItem video;
                AggregateSourceItem.GetVideoItem(i, out video);
                yield return video;
            }
        }
        #endregion iterator

        #region member
        /// <summary>
        /// Static, so one user title edit disables automatic renaming for every aggregate item.
        /// </summary>
        private static bool isTitleChangedByUser = false;
        private int _index = -1;
        private ObservableCollection<AudioSourceItemVM> listHDAudioTracks = new ObservableCollection<AudioSourceItemVM>();
        private ObservableCollection<AudioSourceItemVM> listUnknowAudioTracks = new ObservableCollection<AudioSourceItemVM>();
        String Codec_AC3 = "Audio.Codec.AC3";
        #endregion member

        #region properties
        public ObservableCollection<AudioSourceItemVM> AudioTracks { get; private set; }

        public bool HasAudioTracks { get { return AudioTracks.Count > 0; } }

        public override bool IsSelected 
        {
            set
            {
                // Selecting the item makes each listed track's selection follow its check state.
                // Parked HD and unknown tracks are forced unselected, and the shared quality
                // setting is written to this item's video stream.
                base.IsSelected = value;

                if (value)
                {                   
                    // update item check
                    foreach(var item in AudioTracks)
                        item.IsSelected = item.IsChecked;

                    if (listHDAudioTracks.Count > 0)
                    {
                        foreach (var item in listHDAudioTracks)
                            item.IsSelected = false;
                    }

                    if (listUnknowAudioTracks.Count > 0)
                    { 
                        foreach (var item in listUnknowAudioTracks)
                            item.IsSelected = false;
                    }

                    // reapply the last quality setting
                    if (AggregateSourceItemVM.mLastQualityItem != null)
                    {
                        ApplyQualitySetting(AggregateSourceItemVM.mLastQualityItem);
                    }
                }
            }
            get { return base.IsSelected; }
        }

        /// <summary>
        /// Width of the first video stream. It is 0 when there is no video or the read fails.
        /// SourceHeight works the same way for height.
        /// </summary>
        public int SourceWidth
        {
            get
            {                
                return Infra.SafeCOMCall(0,
                    () =>
                    {
                        D2DCOM.ID2DVideoSourceItem video = GetVideoStreams().FirstOrDefault();
                        if (video != null)
                        {
                            return Convert.ToInt32(video.GetMetadata(D2DCOM.MetadataId.SG_SourceWidth));
                        }
                        return 0;
                    }
                );
            }
        }

        public int SourceHeight
        {
            get
            {
                return Infra.SafeCOMCall(0,
                    () =>
                    {
                        D2DCOM.ID2DVideoSourceItem video = GetVideoStreams().FirstOrDefault();
                        if (video != null)
                        {
                            return Convert.ToInt32(video.GetMetadata(D2DCOM.MetadataId.SG_SourceHeight));
                        }
                        return 0;
                    }
                );
            }
        }

        public override string Title
        {
            set
            {
                // Acts only when the new value differs from the stored SG_Title. It then sets both
                // the file name and the title metadata, marks the title as user-changed, and
                // notifies listeners.
                Infra.SafeCOMCall(
                    () =>
                    {
                        if (value != (SourceItem as D2DCOM.ID2DAggregateSourceItem).GetMetadata(D2DCOM.MetadataId.SG_Title).ToString())
                        {
                            SourceItem.NameAndPath.Name = value;
                            (SourceItem as D2DCOM.ID2DAggregateSourceItem).SetMetadata(D2DCOM.MetadataId.SG_Title, value);
                            isTitleChangedByUser = true;
                            NotifyChangedEvent();
                        }
                    }
                );
            }
            get 
            {
                // Falls back to an empty string if reading SG_Title fails.
                return Infra.SafeCOMCall(string.Empty, 
                    () =>
                    {
                        return (SourceItem as D2DCOM.ID2DAggregateSourceItem).GetMetadata(D2DCOM.MetadataId.SG_Title).ToString();
                    }
                );

            }
        }

        public override int ItemNo
        {
            get
            {
                // SG_ItemNumberInParent, or 0 if the read fails. A value of 0 sends
                // UpdateTitleAndFileName to the plain-index branch.
                return Infra.SafeCOMCall(0,
                    () =>
                    {
                        return Convert.ToInt32((SourceItem as D2DCOM.ID2DAggregateSourceItem).GetMetadata(D2DCOM.MetadataId.SG_ItemNumberInParent));
                    }
                );
            }
        }

        public override string ParentName
        {
            get
            {
                return Infra.SafeCOMCall(string.Empty, 
                    () =>
                    {
                        return (SourceItem as D2DCOM.ID2DAggregateSourceItem).GetMetadata(D2DCOM.MetadataId.SG_ParentName).ToString();
                    }
                );
            }
            // Replaces the path with the new parent name and stores that name as SG_ParentName.
            set
            {
                Infra.SafeCOMCall(
                    () =>
                    {
                        SourceItem.NameAndPath.Path.Clear();
                        SourceItem.NameAndPath.Path.Append(value);
                        (SourceItem as D2DCOM.ID2DAggregateSourceItem).SetMetadata(D2DCOM.MetadataId.SG_ParentName, value);
                    }
                );
            }
        }

        /// <summary>
        /// Joins the titles of checked tracks in list order, such as "English, French". It returns
        /// null, not an empty string, when none is checked.
        /// </summary>
        public string Languages
        {           
            get
            {
                string strLanguages = null;
                foreach (var audio in AudioTracks)
                {
                    if (audio.IsChecked)
                    {
                        strLanguages = strLanguages == null ? audio.Title : strLanguages + ", " + audio.Title;
                    }
                }
                return strLanguages;
            }
        }

        #endregion properties
    }
}
