/*
 * View model behind a wizard that copies content from an optical disc to a chosen destination.
 * DetectSource picks a drive, hands it to the COM controller and blocks until OnSourceDetected
 * signals the disc type. The controller then reports items, targets, metadata, progress and errors
 * through callbacks that run off the UI thread. Each callback moves its work onto the Dispatcher
 * before it touches collections or dependency properties. Initialize must run before detection,
 * because it creates the wait events and loads the settings that the device lists read.
 * Transcoding state, the source item list and the selected target are each guarded by their own
 * lock object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Xml.Linq;
using Disc2Device.Controls;
using Disc2Device.Controls.Destination;
using Disc2Device.Dialogs;
using Disc2Device.Helper;
using Disc2Device.ViewModels;
using D2DCOM;
using MessageBox = System.Windows.MessageBox;

namespace Disc2Device
{
    /// <summary>
    /// Life cycle of a send. Preparing is the selection phase: HasSelectedItems is only true then,
    /// and metadata callbacks are only handled then. SendSelectedSourceItems moves the state to
    /// Waiting and then Running. The fatal-error handler ends in Finished or Failed, or goes back
    /// to Preparing for errors the user can recover from.
    /// </summary>
    public enum TranscodingState
    {
        /// <summary>
        /// Preparing is the first member, so it is the default value of _transcodingState, and a
        /// newly built instance counts as preparing.
        /// </summary>
        Preparing,
        Waiting,
        Running,
        Canceled,
        Finished,
        Failed
    }

    public partial class Disc2DeviceVM : DependencyObject, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Result of DetectSource. Wait means no usable drive was found. Cancelled covers a closed
        /// selection dialog, a license refusal, an unsupported disc and any exception. Succeeded
        /// means the source is ready.
        /// </summary>
        private enum WaitForSourceResult
        {
            NotStarted,         // never called
            Wait,               // wait for more drives
            Cancelled,          // user cancelled
            Succeeded           // success
        }

        /// <summary>
        /// Set by the SelectedTargetDevice setter when the target is a video target that offers
        /// suggested sizes. While it is non-null, CreateQualityOptions builds no visible list and
        /// uses one entry carrying this resolution.
        /// </summary>
        private Resolution _suggestedTargetResolution;
        private TranscodingState _transcodingState;
        /// <summary>
        /// Set while the IsSourceRootSelected setter changes every child. It stops
        /// OnSourceItemPropertyChanged from raising IsSourceRootSelected once per child; the setter
        /// raises it once when it is done.
        /// </summary>
        private bool _skipSourceItemSelectNotification;
        /// <summary>
        /// Set to true by SendSelectedSourceItems. The first BD conversion failure or license
        /// failure clears it and may restart the transcode once. Any later failure of those kinds
        /// goes straight to the error message.
        /// </summary>
        private bool _firstTranscodingAttempt;
        private AdvertisingSessionWrapper _advertisingSession;
        private bool _disposed;
        private string _sourceDir;
        private SourceType _sourceType;
        /// <summary>
        /// Bit flags passed with OnSourceDetected. DetectSource tests them against SourceFlag
        /// values to choose the message for an unsupported disc.
        /// </summary>
        private int _sourceFlag;
        /// <summary>
        /// OnSourceDetected signals this event and DetectSource waits on it after SetAndInitSource.
        /// Auto-reset means each wait consumes exactly one signal. Initialize creates it, so
        /// Initialize has to run before detection starts.
        /// </summary>
        private AutoResetEvent waitForSourceReady;
        /// <summary>
        /// Signalled by NotifySourceArrival. Like the ready event, it is auto-reset and is created
        /// in Initialize.
        /// </summary>
        private AutoResetEvent waitForSourceDetected;
        private D2DController d2dcontroller;
        private D2DTarget _selectedTargetDevice;
        private IntPtr _mainWindowHandle;
        private bool _progressShowsError;
        private GracenoteVM _currentGraceNoteVM;
        /// <summary>
        /// Number of license checks made per title in SendSelectedSourceItems. With 2, at most one
        /// advertising prompt appears between the first and the second check of a title.
        /// </summary>
        private const int TryTimes = 2;
        /// <summary>
        /// Total item count reported by the controller, or -1 while it is still unknown.
        /// OnSourceItem compares it with SourceItems.Count to decide when to call
        /// FinalizeSourceItems.
        /// </summary>
        private int _finalSourceItemCount;
        /// <summary>
        /// Set through SetIsShutDownAppValue. Together with _disposed, it makes OnSourceItem drop
        /// incoming items while the app is closing.
        /// </summary>
        private bool isShutDownApp;
        private TaskbarItemProgressState _progressState;
        /// <summary>
        /// One-shot timer created the first time metadata processing starts. It decides whether the
        /// metadata notices are hidden when it fires or later, when processing ends.
        /// </summary>
        private System.Timers.Timer _gracenoteNotificationTimer;
        /// <summary>
        /// Set by the timer when it fires while metadata processing is still running. The false
        /// branch of IsGracenoteProcessing then hides the notices itself.
        /// </summary>
        private bool _gracenoteTimerExceeded;
        /// <summary>
        /// Becomes true when metadata arrives or the user picks a match, and false on a no-match
        /// callback. It decides whether the main metadata notice stays visible once processing has
        /// ended.
        /// </summary>
        private bool _useGraceNoteData;
        private object _stateLocker = new object();
        private object _sourceItemsLocker = new object();
        /// <summary>
        /// Cleared the first time FinalizeSourceItems finds no supported audio, so the
        /// unsupported-audio message is shown at most once.
        /// </summary>
        private bool needShowDialog = true;
        private object _targetDeviceLock = new object();

        /// <summary>
        /// Shows the metadata notice on the content page. It is raised when a metadata query starts
        /// and stays visible afterwards only if metadata was actually used.
        /// </summary>
        public static readonly DependencyProperty IsGracenoteNotificationShownProperty = 
            DependencyProperty.Register("IsGracenoteNotificationShown", typeof(bool), typeof(Disc2DeviceVM), new PropertyMetadata(false));

        /// <summary>
        /// Shows the metadata notice on the destination page. While it is true, CanSend is false,
        /// so sending waits until the lookup has settled.
        /// </summary>
        public static readonly DependencyProperty IsGracenoteNotificationShownInDestinationProperty = 
            DependencyProperty.Register("IsGracenoteNotificationShownInDestination", typeof(bool), typeof(Disc2DeviceVM), new PropertyMetadata(false));

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register("Duration", typeof(TimeSpan), typeof(Disc2DeviceVM));

        /// <summary>
        /// Change callback: copies the selection into CurrentSourceItem and then hands
        /// CurrentSourceItem to the player.
        /// </summary>
        public static readonly DependencyProperty SelectedListItemProperty =
            DependencyProperty.Register("SelectedListItem", typeof(object), typeof(Disc2DeviceVM), new PropertyMetadata((d, e) =>
            {
                Disc2DeviceVM vm = (Disc2DeviceVM)d;
                // Setting SelectedListItem to null leaves CurrentSourceItem unchanged, so the
                // player keeps the last item.
                if (vm.SelectedListItem != null)
                {
                    // SourceItemsWithRoot holds this view model as its root entry. Selecting that
                    // root makes the as-cast return null, which clears CurrentSourceItem.
                    vm.CurrentSourceItem = (vm.SelectedListItem as SourceItemVM);
                }
                if (vm.PlaybackController != null)
                {
                    vm.PlaybackController.SetSourceItem(vm.CurrentSourceItem);
                }
            }));

        public static readonly DependencyProperty CurrentSourceItemProperty =
            DependencyProperty.Register("CurrentSourceItem", typeof(SourceItemVM), typeof(Disc2DeviceVM));

        /// <summary>
        /// Change callback: pushes the new quality to each aggregate title. GetSourceItems only
        /// yields selected items, so titles that are not selected keep their earlier quality
        /// setting.
        /// </summary>
        public static readonly DependencyProperty SelectedQualityProperty =
            DependencyProperty.Register("SelectedQuality", typeof(OutputQualityItem), typeof(Disc2DeviceVM), new PropertyMetadata((d, e) =>
            {
                Disc2DeviceVM vm = (Disc2DeviceVM)d;
                foreach (AggregateSourceItemVM item in vm.GetSourceItems<AggregateSourceItemVM>())
                {
                    item.ApplyQualitySetting(vm.SelectedQuality);
                }
            }));

        /// <summary>
        /// Index 0 holds this view model, added by Initialize. The source items follow in the same
        /// sorted order as SourceItems, so an item's index here is always one more than its index
        /// in SourceItems.
        /// </summary>
        public static readonly DependencyProperty SourceItemsWithRootProperty =
            DependencyProperty.Register("SourceItemsWithRoot", typeof(ObservableCollection<object>), typeof(Disc2DeviceVM));
       
        public static readonly DependencyProperty MultipleLanguagesSelectedProperty =
            DependencyProperty.Register("MultipleLanguagesSelected", typeof(bool), typeof(Disc2DeviceVM));

        public static readonly DependencyProperty HasSelectedItemsProperty =
            DependencyProperty.Register("HasSelectedItems", typeof(bool), typeof(Disc2DeviceVM));

        /// <summary>
        /// Starts on the destination page. Setting this property also shows any metadata match
        /// dialog that was held back while another page was visible.
        /// </summary>
        public static readonly DependencyProperty CurrentStepProperty =
            DependencyProperty.Register("CurrentStep", typeof(DiscToDeviceStep), typeof(Disc2DeviceVM), new PropertyMetadata(DiscToDeviceStep.SelectDestination));

        public static readonly DependencyProperty IsImportedAllSourceItemsProperty =
            DependencyProperty.Register("IsImportedAllSourceItems", typeof(bool), typeof(Disc2DeviceVM), new PropertyMetadata(false));

        public static readonly DependencyProperty IsDirtyProperty =
            DependencyProperty.Register("IsDirty", typeof(bool), typeof(Disc2DeviceVM), new PropertyMetadata(false));

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Builds only the collections, so bindings find non-null lists straight away. Events,
        /// settings and state are set up later in Initialize.
        /// </summary>
        public Disc2DeviceVM()
        {
            SourceItemsWithRoot = new ObservableCollection<object>();
            Qualities = new ObservableCollection<OutputQualityItem>();
            RecentDestDevices = new ObservableCollection<D2DTarget>();
            AllDestDevices = new ObservableCollection<object>();
            SourceItems = new ObservableCollection<SourceItemVM>();
        }

        /// <summary>
        /// Finalizer path. It passes false to Dispose(bool), which marks the call as coming from
        /// the finalizer rather than from Dispose().
        /// </summary>
        ~Disc2DeviceVM()
        {
            Dispose(false);
        }

        public Window PlayerWindow
        {
            get;
            set;
        }

        public bool IsRecentDevicesDisplayed { get; private set; }

        /// <summary>
        /// Computed each time it is read. Code that changes RecentDestDevices raises this name
        /// itself so bindings refresh.
        /// </summary>
        public bool HasRecentDevicesItems
        {
            get
            {
                return RecentDestDevices.Count > 0;
            }
        }

        public D2DSettings Settings
        {
            get;
            set;
        }

        public ControlHost PlayerHostControl
        {
            get;
            set;
        }

        /// <summary>
        /// Reads _sourceDir, which DetectSource fills with the chosen drive name.
        /// </summary>
        public string SourceDir
        {
            get 
            {               
                return _sourceDir; 
            }
            private set 
            {                
            }
        }

        /// <summary>
        /// Controller callbacks and the UI thread both read and write the state, so every access
        /// goes through _stateLocker. The change notification is raised while the lock is still
        /// held.
        /// </summary>
        internal TranscodingState TranscodingState
        {
            get
            {                
                lock(_stateLocker)
                {                                    
                    return _transcodingState;
                }
            }
            set
            {
                lock (_stateLocker)
                {                                          
                    _transcodingState = value;
                    ReportPropertyChanged("TranscodingState");
                }               
            }
        }

        /// <summary>
        /// Built on a separate thread by CreatePlayerWindow. It stays null until a target has been
        /// selected.
        /// </summary>
        public PlaybackControllerVM PlaybackController
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Qualities dictionary containing the maximum video width and its description.
        /// This is displayed in a lisbox at the Select content page.
        /// </summary>
        /// <value>
        /// The dictionary containing the qualities.
        /// </value>
        public ObservableCollection<OutputQualityItem> Qualities { get; private set; }

        /// <summary>
        /// Must be assigned before a non-null target is selected. The target setter switches it to
        /// Default rendering, and MoveBack switches it back to SoftwareOnly.
        /// </summary>
        public HwndTarget hwndTarget{ get; set; }

        /// <summary>
        /// True from the start of SendSelectedSourceItems until the first progress callback, a
        /// license refusal or a fatal error clears it.
        /// </summary>
        public bool IsWaiting { get; private set; } // we are waiting for device arrival

        public bool IsAnimationBegun { get; set; }

        public Visibility IsAnimationVisible { get; set; }
        
        /// <summary>
        /// Gets the collection with all target devices of the source type which should be
        /// recent used and displayed in the list with recent devices.
        /// </summary>
        /// <value>
        /// The collection with all recent target devices of the source type.
        /// </value>
        public ObservableCollection<D2DTarget> RecentDestDevices { get; private set; }

        /// <summary>
        /// Gets the collection with all target devices of the source type which should be
        /// displayed in the list with all devices.
        /// </summary>
        /// <value>
        /// The collection with all target devices of the source type.
        /// </value>
        public ObservableCollection<object> AllDestDevices { get; private set; }        

        /// <summary>
        /// Gets the collection with all child source items.
        /// </summary>
        /// <value>
        /// The collection with all child source items.
        /// </value>
        public ObservableCollection<SourceItemVM> SourceItems { get; private set; }

        /// <summary>
        /// Gets the list of audio languages, the aggregated source items refers to.
        /// </summary>
        /// <value>
        /// The available audio languages for all source titles.
        /// </value>
        public ObservableCollection<LanguageItemVM> AvailableLanguages
        {
            // Collects the distinct audio track titles of the selected titles and gives each
            // language a three-state check. It is false when no title has that language checked,
            // true when every selected title has it checked, and null otherwise. Example: three
            // titles, English checked in two of them, gives null. Each read builds a new
            // collection whose items call OnCommonLanguageChanged.
            get
            {
                if (SourceType == D2DCOM.SourceType.DVDVideo ||
                    SourceType == D2DCOM.SourceType.BDVideo ||
                    SourceType == D2DCOM.SourceType.AVCHDVideo)
                {
                    AggregateSourceItemVM[] titles = GetSourceItems<AggregateSourceItemVM>().ToArray();
                    // A title with no track in a given language counts against true. Example:
                    // French exists only in two of three titles and is checked in both; the count
                    // is 2, not 3, so the state is null.
                    string[] uniqueLanguages = titles.SelectMany(title => title.AudioTracks, (title, track) => track.Title).Distinct().ToArray();

                    return new ObservableCollection<LanguageItemVM>(
                        uniqueLanguages.Select(language =>
                        {
                            int checkedTitleCount = titles.Count(t => t.AudioTracks.Any(track => track.IsChecked && track.Title == language));
                            bool? isChecked = null;
                            if (checkedTitleCount == 0)
                            {
                                isChecked = false;
                            }
                            else if (checkedTitleCount == titles.Length)
                            {
                                isChecked = true;
                            }

                            return new LanguageItemVM(language, isChecked, new LanguageItemVM.LanguageSelection(OnCommonLanguageChanged));
                        })
                        );
                }

                // Audio CDs and unsupported sources have no per-title audio tracks, so an empty
                // list is returned.
                return new ObservableCollection<LanguageItemVM>();
            }
        }

        /// <summary>
        /// Gets the selected languages the aggregated source items should be ripped in.
        /// When there are items with multiple languages selected then MultipleLanguagesSelected set to true and multiple values string is returned.
        /// </summary>
        /// <value>
        /// The selected audio languages, the aggregated source items should be ripped in.
        /// </value>
        public string Languages
        {
            // Distinct titles of checked tracks across the selected titles. One language returns
            // its name, several return the localized multiple-values text, and none returns an
            // empty string. Reading this property also updates MultipleLanguagesSelected.
            get
            {
                if (SourceType == D2DCOM.SourceType.DVDVideo ||
                    SourceType == D2DCOM.SourceType.BDVideo ||
                    SourceType == D2DCOM.SourceType.AVCHDVideo)
                {
                    // ToArray takes a snapshot of the lazy GetSourceItems query before tracks are
                    // flattened into (title, track) pairs and filtered on IsChecked.
                    string[] languages = GetSourceItems<AggregateSourceItemVM>().ToArray().SelectMany(title => title.AudioTracks, (title, track) => new { title, track }).Where(pair => pair.track.IsChecked).Select(pair => pair.track.Title).Distinct().ToArray();
                    if (languages.Length == 1)
                    {
                        MultipleLanguagesSelected = false;
                        return languages[0];
                    }
                    else if (languages.Length > 1)
                    {
                        MultipleLanguagesSelected = true;
                        return StringLoader.LoadString("idsMultipleValues");
                    }
                }

                MultipleLanguagesSelected = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether all child source items are selected.
        /// Updates child items when source is changed.
        /// </summary>
        /// <value>
        /// A nullable boolean value.
        /// null indicates that the items have mixed state.
        /// </value>
        public bool? IsSourceRootSelected
        {
            // Counts the selected children. Example: 5 items with 2 selected gives null, 0
            // selected gives false, 5 gives true, and an empty list gives false. It also refreshes
            // HasSelectedItems, which in turn raises CanSend.
            get
            {                
                if (SourceItems.Count > 0)
                {
                    int selectedCount = SourceItems.Where(i => i.IsSelected).Count();
                    HasSelectedItems = selectedCount > 0;
                    if (selectedCount == 0)
                    {
                        return false;
                    }
                    if (selectedCount == SourceItems.Count)
                    {
                        return true;
                    }

                    return null;            
                }
                return false;
            }
            set
            {
                _skipSourceItemSelectNotification = true;

                // Update child items state.
                bool isChecked = value == true;
                foreach (SourceItemVM child in SourceItems)
                {
                    child.IsSelected = isChecked;
                }
                _skipSourceItemSelectNotification = false;

                ReportPropertyChanged("IsSourceRootSelected");
            }
        }

        /// <summary>
        /// Gets or sets the name of the item at the root of the source items hierarchy.
        /// Sets the new name value to all source items.
        /// </summary>
        /// <value>
        /// The root item of source items hierarchy.
        /// </value>
        public string RootItemName
        {
            // Every item carries the same ParentName, so the first item stands for the root. An
            // empty list returns the localized unknown text, and the setter writes the new name
            // into every item.
            get
            {
                SourceItemVM root = SourceItems.FirstOrDefault();
                if (root == null)
                {
                    return StringLoader.LoadString("idsUnknown");
                }

                return root.ParentName;
            }
            set
            {                
                foreach (SourceItemVM child in SourceItems)
                {
                    child.ParentName = value;
                }
            }
        }

        public string AlbumArtist
        {
            // Only meaningful for audio CDs. GetSourceItems yields selected tracks only, so the
            // getter reads the first selected track and returns the unknown-artist text when none
            // is selected. The setter changes selected tracks only.
            get
            {
                if (SourceType == D2DCOM.SourceType.AudioCD)
                {
                    AudioCDSourceItemVM track = GetSourceItems<AudioCDSourceItemVM>().FirstOrDefault();
                    if (track == null)
                    {
                        return StringLoader.LoadString("idsUnknownArtist");
                    }

                    return track.AlbumArtist;
                }

                return string.Empty;
            }
            set
            {
                foreach (var track in GetSourceItems<AudioCDSourceItemVM>())
                {
                    track.AlbumArtist = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets selected target device index in the dropdown list with all target devices.
        /// </summary>
        /// <value>
        /// The index of the selected target device in the dropdown list with all target devices.
        /// </value>
        public int SelectedDeviceIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets selected target device index in the list with recent target devices.
        /// </summary>
        /// <value>
        /// The index of the selected target device in the list with recent target devices.
        /// </value>
        public int SelectedRecentDeviceIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the selected target device display path.
        /// </summary>
        /// <value>
        /// The selected target device display path.
        /// </value>
        public string SelectedTargetDisplayPath
        {
            get
            {
                D2DTarget selected = SelectedTargetDevice;
                if (selected == null)
                {
                    return "";
                }

                return selected.DisplayPath;
            }
        }

        /// <summary>
        /// Gets the selected target device parsing path.
        /// </summary>
        /// <value>
        /// The selected target device parsing path.
        /// </value>
        public string SelectedTargetParsingPath
        {
            // Falls back to an empty string when no target is selected.
            get
            {
                D2DTarget selected = SelectedTargetDevice;
                if (selected == null)
                {
                    return "";
                }

                return selected.ParsingPath;
            }
            // The path is only written when the target allows editing, but the display path is
            // refreshed in both cases. A COM error from an invalid path goes to OnFatalError with
            // DestinationCreateFailed, which shows a message and keeps the app running.
            set
            {
                try
                {
                    if(SelectedTargetDevice.CanEditPath)
                        SelectedTargetDevice.ParsingPath = value;
                    ReportPropertyChanged("SelectedTargetDisplayPath");
                }
                catch(COMException)
                {
                    // This case occurs when user enters an invalid path, for example "C:\test\".
                    // The application doesn't solve this to much extend, it first checks whether
                    // CanEditPath is true. This is virtual and thus not calling anymore. :-(
                    //
                    OnFatalError(D2DCOM.ErrorCode.ErrorCode_DestinationCreateFailed);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the selected target device has restricted path.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the selected target device has restricted path; otherwise, <c>false</c>.
        /// </value>
        public bool SelectedTargetHasRestrictedPath
        {
            get
            {
                D2DTarget selected = SelectedTargetDevice;
                if (selected == null)
                {
                    return false;
                }

                return selected.HasRestrictedRoot;
            }
        }

        /// <summary>
        /// Gets the restricted path of the selected target device.
        /// </summary>
        /// <value>
        /// The selected target device restricted path.
        /// </value>
        public string SelectedTargetRestrictedPath
        {
            get
            {
                D2DTarget selected = SelectedTargetDevice;
                if (selected == null)
                {
                    return "";
                }

                return selected.RestrictedRoot;
            }
        }

        /// <summary>
        /// Gets or sets the selected target device.
        /// </summary>
        /// <value>
        /// The selected target device.
        /// </value>
        public D2DTarget SelectedTargetDevice
        {
            // Read under _targetDeviceLock, the same lock the setter holds while it updates the
            // field and the values derived from it.
            get
            {
                lock (_targetDeviceLock)
                {
                    return _selectedTargetDevice;
                }
            }

            // Ignored once the object is disposed. For a non-null value the setter stores the
            // target, works out a suggested resolution, creates the player window, moves to the
            // content page and refreshes the path and browse properties. A null value only clears
            // the suggestion.
            set
            {
                lock (_targetDeviceLock)
                {                    
                    if (_disposed)
                    {
                        return;
                    }
                       
                    _selectedTargetDevice = value;

                    // The Disc2Device.dll uses the SuggestedWidth/SuggestedHeight properties of the D2DTarget to
                    // calculate the best resolution. This is primarily used for the Shared Library target.
                    // The "Digital Media Player" target doesn't support this feature (SupportsVideo == false).
                    // For this case we'll use the native D2D calculation solution.
                    _suggestedTargetResolution = null;
                    if (_selectedTargetDevice != null)
                    {                        
                        // Null is passed as the value to use when the COM call does not succeed.
                        // The suggested size is then simply absent, and the quality list is built
                        // from the source widths.
                        _suggestedTargetResolution = Infra.SafeCOMCall(null, delegate
                        {
                            if (_selectedTargetDevice.SupportsVideo && (_selectedTargetDevice is ID2DVideoTarget))
                            {
                                ID2DVideoTarget videoTarget = (ID2DVideoTarget)_selectedTargetDevice;
                                if (videoTarget.HasSuggestedVideoSizes)
                                {
                                    return new Resolution(videoTarget.SuggestedWidth, videoTarget.SuggestedHeight);
                                }
                            }
                            return null;
                        }, false);
                    }

                    if (value != null)
                    {                      
                        // CreatePlayerWindow blocks until the playback thread has built its
                        // controller, so this wait happens while the target lock is held.
                        CreatePlayerWindow();
                        // Setting the step also shows a deferred metadata match dialog if
                        // MetadataMismatchHandler stored one.
                        CurrentStep = DiscToDeviceStep.SelectContent;
                    }

                    // Monitor locks are re-entrant, so taking _targetDeviceLock again on the same
                    // thread does not block.
                    lock (_targetDeviceLock)
                    {
                        if (_selectedTargetDevice != null)
                        {
                            hwndTarget.RenderMode = RenderMode.Default;
                            IsAnimationVisible = Visibility.Collapsed;
                            ReportPropertyChanged("IsAnimationVisible");

                            IsSelectedDeviceBrowsable = _selectedTargetDevice.IsBrowsable;
                            ReportPropertyChanged("IsSelectedDeviceBrowsable");
                            ReportPropertyChanged("SelectContentForSelectedDevice");
                            ReportPropertyChanged("SelectedTargetDisplayPath");
                            ReportPropertyChanged("SelectedTargetParsingPath");

                            // Only BD and AVCHD get quality options, and the suggested resolution
                            // depends on the target, so the options are rebuilt whenever a new
                            // target is chosen.
                            if (SourceType == SourceType.BDVideo || SourceType == SourceType.AVCHDVideo)
                            {
                                CreateQualityOptions();
                            }
                        }
                    }
                }
            }
        }

        public bool IsSelectedDeviceBrowsable { get; private set; }

        /// <summary>
        /// Gets the type of the source disc.
        /// </summary>
        /// <value>
        /// The source type of the disc.
        /// </value>
        public SourceType SourceType
        {
            get
            {
                return _sourceType;
            }
            private set
            {
                _sourceType = value;
                ReportPropertyChanged("ContentDescription");
            }
        }

        /// <summary>
        /// Gets the disc description.
        /// </summary>
        /// <value>
        /// The disc description in the format - "Send ContentDirectory of SourceTypeDescription disc to".
        /// </value>
        public string ContentDescription
        {
            // Filled with _sourceDir and the localized disc type. SourceType's setter raises this
            // name, so the text follows detection.
            get
            {
                if (SourceType != D2DCOM.SourceType.Unsupported)
                {
                    return string.Format(StringLoader.LoadString("idsSendContentToDestination"), _sourceDir, SourceTypeToString(SourceType));
                }

                return "";
            }
        }

        /// <summary>
        /// Gets the "Select Content to be sent to [selected device]" text.
        /// Selected device display name is trimmed if the displayed name is longer then 5 characters and duplicated device letters are removed with the duplicated letters replaced by '...'.
        /// </summary>
        /// <value>
        /// The text indicating the selected device for the content.
        /// </value>
        public string SelectContentForSelectedDevice
        {
            get
            {
                // Raised from the SelectedTargetDevice setter only after a non-null target is
                // stored, so the display name can be read at that point.
                string displayName = "\"" + TargetDeviceUtils.trimmedDisplayName(_selectedTargetDevice.DisplayName) + "\"";
                return string.Format(StringLoader.LoadString("idsSelectContent"), displayName);
            }
        }

        /// <summary>
        /// Gets the current progress value.
        /// Negative value indicates infinity progress.
        /// </summary>
        /// <value>
        /// The current progress value.
        /// </value>
        public double ProgressValue { get; private set; }
        
        /// <summary>
        /// Also switches the taskbar state between Error and Normal, so the taskbar shows red while
        /// an error dialog is open.
        /// </summary>
        public bool ProgressShowsError
        {
            get
            {
                return _progressShowsError;
            }
            private set
            {
                _progressShowsError = value;
                if(value)
                    ProgressState = TaskbarItemProgressState.Error;
                else
                    ProgressState = TaskbarItemProgressState.Normal;
                ReportPropertyChanged("ProgressShowsError");
            }
        }

        /// <summary>
        /// Gets or sets the state of the progress shown in Taskbar and in control.
        /// </summary>
        /// <value>
        /// The state of the progress.
        /// </value>
        public TaskbarItemProgressState ProgressState
        {
            get
            {
                return _progressState;
            }
            private set
            {
                _progressState = value;
                ReportPropertyChanged("ProgressState");
            }
        }

        /// <summary>
        /// Gets the "Progress Bar Title" text - "Sending [N] file.|files to "[selected device]".
        /// Selected device display name is trimmed if the displayed name is longer then 5 characters and duplicated device letters are removed with the duplicated letters replaced by '...'.
        /// </summary>
        /// <value>
        /// The "Progress Bar Title" text.
        /// </value>
        public string ProgressBarText
        {
            // Counts all selected items and picks a singular or plural text by source type.
            // Example: an audio CD with 1 selected track uses the single-file text; 7 tracks use
            // the plural text with 7. Other source types return an empty string.
            get
            {
                int selectedCount = SourceItems.Where(i => i.IsSelected).Count();
                string displayName = "\"" + TargetDeviceUtils.trimmedDisplayName(_selectedTargetDevice.DisplayName) + "\"";

                switch (SourceType)
                {
                    case D2DCOM.SourceType.AudioCD:
                        {
                            if (selectedCount == 1)
                            {
                                return string.Format(StringLoader.LoadString("idsSendingAudioFile"), displayName);
                            }
                            return string.Format(StringLoader.LoadString("idsSendingAudioFiles"), selectedCount, displayName);
                        }
                    case D2DCOM.SourceType.DVDVideo:
                    case D2DCOM.SourceType.BDVideo:
                    case D2DCOM.SourceType.AVCHDVideo:
                        {
                            if (selectedCount == 1)
                            {
                                return string.Format(StringLoader.LoadString("idsSendingTitle"), displayName);
                            }
                            return string.Format(StringLoader.LoadString("idsSendingTitles"), selectedCount, displayName);
                        }
                    default:
                        {
                            return string.Empty;
                        }
                }
            }
        }

        /// <summary>
        /// Gets the estimated time to finish the transcoding process.
        /// </summary>
        /// <value>
        /// The remaining progress time in a string format.
        /// </value>
        public string RemainingProgressTime { get; private set; }

        public string ProgressBarTitle { get; private set; }

        public bool IsGracenoteNotificationShown 
        {             
            get
            {
                return (bool)GetValue(IsGracenoteNotificationShownProperty);
            }
            private set 
            {
                SetValue(IsGracenoteNotificationShownProperty, value);
            } 
        }

        public bool IsGracenoteNotificationShownInDestination 
        {             
            get
            {
                return (bool)GetValue(IsGracenoteNotificationShownInDestinationProperty);
            }
            private set 
            {
                SetValue(IsGracenoteNotificationShownInDestinationProperty, value);
                ReportPropertyChanged("CanSend");
            } 
        }

        /// <summary>
        /// Backing flag for IsGracenoteProcessing. The setter's side effects run before this field
        /// is updated.
        /// </summary>
        bool _isGracenoteProcessing = false;
        /// <summary>
        /// Coordinates the two metadata notices with a one-shot 3-second timer. Setting true shows
        /// both notices and, the first time only, starts the timer. When the timer fires after
        /// processing has ended, it hides the notices itself; otherwise it marks the time as
        /// exceeded, and the later false assignment hides them. Because the timer is created once,
        /// later true assignments show the notices again but start no new timer.
        /// </summary>
        bool IsGracenoteProcessing 
        { 
            get
            {
                return _isGracenoteProcessing;
            }
            set
            {
                if (value == true)
                {
                    IsGracenoteNotificationShown = true;
                    IsGracenoteNotificationShownInDestination = true;

                    if (_gracenoteNotificationTimer == null)
                    {
                        _gracenoteTimerExceeded = false;
                        // A 3000 ms interval with AutoReset false means Elapsed fires exactly
                        // once.
                        _gracenoteNotificationTimer = new System.Timers.Timer(3000); // 3 seconds
                        _gracenoteNotificationTimer.AutoReset = false;
                        _gracenoteNotificationTimer.Enabled = true;
                        _gracenoteNotificationTimer.Elapsed += delegate(object obj, ElapsedEventArgs args)
                        {
                            if (IsGracenoteProcessing == false)
                            {
                                // Elapsed runs on a thread-pool thread. Dependency properties
                                // belong to the dispatcher thread, so the change is marshalled
                                // there.
                                this.Dispatcher.Invoke((Action)delegate
                                {
                                    // The main notice stays up when metadata was used; only the
                                    // destination notice is always hidden.
                                    if (_useGraceNoteData == false)
                                    {
                                        IsGracenoteNotificationShown = false;
                                    }
                                    IsGracenoteNotificationShownInDestination = false;
                                });
                            }
                            else
                            {
                                _gracenoteTimerExceeded = true;
                            }
                        };
                    }
                }
                else
                {
                    // Acts only when the timer has already fired. Otherwise the pending timer
                    // hides the notices when it elapses.
                    if (_gracenoteTimerExceeded == true)
                    {
                        IsGracenoteNotificationShown = _useGraceNoteData;
                        IsGracenoteNotificationShownInDestination = false;
                    }
                }

                _isGracenoteProcessing = value;
            }
        }
        /// <summary>
        /// Shows the match list as a modal dialog. When the user confirms with a selection, the
        /// chosen disc info goes to the controller and metadata is marked as used. Processing is
        /// marked finished in every case, so the notices can hide.
        /// </summary>
        void ShowGraceNoteMatches(ViewModels.GracenoteVM vm)
        {
            GraceNoteWindow gracenoteWindow = new GraceNoteWindow(vm);
            bool? result = gracenoteWindow.ShowDialog();
            if (result == true)
            {
                if (vm.SelectedCDInfo != null)
                {
                    Infra.SafeCOMCall(delegate
                    {
                        d2dcontroller.SelectMatch(vm.SelectedCDInfo.DiscInfo);
                    }, false);
                    _useGraceNoteData = true;
                }
            }
            IsGracenoteProcessing = false;
        }

        /// <summary>
        /// This resembles the time, that is needed to rip the source content.
        /// It is not the length of the source title.
        /// It is the sum of source title lengths.
        /// </summary>
        /// <value>
        /// The duration needed to rip all selected source items.
        /// </value>
        public TimeSpan Duration
        {
            // Sum of the duration of every item added in OnSourceItem, whether it is selected or
            // not.
            get
            {
                return (TimeSpan) GetValue(DurationProperty);
            }
            set
            {
                SetValue (DurationProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected list item to select for the Media Playback engine.
        /// </summary>
        /// <value>
        /// The selected list item.
        /// In most cases this is the selected source item in the source list.
        /// </value>
        public object SelectedListItem
        {
            get
            {
                return GetValue(SelectedListItemProperty);
            }
            set
            {
                SetValue(SelectedListItemProperty, value);
            }
        }

        public SourceItemVM CurrentSourceItem
        {
            get
            {
                return (SourceItemVM)GetValue(CurrentSourceItemProperty);
            }
            set
            {
                SetValue(CurrentSourceItemProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the selected output quality which limits the maximum resolution width.
        /// </summary>
        /// <value>
        /// The value representing the maximum resolution width.
        /// </value>
        public OutputQualityItem SelectedQuality
        {
            get
            {
                return (OutputQualityItem) GetValue(SelectedQualityProperty);
            }
            set
            {
                SetValue(SelectedQualityProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the source items with root.
        /// Adds or removes a new element in this collection to add or remove the root element.
        /// </summary>
        /// <value>
        /// The source items with root.
        /// root adds value is Disc2DeviceVM.
        /// The root element removing is done after this in the MainWindow.xaml.cs file (the source items list is replaced by the selected SourceItemVM element).
        /// </value>
        public ObservableCollection<object> SourceItemsWithRoot
        {
            get
            {
                return (ObservableCollection<object>)GetValue(SourceItemsWithRootProperty);
            }
            set
            {
                SetValue(SourceItemsWithRootProperty, value);
            }
        }

        /// <summary>
        /// Determines whether aggregated source items should be ripped with multiple selected languages.
        /// </summary>
        /// <value>
        /// <c>true</c> if [multiple languages selected]; otherwise, <c>false</c>.
        /// </value>
        public bool MultipleLanguagesSelected
        {
            get
            {
                return (bool)GetValue(MultipleLanguagesSelectedProperty);
            }
            set
            {
                SetValue(MultipleLanguagesSelectedProperty, value);
            }
        }

        public bool CanSend
        {
            get
            {
                // Sending needs at least one selected item and no metadata lookup still pending on
                // the destination page.
                return HasSelectedItems && !IsGracenoteNotificationShownInDestination;
            }
        }

        /// <summary>
        /// The stored flag is combined with the Preparing state, so once a send begins the property
        /// reads false and the send control turns off. The setter raises CanSend, which depends on
        /// it.
        /// </summary>
        public bool HasSelectedItems
        {
            get
            {
                return (bool)GetValue(HasSelectedItemsProperty) && this.TranscodingState == TranscodingState.Preparing;
            }
            set
            {
                SetValue(HasSelectedItemsProperty, value);
                ReportPropertyChanged("CanSend");
            }
        }

        /// <summary>
        /// Gets or sets the current page that is displayed.
        /// </summary>
        /// <value>
        /// The current page that is displayed.
        /// </value>
        public DiscToDeviceStep CurrentStep
        {
            get
            {
                return (DiscToDeviceStep)GetValue(CurrentStepProperty);
            }
            // After the page changes, a match dialog held back by MetadataMismatchHandler is shown
            // through the dispatcher and then cleared, so it appears only once.
            set
            {
                SetValue(CurrentStepProperty, value);
                if (_currentGraceNoteVM != null)
                {
                    this.Dispatcher.Invoke((Action)(() => { ShowGraceNoteMatches(_currentGraceNoteVM); }));
                    _currentGraceNoteVM = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether all source items are imported by the transcoding engine.
        /// </summary>
        /// <value>
        /// A value indicating whether all source items are imported.
        /// </value>
        public bool IsImportedAllSourceItems
        {
            get
            {
                return (bool)GetValue(IsImportedAllSourceItemsProperty);
            }
            set
            {
                SetValue(IsImportedAllSourceItemsProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether one of the source titles has been changed.
        /// </summary>
        /// <value>
        /// <c>true</c> if source titles have been changed; otherwise <c>false</c>.
        /// </value>
        public bool IsDirty
        {
            get
            {
                return (bool)GetValue (IsDirtyProperty);
            }
            set
            {
                 SetValue (IsDirtyProperty, value);
            }
        }

        /// <summary>
        /// Must be called before source detection or any controller callback. It creates the wait
        /// events, loads the settings used by the device lists, adds this view model as the root
        /// entry of SourceItemsWithRoot, and sets the item total to -1 (not yet known).
        /// </summary>
        public void Initialize()
        {            
            waitForSourceReady = new AutoResetEvent(false);
            waitForSourceDetected = new AutoResetEvent(false);
            SelectedQuality = null;
            Settings = new D2DSettings();
            Settings.Load();
            SourceItemsWithRoot.Add(this);
            CurrentStep = DiscToDeviceStep.SelectDestination;
            // Goes through the setter. With null it only clears the suggested resolution and skips
            // the player window and render mode code.
            SelectedTargetDevice = null;
            IsAnimationVisible = Visibility.Visible;
            IsAnimationBegun = true;
            HasSelectedItems = false;
            IsRecentDevicesDisplayed = false;
            SourceType = SourceType.Unsupported;
            _sourceFlag = 0;
            _finalSourceItemCount = -1;      
            _advertisingSession = new AdvertisingSessionWrapper(Ellemex.License.EllemexAdverSessionMode.ShowIfAvailable);
            _progressShowsError = false;
            _progressState = TaskbarItemProgressState.None;
            _isGracenoteProcessing = false;                
        }

        /// <summary>
        /// Cancels the transcoding service.
        /// </summary>
        public void CancelTranscode()
        {
            // Only a running transcode can be cancelled. Because StartTranscoding sets Running
            // before starting the transcode, cancelling is possible as soon as a send begins.
            if (TranscodingState != TranscodingState.Running)
            {
                return;
            }

            SimpleLogger.Instance.WriteLine("Transcoding is cancelled.");
            Infra.SafeCOMCall(
                delegate()
                {
                    if (d2dcontroller != null)
                    {
                        d2dcontroller.CancelTranscode();
                    }
                });
        }

        /// <summary>
        /// Notifies the Disc2Device library about the new target device.
        /// </summary>
        /// <param name="dbt">The pointer to a device broadcast structure containing information about device change.</param>
        public void NotifyDeviceArrival(IntPtr dbt)
        {
            // A zero pointer or a missing controller is ignored. If the controller rejects the
            // structure with a COM error, the memory is freed here; after a successful call it is
            // not freed here.
            if (d2dcontroller != null && dbt != IntPtr.Zero)
            {
                try
                {
                    d2dcontroller.NotifyDeviceArrival(dbt);
                }
                catch (COMException)
                {
                    Marshal.FreeCoTaskMem(dbt);
                }
            }
        }
        
        public void NotifySourceArrival()
        {
            // Wakes one waiter on waitForSourceDetected. Auto-reset means a signal with no waiter
            // stays pending until the next wait consumes it.
            waitForSourceDetected.Set();
        }

        /// <summary>
        /// Resets the latest used browsing locations of disc2device.dll.
        /// </summary>
        public void ResetBrowseLocations()
        {
            Infra.SafeCOMCall(
                delegate()
                {
                    if (d2dcontroller != null)
                    {
                        d2dcontroller.ResetBrowseLocations();
                    }
                });
        }
        
        /// <summary>
        /// Starts transcoding service.
        /// </summary>
        public void SendSelectedSourceItems()
        {
            // Needs both a controller and a target. It shows the waiting state, records the target
            // in the recent list, logs analytics events, checks video licenses per title, then
            // sets up the state and starts the transcode. If the start fails, the app exits with
            // code 1.
            if (d2dcontroller != null && SelectedTargetDevice != null)
            {
                IsWaiting = true;
                ReportPropertyChanged("IsWaiting");
                // The recent list is updated before any license check, so a target counts as
                // recently used even if the send stops afterwards.
                UpdateRecentDestDevicesSettings();
                if (SourceType == SourceType.AudioCD)
                {
                    // Analytics events are nested by level: level 1 is the broad action and level
                    // 2 names the source disc type.
                    GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip from Audio CD", "General", "Start screen");
                }

                if (SourceType == SourceType.AVCHDVideo)
                {
                    GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                    GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip from AVCHD", "Rip from video disc", "Start screen");
                }

                if (SourceType == SourceType.BDVideo)
                {
                    GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                    GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip from BD", "Rip from video disc", "Start screen");
                }

                if (SourceType == SourceType.DVDVideo)
                {
                    GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip from video disc", "General", "Start screen");
                    GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip from DVD-Video", "Rip from video disc", "Start screen");
                }

                // Cloud targets are told apart by display name, compared case-insensitively under
                // the current culture.
                TargetType type = SelectedTargetDevice.TargetType;
                if (type == TargetType.CloudTarget)
                {
                    String displayName = SelectedTargetDevice.DisplayName;
                    if (String.Compare(displayName, "DropBox", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                        GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to DropBox", "Rip disc to", "Start screen");

                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to DropBox", "Rip disc to DropBox", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to DropBox", "Rip disc to DropBox", "Start screen");
                        }
                    }

                    if (String.Compare(displayName, "OneDrive", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                        GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to OneDrive", "Rip disc to", "Start screen");

                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to OneDrive", "Rip disc to OneDrive", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to OneDrive", "Rip disc to OneDrive", "Start screen");
                        }
                    }

                    if (String.Compare(displayName, "GoogleDrive", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                        GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to Google Drive", "Rip disc to", "Start screen");

                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to Google Drive", "Rip disc to Google Drive", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to Google Drive", "Rip disc to Google Drive", "Start screen");
                        }
                    }
                }

                // Phone targets whose display name is not the one matched here are logged under
                // the PC label.
                if (type == TargetType.iOSTarget || type == TargetType.AndroidTarget)
                {
                    if (String.Compare(SelectedTargetDevice.DisplayName, "iTunes", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                        GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to iTunes", "Rip disc to", "Start screen");
                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to iTunes", "Rip disc to iTunes", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to iTunes", "Rip disc to iTunes", "Start screen");
                        }
                    }
                    else
                    {
                        GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                        GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to PC", "Rip disc to", "Start screen");
                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to PC", "Rip disc to PC", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to PC", "Rip disc to PC", "Start screen");
                        }
                    }
                }

                if (type == TargetType.BurnTarget)
                {
                    GAnalyticsHelper.Instance.TrackEvent("Level 1", "Rip disc to", "General", "Start screen");
                    GAnalyticsHelper.Instance.TrackEvent("Level 2", "Rip disc to removable device", "Rip disc to", "Start screen");

                    // Drops the trailing drive-letter part of the name. Example: "USB Stick (E:)"
                    // becomes "USB Stick". A '(' at index 0 fails pos > 0, so that name is only
                    // trimmed.
                    string displayName = SelectedTargetDevice.DisplayName;
                    if (!String.IsNullOrEmpty(displayName))
                    {
                        // replace (Driver-Letter:) from displayName
                        int pos = displayName.LastIndexOf('(');
                        displayName = pos > 0 ? displayName.Substring(0, pos).Trim() : displayName.Trim();

                        if (SourceType == SourceType.AudioCD)
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to audio to removable device", "Rip disc to removable device", "Start screen");
                            GAnalyticsHelper.Instance.TrackEvent("Level 4", String.Format("Rip disc to audio to removable device {0}", displayName), "Rip disc to audio to removable device", "Start screen");
                        }
                        else
                        {
                            GAnalyticsHelper.Instance.TrackEvent("Level 3", "Rip disc to video to removable device", "Rip disc to removable device", "Start screen");
                            GAnalyticsHelper.Instance.TrackEvent("Level 4", String.Format("Rip disc to video to removable device {0}", displayName), "Rip disc to video to removable device", "Start screen");
                        }
                    }
                }

                // License gate for video discs. For each selected title the check runs up to
                // TryTimes times. Trace: the check fails at i = 0 and the prompt returns ExitNow;
                // since i + 1 < 2 the loop checks again at i = 1. If that check fails too, i + 1
                // >= 2 and the send stops. Any prompt result other than ExitNow stops the send at
                // once. Stopping clears IsWaiting and leaves the state unchanged.
                if (SourceType == SourceType.DVDVideo ||
                    SourceType == SourceType.BDVideo ||
                    SourceType == SourceType.AVCHDVideo)
                {
                    _advertisingSession.Reset();
                    // ToArray takes a snapshot of the selected titles, so the prompts cannot
                    // change the sequence while it is being enumerated.
                    foreach (AggregateSourceItemVM item in GetSourceItems<AggregateSourceItemVM>().ToArray())
                    {
                        for (int i = 0; i < TryTimes; i++)
                        {
                            if (item.CheckLicenseLimitations())
                            {
                                break;
                            }
                            else if (_advertisingSession.DisplayMessages() != Ellemex.License.DisplayMessagesResult.ExitNow || i + 1 >= TryTimes)
                            {
                                IsWaiting = false;
                                ReportPropertyChanged("IsWaiting");
                                return;
                            }
                        }
                    }
                    _advertisingSession.Reset();
                    if (LicenseHelper.GetLimitation(Ellemex.License.LicenseLimitationId.EmbedResolutionControlMsgTypes, 2) == 0 &&
                        LicenseHelper.GetLimitation(Ellemex.License.LicenseLimitationId.EmbedResolutionControlMsgTypes, 34) > 0)
                    {
                        LicenseHelper.GetLimitation(Ellemex.License.LicenseLimitationId.EmbedResolutionControlMsgTypes, 1);
                    }
                    _advertisingSession.DisplayMessages();
                }

                // Dirty tracking restarts with this send, and the one automatic restart allowed by
                // the fatal-error handler is armed.
                IsDirty = false;
                _firstTranscodingAttempt = true;
                TranscodingState = Disc2Device.TranscodingState.Waiting;
                // HasSelectedItems needs Preparing, so raising it after the state change turns the
                // send control off.
                ReportPropertyChanged("HasSelectedItems");
                if (!StartTranscoding())
                {
                    TranscodingState = TranscodingState.Failed;
                    Application.Current.Shutdown(1);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the COM targets held in the full device list. Entries that are not D2DTarget
        /// are skipped.
        /// </summary>
        private void ReleaseItems()
        {
            foreach (object device in AllDestDevices)
            {
                if (device is D2DTarget)
                {
                    (device as D2DTarget).ReleaseItem();
                }
            }
        }

        /// <summary>
        /// Copying the delegate to a local first means a handler removed on another thread between
        /// the null check and the call cannot cause a null reference.
        /// </summary>
        public void ReportPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region D2DCallback Method

        /// <summary>
        /// Controller callback from a worker thread. It marks metadata as unused and ends
        /// processing on the dispatcher, so the notices hide without keeping metadata text.
        /// </summary>
        void OnMetadataNoMatch()
        {
            SimpleLogger.Instance.WriteLine("= OnMetadataNoMatch");
            
            Dispatcher.Invoke((Action)(delegate
                {
                    _useGraceNoteData = false;
                    IsGracenoteProcessing = false;
                }));
        }

        /// <summary>
        /// Controller callback. Starting processing on the dispatcher shows both notices and arms
        /// the timer.
        /// </summary>
        void OnMetadataQueryStart()
        {
            SimpleLogger.Instance.WriteLine("= OnMetadataQueryStart.");
            Dispatcher.Invoke((Action)(delegate
                {
                    IsGracenoteProcessing = true;
                }));
        }

        /// <summary>
        /// Stores the type and flags before releasing waitForSourceReady, so DetectSource reads the
        /// final values after its wait ends.
        /// </summary>
        void OnSourceDetected(D2DCOM.SourceType type, int flags)
        {
            SimpleLogger.Instance.WriteLine(String.Format("= OnSourceDetected - Type: {0}, Flag: {1}.", type, flags));
            SourceType = type;
            _sourceFlag = flags;            
            waitForSourceReady.Set();
        }

        /// <summary>
        /// Runs once every expected item has arrived. If every item has only HD audio or only
        /// unknown audio, it shows a message and exits, unless the demo has expired. It then
        /// selects the first item, builds quality options for BD and AVCHD, turns on dirty tracking
        /// and refreshes the root name and languages.
        /// </summary>
        void FinalizeSourceItems()
        {
            if (needShowDialog && SourceItems != null && SourceItems.Count > 0)
            {
                bool noSupportedAudio = true;
                foreach (var item in SourceItems)
                {
                    if (!item.IsOnlyHDAudio && !item.IsOnlyUnknowAudio)
                    {
                        noSupportedAudio = false;
                        break;
                    }
                }

                if (noSupportedAudio)
                {
                    // Cleared before the message is shown, so a repeat call does not show it a
                    // second time.
                    needShowDialog = false;

                    // When the demo has expired, no message is shown and the app does not exit
                    // here.
                    if (LicenseHelper.IsDemoExpired() == false)
                    {
                        D2DMessageBox.ShowClose(""+StringLoader.LoadString("idsUnsupportedAudioFormat") + "                       ", false, null);
                        Application.Current.Shutdown(1);
                    }
                }
            }           

            // Set first item as selected.
            SourceItemVM firstItem = SourceItems.FirstOrDefault<SourceItemVM>();
            // Selecting the first item raises its IsSelected change, which refreshes
            // IsSourceRootSelected. Setting SelectedListItem also loads that item into the player.
            if (firstItem != null)
            {
                firstItem.IsSelected = true;
                SelectedListItem = firstItem;
            }

            if (SourceType == SourceType.BDVideo || SourceType == SourceType.AVCHDVideo)
            {
                // Create quality options and select the relevant one.
                CreateQualityOptions();
            }

            // From now on, changes to an item mark the view model dirty through
            // SourceItem_Changed.
            IsImportedAllSourceItems = true;
            ReportPropertyChanged("RootItemName");
            ReportPropertyChanged("Languages");
        }

        public void SetIsShutDownAppValue(bool value)
        {
            isShutDownApp = value;
        }

        private bool IsDisposedOrExitApp
        {
            get
            {
                return (_disposed || isShutDownApp);
            }
        }
        /// <summary>
        /// Called from the controller thread for each item. A finalCount other than -1 carries the
        /// total. Disposal is checked again before each step because shutdown may begin in between.
        /// Items are inserted in ItemNo order and renumbered, and after every call the count is
        /// compared with the total to detect the end of the import.
        /// </summary>
        void OnSourceItem(D2DSourceItem item, int finalCount)
        {
            if( IsDisposedOrExitApp )
                return;
            if (finalCount != -1)
            {
                // The total is written under lock(this), the same lock the completion check takes
                // on the dispatcher.
                lock(this)
                {
                    _finalSourceItemCount = finalCount;
                }
            }

            if( IsDisposedOrExitApp )
                return;
            if (item != null)
            {
                SimpleLogger.Instance.WriteLine(String.Format("= OnSourceItem: {0}.", item.ItemType));

                // Create SourceItem and add it to ListView.
                SourceItemVM sourceItem = SourceItemVM.Factory(item);
                if (sourceItem == null)
                {                    
                    return;
                }
                // Subscribed before the item enters the list, so no edit made through the list is
                // missed.
                sourceItem.Changed += new EventHandler(SourceItem_Changed);

                if (IsDisposedOrExitApp)
                    return;

                Dispatcher.Invoke((Action)delegate
                {
                    if (IsDisposedOrExitApp)
                        return;

                    // Duration includes every item, selected or not.
                    Duration += sourceItem.Duration;

                    // Listen to selection and language changes.
                    sourceItem.PropertyChanged += new PropertyChangedEventHandler(OnSourceItemPropertyChanged);

                    lock (_sourceItemsLocker)
                    {
                        if (IsDisposedOrExitApp)
                            return;

                        // Sort items by the item number before adding it to the list.
                        SourceItemVM insertBefore = SourceItems.FirstOrDefault(o => sourceItem.ItemNo < o.ItemNo);
                        if (insertBefore != null)
                        {
                            SourceItems.Insert(SourceItems.IndexOf(insertBefore), sourceItem);
                            SourceItemsWithRoot.Insert(SourceItemsWithRoot.IndexOf(insertBefore), sourceItem);
                        }
                        else
                        {
                            SourceItems.Add(sourceItem);
                            SourceItemsWithRoot.Add(sourceItem);
                        }

                        // Renumbers every item from 1 after each insertion, so flat indexes always
                        // follow the sorted order.
                        int itemCount = 1;
                        foreach (SourceItemVM listItem in SourceItems)
                        {
                            listItem.SetFlatIndex(itemCount++);
                        }
                    }
                    
                    if (IsDisposedOrExitApp)
                        return;

                    ReportPropertyChanged("IsSourceRootSelected");

                });
            }
            if (IsDisposedOrExitApp)
                return;
            // Detect on complete.
            Dispatcher.Invoke((Action)delegate
                {
                    if (IsDisposedOrExitApp)
                        return;
                    lock(this)
                    {
                        if (_finalSourceItemCount == SourceItems.Count)
                        {
                            FinalizeSourceItems();
                        }
                    }
                });
        }

        /// <summary>
        /// Handles the Changed event of the SourceItem control.
        /// Sets IsDirty to true when a source title has been changed after all source items are imported.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        void SourceItem_Changed(object sender, EventArgs e)
        {
            // Edits made during the import do not count; only changes after FinalizeSourceItems
            // mark the list dirty.
            if (IsImportedAllSourceItems)
            {
                IsDirty = true;
            }         
        }

        /// <summary>
        /// Progress callback from the controller thread. The first call switches the UI from
        /// waiting to running and shows the progress window. Every call updates the value and the
        /// remaining-time texts. Any exception is caught, so none propagates back into the caller
        /// of the callback.
        /// </summary>
        void OnProgress(float progress, IProgressDetail detail)
        {            
            try
            {            
                // EstimatedDuration is taken as seconds. A missing detail gives 0, and the time
                // texts are then left as they were.
                double remainingSeconds = detail != null ? Convert.ToDouble(detail.EstimatedDuration) : 0;
                Dispatcher.Invoke((Action) delegate
                {                                       
                    ProgressBarTitle = StringLoader.LoadString("idsAppName");
                    Disc2Device.Controls.ProgressWindow.ShowProgressWindow(this);
                    if (!ProgressShowsError)
                        ProgressState = TaskbarItemProgressState.Normal;
                    IsWaiting = false;
                    ReportPropertyChanged("IsWaiting");
                    TranscodingState = TranscodingState.Running;
                    ProgressValue = progress;
                    ReportPropertyChanged("ProgressValue");

                    if (detail != null)
                    {
                        // Picks the coarsest non-zero unit. Example: 3725 s gives 1 h 2 min with
                        // the title time "1:02:05"; 95 s gives 1 min 35 s; 40 s gives 40 s with
                        // the title time "0:40". Zero seconds leaves the previous texts in place.
                        TimeSpan time = System.TimeSpan.FromSeconds(remainingSeconds);
                        if (time.Hours > 0)
                        {
                            RemainingProgressTime = String.Format(StringLoader.LoadString("idsRemainingHrMin"), time.Hours, time.Minutes);
                            ProgressBarTitle = String.Format(StringLoader.LoadString("idsProgressBarTitle"), StringLoader.LoadString("idsAppName"), time.ToString(@"h\:mm\:ss"));
                        }
                        else if (time.Minutes > 0)
                        {
                            RemainingProgressTime = String.Format(StringLoader.LoadString("idsRemainingMinSec"), time.Minutes, time.Seconds);
                            ProgressBarTitle = String.Format(StringLoader.LoadString("idsProgressBarTitle"), StringLoader.LoadString("idsAppName"), time.ToString(@"m\:ss"));
                        }
                        else if (time.Seconds > 0)
                        {
                            RemainingProgressTime = String.Format(StringLoader.LoadString("idsRemainingSec"), time.Seconds);
                            ProgressBarTitle = String.Format(StringLoader.LoadString("idsProgressBarTitle"), StringLoader.LoadString("idsAppName"), time.ToString(@"m\:ss"));
                        }

                        
                    }
                    // While the progress window exists on Vista or later, the window title is
                    // registered with ShutdownBlockReasonCreate, so Windows shows it when the user
                    // tries to log off. The handle comes from StoreMainWindowHandle.
                    if (Disc2Device.Controls.ProgressWindow.GetInstance()!=null && MainWindow.IsBelowVista() == false)
                    {
                        NativeMethods.ShutdownBlockReasonCreate(_mainWindowHandle, ProgressBarTitle);
                    }
                    ReportPropertyChanged("RemainingProgressTime");
                    ReportPropertyChanged("ProgressBarTitle");
                });
                
            }
            catch(Exception )
            {               
            }
        }

        /// <summary>
        /// Runs on a task thread started by OnFatalError, so each branch packs its UI work into
        /// showAction, which is posted with BeginInvoke. Success exits with 0. Cancel, invalid
        /// disc, no space and unknown codes exit with 1. Copy protection and pre-convert space
        /// errors go back to Preparing, a bad destination only shows a message, and a capacity
        /// error offers to try again.
        /// </summary>
        private void FatalErrorHandler(D2DCOM.ErrorCode errorCode)
        {
            SimpleLogger.Instance.WriteLine(String.Format("= OnFatalError: {0}.", errorCode));
            IsWaiting = false;
            ReportPropertyChanged("IsWaiting");
            Action showAction = null;
            switch (errorCode)
            {
                #region New D2D Errors

                case D2DCOM.ErrorCode.ErrorCode_StartingBDVideoConversionFailed:
                    {
                        // Only the first failure of a send may trigger the automatic restart. The
                        // restart happens when the advertising prompt returns ExitNow; if it
                        // succeeds, no message is shown.
                        if (_firstTranscodingAttempt)
                        {
                            _firstTranscodingAttempt = false;
                            if (_advertisingSession.DisplayMessages() == Ellemex.License.DisplayMessagesResult.ExitNow)
                            {
                                if (RestartOnError())
                                {
                                    return;
                                }
                            }
                        }
                        showAction = delegate()
                        {
                            D2DMessageBox.ShowExitProgram("idsErrUnspecified", true, null, true);
                            TranscodingState = TranscodingState.Failed;
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_LicenseSystemFailed:
                    {
                        if (_firstTranscodingAttempt)
                        {
                            _firstTranscodingAttempt = false;
                            if (_advertisingSession.DisplayMessages() == Ellemex.License.DisplayMessagesResult.ExitNow)
                            {
                                if (RestartOnError())
                                {
                                    return;
                                }
                            }
                        }


                        List<string> damagedItemDescList = new List<string>();

                        int itemIndex = 0;
                        try
                        {
                            // Lists the failed items for the message. Audio tracks get a two-digit
                            // number prefix; example: ItemNo 3 with title "Song" becomes "03
                            // Song". A COM error while enumerating leaves only the names collected
                            // so far.
                            foreach (D2DSourceItem failedItem in d2dcontroller.FailedSourceItems)
                            {
                                string title = "";
                                SourceItemVM item = SourceItemVM.Factory(failedItem, itemIndex++);
                                if (item is AudioCDSourceItemVM)
                                {
                                    title = String.Format("{0:00}   ",item.ItemNo);
                                }
                                title += item.Title;
                                damagedItemDescList.Add(title);
                            }
                        }
                        catch (COMException e)
                        {
                            SimpleLogger.Instance.WriteLine(" = OnFatalError: COM-exception received");
                            SimpleLogger.Instance.WriteLine(e.ToString());
                            // That's a special case when someone get a stream-parse-error with a fatal 
                            // error for the item. In this case the failed items are still held expired.
                        }
                        showAction = delegate()
                        {
                            D2DMessageBox.ShowDamagedItemsMB(StringLoader.LoadString("idsErrFilesDamaged"), damagedItemDescList, Disc2Device.Controls.ProgressWindow.GetInstance());
                            TranscodingState = TranscodingState.Failed;
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_NoError:
                    {
                        showAction = delegate()
                        {                            
                            TranscodingState = TranscodingState.Finished;
                            Application.Current.Shutdown(0);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_UserCancelled:
                    {
                        showAction = delegate()
                        {                            
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_CopyProtected:
                    {
                        showAction = delegate()
                        {
                            // Returning to Preparing and raising HasSelectedItems turns the send
                            // control back on, so the user can change the selection and try again.
                            TranscodingState = TranscodingState.Preparing;
                            D2DMessageBox.ShowClose("idsErrNoPermission");
                            ReportPropertyChanged("TranscodingState");
                            ReportPropertyChanged("HasSelectedItems");
                        };
                    
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_InvalidVideoDisc:
                    {
                        showAction = delegate()
                        {
                            D2DMessageBox.ShowExitProgram("idsErrSourceNotValid", true, null, false);
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_DestinationCreateFailed:
                    {
                        showAction = delegate()
                        { 
                            D2DMessageBox.ShowCloseNL(String.Format("{0} {1}", StringLoader.LoadString("idsErrPathDoesntExist"), StringLoader.LoadString("idsErrDifferentLocation")));                            
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_NoEnoughSpace:
                    {
                        // Invoke waits for the dialog to close, so the shutdown posted afterwards
                        // cannot close the app while the message is still open.
                        Dispatcher.Invoke((Action)delegate
                        {
                            ProgressShowsError = true;
                            D2DMessageBox.ShowCloseNL(String.Format("{0}\n\n{1}", StringLoader.LoadString("idsErrNotEnoughSpaceForProcess"), StringLoader.LoadString("idsErrFreeUpSpace")));
                            ProgressShowsError = false;
                        });
                        showAction = delegate()
                        {                            
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_NoSpaceForPreConverting:
                    {
                        showAction = delegate()
                        {
                            D2DMessageBox.ShowCloseNL(String.Format("{0}\n\n{1}", StringLoader.LoadString("idsErrNotEnoughSpaceForProcess"), StringLoader.LoadString("idsErrFreeUpSpace")));
                            TranscodingState = TranscodingState.Preparing;
                            ReportPropertyChanged("HasSelectedItems");
                        };
                        break;
                    }
                case D2DCOM.ErrorCode.ErrorCode_TargetCapacityExceeded:
                    {
                        showAction = delegate()
                        {
                            // The taskbar shows the error state while the dialog is open. Try
                            // again restarts the transcode on the same target, and cancel exits
                            // with 1.
                            ProgressShowsError = true;
                            if (!D2DMessageBox.ShowTryagainCancelNL(String.Format("{0}\n\n{1}", StringLoader.LoadString("idsErrTargetNotValid"), StringLoader.LoadString("idsErrVerifyDestination"))))
                            {
                                Application.Current.Shutdown(1);
                            }
                            else
                            {
                                RestartOnError();
                            }
                            ProgressShowsError = false;
                        };
                        break;
                    }
                #endregion

                default:
                    {                        
                        showAction = delegate()
                        {
                            Application.Current.Shutdown(1);
                        };
                        break;
                    }                
            }

            if (showAction != null)
            {
                Dispatcher.BeginInvoke(showAction);
            }
        }
        /// <summary>
        /// Ignored after disposal. Handing the work to a task returns control to the controller at
        /// once instead of blocking its thread on dialogs.
        /// </summary>
        void OnFatalError(D2DCOM.ErrorCode errorCode)
        {
            if (_disposed)
            {
                return;
            }
            Task.Factory.StartNew(delegate()
            {
                FatalErrorHandler(errorCode);
            });
        }

        /// <summary>
        /// Metadata arrived: it is marked as used, processing ends, and during Preparing the items
        /// and root name are refreshed from the new metadata.
        /// </summary>
        void OnMetadataArrival()
        {
            SimpleLogger.Instance.WriteLine("= OnMetadataArrival.");
            Dispatcher.Invoke((Action)(delegate
                {
                    _useGraceNoteData = true;
                    IsGracenoteProcessing = false;

                    if (this.TranscodingState == TranscodingState.Preparing)
                    {
                        SourceItemMetadataChanged();
                    }
                }));
        }

        /// <summary>
        /// Clears the destination notice, which re-enables sending. On the content page the match
        /// list opens at once; on any other page the view model is stored until the next
        /// CurrentStep change shows it.
        /// </summary>
        private void MetadataMismatchHandler(IDiskInfos matches)
        {
            Dispatcher.Invoke((Action)(delegate
                {
                    IsGracenoteNotificationShownInDestination = false;
                    if (CurrentStep != DiscToDeviceStep.SelectContent)
                    {
                        _currentGraceNoteVM = new GracenoteVM(matches);
                    }
                    else
                    {
                        ShowGraceNoteMatches(new GracenoteVM(matches));
                    }
                }));            
        }

        /// <summary>
        /// Matches are handled only while Preparing. The handler runs on a task so that its
        /// synchronous dispatcher call, which opens a modal dialog, does not hold the callback
        /// thread.
        /// </summary>
        void OnMetadataMismatch(IDiskInfos matches)
        {
            SimpleLogger.Instance.WriteLine(String.Format("= OnMetadataMismatch: {0}.", matches.Count));
            if (_disposed)
            {
                return;
            }

            if (this.TranscodingState != TranscodingState.Preparing)
            {
                return;
            }
            if (matches != null)
            {
                Task.Factory.StartNew(delegate()
                {
                    MetadataMismatchHandler(matches);
                });                
            }
        }

        /// <summary>
        /// A target was added or removed. The id is read with 0 as the value for a failed COM call.
        /// Removal deletes the first entry with that id from both lists and then checks whether the
        /// selected target is gone. Addition inserts the target in sorted order if it suits the
        /// source type, and also into the recent list when its id is stored there.
        /// </summary>
        void OnTargetChanged(bool added, D2DTarget target)
        {
            if (target != null)
            {
                int id = Infra.SafeCOMCall(0, delegate()
                {
                    return target.UniqueId;
                }, false);

                if (!added)
                {
                    Dispatcher.Invoke((Action)delegate()
                    {
                        foreach (Object listedTarget in AllDestDevices)
                        {
                            if (listedTarget is D2DTarget)
                            {
                                D2DTarget storedTarget = listedTarget as D2DTarget;
                                if (Infra.SafeCOMCall(0, delegate()
                                {
                                    return storedTarget.UniqueId;
                                }, false) == id)
                                {
                                    int index = AllDestDevices.IndexOf(storedTarget);
                                    // The selected index number is kept and re-announced. Example:
                                    // removing the item at selected index 2 leaves index 2, which
                                    // now points to the item that used to be at 3.
                                    bool updateSelected = (index == SelectedDeviceIndex);
                                    AllDestDevices.Remove(storedTarget);
                                    if (updateSelected)
                                    {
                                        SelectedDeviceIndex = index;
                                        ReportPropertyChanged("SelectedDeviceIndex");
                                    }
                                    ReportPropertyChanged("AllDestDevices");
                                    break;
                                }
                            }
                        }

                        
                        foreach (Object recentTarget in RecentDestDevices)
                        {
                            if (recentTarget is D2DTarget)
                            {
                                D2DTarget storedTarget = recentTarget as D2DTarget;
                                if (Infra.SafeCOMCall(0, delegate()
                                {
                                    return storedTarget.UniqueId;
                                }, false) == id)
                                {
                                    int index = RecentDestDevices.IndexOf(storedTarget);
                                    bool updateSelected = (index == SelectedRecentDeviceIndex);
                                    RecentDestDevices.Remove(storedTarget);
                                    if (updateSelected)
                                    {
                                        SelectedRecentDeviceIndex = index;
                                        ReportPropertyChanged("SelectedRecentDeviceIndex");
                                    }
                                    ReportPropertyChanged("RecentDestDevices");
                                    break;
                                }
                            }
                        }

                        ReportPropertyChanged("HasRecentDevicesItems");

                        // Runs after both lists are updated, on the dispatcher thread.
                        CheckSelectedTargetDeviceRemoved(id);
                    });
                }
                else
                {
                    Dispatcher.Invoke((Action)delegate()
                    {
                        if (TargetDeviceUtils.CheckDeviceIsEnabled(SourceType, target))
                        {
                            InsertTargetDeviceToCollection(target, AllDestDevices);

                            if (Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Contains(id))
                            {
                                InsertTargetDeviceToCollection(target, RecentDestDevices);
                            }

                            ReportPropertyChanged("RecentDestDevices");
                            ReportPropertyChanged("HasRecentDevicesItems");
                            ReportPropertyChanged("AllDestDevices");
                        }
                    });
                }
            }
        }

        /// <summary>
        /// When the selected target was the one removed, a running transcode is cancelled;
        /// otherwise the wizard goes back to the destination page.
        /// </summary>
        private void CheckSelectedTargetDeviceRemoved(int id)
        {
            if (SelectedTargetDevice != null && SelectedTargetDevice.UniqueId == id)
            {
                if (TranscodingState == TranscodingState.Running)
                {
                    // If still sending, we've no other choice but to stop
                    SimpleLogger.Instance.WriteLine("Device unplugged during transcode!");
                    CancelTranscode();
                }
                else
                {
                    MoveBack();
                }
            }
        }
        
        /// <summary>
        /// Keeps the list sorted by TargetType and then by UniqueId, inserting before the first
        /// larger entry. Example with type A &lt; B: [A:5, A:9, B:2] plus A:7 stops at index 1 and
        /// gives [A:5, A:7, A:9, B:2]. An equal id goes after the existing entry.
        /// </summary>
        void InsertTargetDeviceToCollection(D2DTarget target, ObservableCollection<D2DTarget> collection)
        {
            int i = 0;
            for (i = 0; i < collection.Count; i++)
            {
                if ((target.TargetType == collection[i].TargetType &&
                        target.UniqueId < collection[i].UniqueId) ||
                    target.TargetType < collection[i].TargetType)
                {
                    break;
                }
            }

            collection.Insert(i, target);
        }

        /// <summary>
        /// Same order as the other overload, but the scan also stops at the first entry that is not
        /// a D2DTarget, so new targets land before such trailing entries.
        /// </summary>
        void InsertTargetDeviceToCollection(D2DTarget target, ObservableCollection<object> collection)
        {
            int i = 0;
            for (i = 0; i < collection.Count; i++)
            {
                D2DTarget listedTarget = collection[i] as D2DTarget;
                if (listedTarget == null ||
                    (target.TargetType == listedTarget.TargetType &&
                        target.UniqueId < listedTarget.UniqueId) ||
                    target.TargetType < listedTarget.TargetType)
                {
                    break;
                }
            }

            collection.Insert(i, target);
        }

        #endregion

        /// <summary>
        /// Runs only while PlayerWindow is null, so there is one player window per instance.
        /// EnsureHandle creates the native window without showing it, so the playback controller
        /// can render into that handle. The controller is built on a pool thread, which then runs
        /// its own dispatcher loop for it, and the caller blocks until construction has signalled.
        /// </summary>
        void CreatePlayerWindow()
        {
            if (PlayerWindow == null)
            {
                PlayerWindow = new Window();
                PlayerWindow.WindowStyle = WindowStyle.None;
                PlayerWindow.ResizeMode = ResizeMode.NoResize;
                PlayerWindow.Background = Brushes.Black;
                PlayerWindow.ShowInTaskbar = false;
                PlayerWindow.SizeChanged += new SizeChangedEventHandler(PlayerWindow_SizeChanged);
                IntPtr windowHandle = new WindowInteropHelper(PlayerWindow).EnsureHandle();

                if (PlaybackController != null)
                {
                    PlaybackController = null;
                }

                // We need to wait here because we require that the playback controller
                // is initialized and all references are fine before we execute other actions on it (e.g. SetSourceItem()).
                // (This is an unbelievable hack)
                AutoResetEvent startupFinished = new AutoResetEvent(false);
                Task.Factory.StartNew(delegate()
                               {
                                   PlaybackController = new PlaybackControllerVM(windowHandle);
                                   startupFinished.Set();
                                   // Dispatcher.Run does not return, so this pool thread stays
                                   // dedicated to the playback controller.
                                   System.Windows.Threading.Dispatcher.Run();
                               });

                // Waits without a timeout, so SetSourceItem below always finds the controller
                // constructed.
                startupFinished.WaitOne();
                if (CurrentSourceItem != null)
                {
                    PlaybackController.SetSourceItem(CurrentSourceItem);
                }
            }
        }

        /// <summary>
        /// Converts the new size from device-independent units to pixels and builds a window
        /// region. The round-rect call gets width + 1 and height + 1 because GDI excludes the right
        /// and bottom edges. Example: 400 x 300 gives a round rect to 401, 301 and a strip from y =
        /// 290 to 300 over the full width.
        /// </summary>
        void PlayerWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            IntPtr windowHandle = new WindowInteropHelper((Window)sender).Handle;

            int width = NativeMethods.ConvertDIUToPixel(e.NewSize.Width);
            int height = NativeMethods.ConvertDIUToPixel(e.NewSize.Height);

            // Create a rounded rect region.
            IntPtr region = NativeMethods.CreateRoundRectRgn(0, 0, width + 1, height + 1, 3, 3);
            
            // We need the subtle grey bar at the bottom of the movie also to be rounded.
            // Add a rectangular region into the current region. The end result is that
            // the window il visible outside of the round rect region making a round rect window.
            IntPtr regionAdd = NativeMethods.CreateRectRgn(0, height - 10, width, height);
            // The union with the bottom strip covers the full width of the last 10 pixel rows,
            // including both bottom corners.
            NativeMethods.CombineRgn(region, region, regionAdd, NativeMethods.CombineRgnStyles.RGN_OR);
            NativeMethods.DeleteObject(regionAdd);

            // Once set, the region belongs to the system; it is deleted here only when it was not set.
            if (NativeMethods.SetWindowRgn(windowHandle, region, 1) == 0)
                NativeMethods.DeleteObject(region);
        }


        /// <summary>
        /// Stops playback on the UI thread, with COM errors guarded, then shows the destination
        /// page and its animation and switches rendering to SoftwareOnly.
        /// </summary>
        void MoveBack()
        {
            Dispatcher.Invoke((Action)delegate()
            {
                Infra.SafeCOMCall(delegate()
                {
                    PlaybackController.Stop();
                });
            });

            CurrentStep = DiscToDeviceStep.SelectDestination;
            IsAnimationVisible = Visibility.Visible;
            ReportPropertyChanged("IsAnimationVisible");
            hwndTarget.RenderMode = RenderMode.SoftwareOnly;   
        }

        /// <summary>
        /// Called when the user toggles a language row. The matching track in every selected title
        /// takes the new state; a null state counts as unchecked.
        /// </summary>
        void OnCommonLanguageChanged(LanguageItemVM language)
        {
            if (language == null) return;

            foreach (AggregateSourceItemVM title in GetSourceItems<AggregateSourceItemVM>())
            {
                foreach (AudioSourceItemVM track in title.AudioTracks)
                {
                    if (track.Title == language.Title)
                    {
                        track.IsChecked = language.IsChecked == true;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the quality list. With a suggested target size, it selects a single unnamed
        /// entry and leaves the list empty. Otherwise it uses the largest width among the selected
        /// titles. Example: 1920 gives High (0), Medium (1280) and Low (640); 720 gives High and
        /// Low; 640 or less gives no entries, and the selection becomes null.
        /// </summary>
        void CreateQualityOptions()
        {
            OutputQualityItem previousQuality = SelectedQuality;

            Qualities.Clear();
            if (_suggestedTargetResolution != null)
            {
                // Set a dummy entry and exit. No need to choose.
                SelectedQuality = new OutputQualityItem("", 0, _suggestedTargetResolution);
                return;
            }

            // Calculate the max width of the source items.
            int maxWidth = 0;
            foreach (AggregateSourceItemVM title in GetSourceItems<AggregateSourceItemVM>())
            {
                maxWidth = Math.Max(maxWidth, title.SourceWidth);
            }

            // With no width information the method returns with an empty list and leaves the
            // earlier SelectedQuality in place.
            if (maxWidth == 0)
            {
                // skip - (no size information or there are not titles at all).
                return;
            }

            SimpleLogger.Instance.WriteLine( String.Format("Max video width detected: {0}.", maxWidth) );

            // Define the qualities available regarding to this max width.
            if (maxWidth > 1280)
            {
                Qualities.Add(new OutputQualityItem(StringLoader.LoadString("idsResolutionHigh"), 0));
                Qualities.Add(new OutputQualityItem(StringLoader.LoadString("idsResolutionMedium"), 1280));
                Qualities.Add(new OutputQualityItem(StringLoader.LoadString("idsResolutionLow"), 640));
            }
            else if (maxWidth > 640)
            {
                Qualities.Add(new OutputQualityItem(StringLoader.LoadString("idsResolutionHigh"), 0));
                Qualities.Add(new OutputQualityItem(StringLoader.LoadString("idsResolutionLow"), 640));
            }

            // Select the same quality if it is in the newly created list.
            if (previousQuality != null)
            {
                // Assigning the selection fires the SelectedQuality change callback, which applies
                // the quality to the selected titles. Matching on MaxWidth keeps, for example,
                // Medium selected when the list is rebuilt.
                SelectedQuality = Qualities.FirstOrDefault(o => o.MaxWidth == previousQuality.MaxWidth);
                if (SelectedQuality != null)
                {
                    return;
                }
            }

            // Select "Max available" by default.
            SelectedQuality = Qualities.FirstOrDefault();            
        }

        /// <summary>
        /// For audio CDs each item reloads its metadata before AlbumArtist is raised. The root name
        /// is refreshed for every source type.
        /// </summary>
        void SourceItemMetadataChanged()
        {
            if (SourceItems != null)
            {
                if (SourceType == D2DCOM.SourceType.AudioCD)
                {
                    foreach (var item in SourceItems)
                    {
                        item.UpdateMetadata();
                    }

                    ReportPropertyChanged("AlbumArtist");
                }
                ReportPropertyChanged("RootItemName");
            }
        }

        /// <summary>
        /// Used from DetectSource on a worker thread. Invoke waits for the message to close before
        /// detection returns Cancelled.
        /// </summary>
        void ShowDispatchedExitProgram(String messageKey, bool showIcon = false, Window parent = null)
        {
            this.Dispatcher.Invoke((Action)(() => { D2DMessageBox.ShowExitProgram(messageKey, showIcon, parent, false); }));
        }        

        /// <summary>
        /// Runs off the UI thread. Drive choice happens on the dispatcher; the method then blocks
        /// until OnSourceDetected. Steps: choose a drive, pass on the system proxy, create and
        /// initialize the source, wait for detection, check BD and AVCHD licenses, and reject
        /// unsupported discs with a message chosen by flag. Any exception is logged and returns
        /// Cancelled.
        /// </summary>
        private WaitForSourceResult DetectSource()
        {
            try
            {
                string[] arguments = Environment.GetCommandLineArgs();

                bool waitForSource = false;
                // The delegate returns false only when the selection dialog is closed without a
                // drive, which is reported as Cancelled.
                if (!Dispatcher.Invoke<bool>((Func<bool>)(delegate()
                {
                    OpticalDriveVM vm = new OpticalDriveVM();
                    if (vm.Initialize() == false)
                    {
                        waitForSource = true;
                        return true;
                    }

                    // Index 0 of the command line is the program path, so a length of 2 means
                    // exactly one argument, a drive name compared case-insensitively.
                    if (arguments.Length == 2)
                    {
                        try
                        {
                            // First throws InvalidOperationException when no drive matches; the
                            // catch below handles that case.
                            DriveInformation selected = vm.Drives.First(info => info.Name.ToUpper() == arguments[1].ToUpper());
                            _sourceDir = selected.Name;
                        }
                        catch (InvalidOperationException)
                        {
                            // Drive letter was not found
                            if (vm.Drives.Count == 0)
                            {
                                waitForSource = true;
                            }
                            else
                            {
                                SourceSelection ss = new SourceSelection(vm);
                                bool? result = ss.ShowDialog();
                                if (result == false || result == null || ss.SelectedDrive == null)
                                {
                                    return false;
                                }
                                _sourceDir = ss.SelectedDrive.Name;
                            }
                        }
                        // Returns true even when waitForSource is set, so the waitForSource check
                        // after the Invoke decides between Wait and going on.
                        return true;
                    }


                    // Exactly one drive is used without asking. Zero drives or more than one open
                    // the selection dialog.
                    if (vm.Drives.Count == 1)
                    {
                        _sourceDir = vm.Drives[0].Name;
                    }
                    else
                    {
                        SourceSelection ss = new SourceSelection(vm);
                        bool? result = ss.ShowDialog();
                        if (result == false || result == null || ss.SelectedDrive == null)
                        {
                            return false;
                        }
                        _sourceDir = ss.SelectedDrive.Name;
                    }

                    return true;
                }
                )))
                {
                    return WaitForSourceResult.Cancelled;
                }

                if (waitForSource)
                {
                    return WaitForSourceResult.Wait;
                }
                
                Uri proxyAddress = null;
                string username = "";
                string password = "";
                NativeMethods.GetSystemProxyAddress(ref proxyAddress, ref username, ref password);
                if (proxyAddress != null)
                {
                    // The controller gets the proxy address in its original string form.
                    d2dcontroller.Proxy = proxyAddress.OriginalString;
                }

                D2DCOM.D2DSource source = new D2DCOM.D2DSourceClass();
                source.SelectedPath = _sourceDir;

                // False is passed as the value to use when the license call does not succeed, so
                // metadata lookup stays off in that case.
                source.IsSupportGracenote = Infra.SafeCOMCall(false, delegate()
                {
                    return LicenseHelper.CheckLicenseWithoutAdvertising(Ellemex.License.LicenseLimitationId.UnlicensedProductGracenoteAlbumtitleAccess);
                }, false);

                d2dcontroller.SetAndInitSource(source);
                
                // Blocks without a timeout until OnSourceDetected releases it; SourceType and
                // _sourceFlag are set by then.
                waitForSourceReady.WaitOne();
                SimpleLogger.Instance.WriteLine("D2DController source is ready.");

                // Simulate DisplayMessages() for AVCHD or BD-Video.
                if (SourceType == D2DCOM.SourceType.BDVideo)
                {
                    if (!LicenseHelper.AdvertiseButDontConsume(Ellemex.License.LicenseLimitationId.BDVideoExport))
                    {
                        _advertisingSession.DisplayMessages();
                        return WaitForSourceResult.Cancelled;
                    }
                }
                if (SourceType == D2DCOM.SourceType.AVCHDVideo)
                {
                    if (!LicenseHelper.AdvertiseButDontConsume(Ellemex.License.LicenseLimitationId.AVCHDtoDVD))
                    {
                        _advertisingSession.DisplayMessages();
                        return WaitForSourceResult.Cancelled;
                    }
                }

                // Flags are checked in order: an unknown source is only logged, a protected disc
                // gets the copy-protection message, and a read error or any other unsupported disc
                // gets the invalid-source message.
                if (SourceType == SourceType.Unsupported)
                {
                    if ((_sourceFlag & (Int32)D2DCOM.SourceFlag.SourceFlag_UnknownSource) != 0)
                    {
                        SimpleLogger.Instance.WriteLine("Unspecified error in D2D.");
                    }
                    else if ((_sourceFlag & (Int32)D2DCOM.SourceFlag.SourceFlag_Protected) != 0)
                    {
                        SimpleLogger.Instance.WriteLine("Copy protected source.");
                        ShowDispatchedExitProgram("idsErrCopyProtected", true);
                    }
                    else if ((_sourceFlag & (Int32)D2DCOM.SourceFlag.SourceFlag_ReadError) != 0)
                    {
                        SimpleLogger.Instance.WriteLine("Read error on source.");
                        ShowDispatchedExitProgram("idsErrSourceNotValid", true);
                    }
                    else
                    {
                        SimpleLogger.Instance.WriteLine("Unsupported source type.");
                        ShowDispatchedExitProgram("idsErrSourceNotValid", true);
                    }
                    return WaitForSourceResult.Cancelled;
                }

                ReportPropertyChanged("ContentDescription");
            }
            catch (Exception exp)
            {
                SimpleLogger.Instance.WriteException(exp);
                return WaitForSourceResult.Cancelled;
            }
            return WaitForSourceResult.Succeeded;
        }

        /// <summary>
        /// Goes through the stored ids from newest to oldest, since UpdateRecentDestDevicesSettings
        /// moves a used target to the end. Targets found in the full list are added with a sorted
        /// insert, so the final order follows type and id rather than how recently they were used.
        /// The loop stops once the list holds the configured number of entries.
        /// </summary>
        void InitRecentDevices()
        {
            if (Settings.RecentDestDevicesSettings.IsLoaded)
            {
                Dispatcher.Invoke((Action)delegate()
                {
                    foreach (int targetId in Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Reverse<int>())
                    {
                        foreach (Object listedTarget in AllDestDevices)
                        {
                            if (listedTarget is D2DTarget)
                            {
                                D2DTarget storedTarget = listedTarget as D2DTarget;
                                if (targetId == storedTarget.UniqueId)
                                {
                                    InsertTargetDeviceToCollection(storedTarget, RecentDestDevices);
                                    break;
                                }
                            }
                        }

                        if (RecentDestDevices.Count == Settings.RecentDestDevicesSettings.Count)
                        {
                            break;
                        }
                    }
                });

                ReportPropertyChanged("HasRecentDevicesItems");

                // Remain manual destination device selection.
                SelectedRecentDeviceIndex = -1;
                ReportPropertyChanged("SelectedRecentDeviceIndex");
            }
        }

        /// <summary>
        /// Enumerates every target from the controller. Targets that suit the source type go into
        /// the sorted list; the others are released. A local folder target is then appended, and
        /// for discs other than audio CDs one more application entry follows. The first entry is
        /// selected by default.
        /// </summary>
        void InitDevices()
        {
            D2DTarget targetDevice;
            // Get available non-local destination devices.
            EnumD2DTarget targetsEnumerator;
            d2dcontroller.EnumerateTargets(TargetType.TargetType_All, out targetsEnumerator);
            if (targetsEnumerator != null)
            {
                targetsEnumerator.NextOne(out targetDevice);
                while (targetDevice != null)
                {
                    // Invoke is synchronous, so the delegate reads targetDevice before NextOne
                    // assigns the next device to it.
                    Dispatcher.Invoke((Action)delegate()
                    {
                        if (TargetDeviceUtils.CheckDeviceIsEnabled(SourceType, targetDevice))
                        {
                            InsertTargetDeviceToCollection(targetDevice, AllDestDevices);
                        }
                        else
                        {
                            targetDevice.ReleaseItem();
                        }
                    });
                    targetsEnumerator.NextOne(out targetDevice);
                }
            }

            // Add local destination devices.
            targetsEnumerator = null;
            // A COM error while creating the local folder target skips both appended entries.
            Infra.SafeCOMCall(delegate()
            {
                d2dcontroller.CreateLocalFolderTarget(StringLoader.LoadString("idsMyFolders"), string.Empty, false, out targetDevice);
                
                Dispatcher.Invoke((Action)delegate()
                {
                    if (TargetDeviceUtils.CheckDeviceIsEnabled(SourceType, targetDevice))
                    {
                        AllDestDevices.Add(targetDevice);
                    }
                    else
                    {
                        targetDevice.ReleaseItem();
                    }

                    if (SourceType != SourceType.AudioCD)
                    {
                        D2DTarget2 target2 = new D2DTarget2()
                        {
                            AppType = NeroAppType.Recode,
                            DisplayName = "Ellemex Recode"
                        };

                        AllDestDevices.Add(target2);
                    }
                });
            }, false);

            // Select first device in the dropdown list with all devices by default.
            SelectedDeviceIndex = 0;
            ReportPropertyChanged("SelectedDeviceIndex");
        }
        /// <summary>
        /// Forwards item changes to the view model: selection changes refresh the root check state
        /// unless the root setter is changing every child, and language changes refresh Languages.
        /// </summary>
        void OnSourceItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                if (!_skipSourceItemSelectNotification)
                {
                    // Update "IsSourceRootSelected" (=IsChecked) property in the tree hierarchy.
                    ReportPropertyChanged("IsSourceRootSelected");
                }
            }
            else if (e.PropertyName == "Languages")
            {
                ReportPropertyChanged("Languages");
            }
        }

        /// <summary>
        /// Localized name of the disc type used in ContentDescription; unknown values give an empty
        /// string.
        /// </summary>
        string SourceTypeToString(SourceType type)
        {
            switch (type)
            {
                case SourceType.Unsupported:
                    {
                        return StringLoader.LoadString("idsUnsupported");
                    }
                case SourceType.AudioCD:
                    {
                        return StringLoader.LoadString("idsAudioCD");
                    }
                case SourceType.DVDVideo:
                    {
                        return StringLoader.LoadString("idsDVD");
                    }
                case SourceType.BDVideo:
                    {
                        return StringLoader.LoadString("idsBD");
                    }
                case SourceType.AVCHDVideo:
                    {
                        return StringLoader.LoadString("idsAVCHD");
                    }
                default:
                    {
                        return "";
                    }
            }
        }

        /// <summary>
        /// Yields only items of type T that are also selected. The query is lazy, so it reflects
        /// the list at enumeration time; callers take a snapshot with ToArray when the list may
        /// change.
        /// </summary>
        IEnumerable<T> GetSourceItems<T>() where T : class
        {
            return SourceItems.Where(o => o is T && o.IsSelected).Select(o => o as T);
        }

        /// <summary>
        /// Sets the state to Running before retrying on the same target. The result is true unless
        /// the COM call fails, in which case false is passed back as the fallback.
        /// </summary>
        private bool RestartOnError()
        {
            _advertisingSession.Reset();
            TranscodingState = TranscodingState.Running;
            return Infra.SafeCOMCall(false, delegate()
            {
                d2dcontroller.RestartOnError(SelectedTargetDevice);
                return true;
            }, false);
        }

        /// <summary>
        /// Sets the state to Running before starting, so CancelTranscode works at once. False, when
        /// the COM call does not succeed, makes SendSelectedSourceItems mark the send as Failed and
        /// exit.
        /// </summary>
        private bool StartTranscoding()
        {
            _advertisingSession.Reset();
            TranscodingState = TranscodingState.Running;
            return Infra.SafeCOMCall(false, delegate()
            {
                d2dcontroller.StartTranscode(SelectedTargetDevice);
                return true;
            }, false);            
        }

        /// <summary>
        /// The id list runs from oldest to newest, with its capacity in Settings. Example, capacity
        /// 3, list [4, 7, 9]: sending to 7 gives [4, 9, 7]; then sending to 2 drops 4 and gives [9,
        /// 7, 2]. A list already above capacity gets no new id.
        /// </summary>
        void UpdateRecentDestDevicesSettings()
        {
            if (Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Contains(SelectedTargetDevice.UniqueId))
            {
                // There is this device in the list. So, we just move it to the end of the collection.
                int index = Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.IndexOf(SelectedTargetDevice.UniqueId);
                Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Move(index, (Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Count - 1));
            }
            else
            {
                // There is no this device in the list.
                if (Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Count == Settings.RecentDestDevicesSettings.Count)
                {
                    // The collection is full. So, we remove the first device and add the new one to the end.
                    Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.RemoveAt(0);
                    Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Add(SelectedTargetDevice.UniqueId);
                }
                else if (Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Count < Settings.RecentDestDevicesSettings.Count)
                {
                    // The collection is not full. So, we just add the new device to the end.
                    Settings.RecentDestDevicesSettings.RecentDestDevicesUniqueIDs.Add(SelectedTargetDevice.UniqueId);
                }
            }
        }

        private void ShowWaitForSourceStep()
        {
            // Setting the step also shows any deferred metadata match dialog.
            CurrentStep = DiscToDeviceStep.WaitForSource;
        }

        private void ShowSelectDestinationStep()
        {
            CurrentStep = DiscToDeviceStep.SelectDestination;
        }

        private void StoreMainWindowHandle()
        {
            // Needs the main window to have a presentation source, that is, to have been shown.
            // The handle is used later by OnProgress for the shutdown block reason.
            HwndSource hwndSource = (HwndSource)PresentationSource.FromVisual(Application.Current.MainWindow);
            _mainWindowHandle = hwndSource.Handle;
        }

        private void CancelController()
        {
            // Calls Cancel on the controller directly, with no null check or COM guard.
            this.d2dcontroller.Cancel();
        }
    }
}
