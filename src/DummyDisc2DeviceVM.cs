/*
 * Holds the state behind a disc-to-device send screen: a source type and folder, collections of
 * destination devices and source items, a selected target device and a current step. Initialize
 * runs from the constructor, resets all of this and wires the collection handlers. Selecting an
 * enabled device moves CurrentStep to SelectContent, and BackCommand returns it to
 * SelectDestination. CurrentStep and IsImportedAllSourceItems notify through the dependency
 * property system, while the other values are announced by name through ReportPropertyChanged.
 * Dispose detaches the collection handlers that Initialize and InitDevices attach.
 */
namespace Disc2Device
{
    using D2DCOM;
    using Disc2Device.Helper;
    using Elnolin.ShadowWindow;
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    public class DummyDisc2DeviceVM : DependencyObject, INotifyPropertyChanged, IDisposable
    {
        // Flag: Has Dispose already been called?
        private bool _disposed = false;

        /// <summary>
        /// Source folder inserted into ContentDescription; Initialize sets it to a fixed drive root
        /// and nothing else here changes it.
        /// </summary>
        private String _sourceDir;

        private SourceType _sourceType;

        /// <summary>
        /// Backing field for SelectedTargetDevice; null until a device is chosen, and null again
        /// after BackCommand or Initialize.
        /// </summary>
        private D2DTarget _selectedTargetDevice;

        /// <summary>
        /// Registered with SelectDestination as its default, so a new instance is already on the
        /// destination step before Initialize assigns it again.
        /// </summary>
        public static readonly DependencyProperty CurrentStepProperty =
            DependencyProperty.Register("CurrentStep", typeof(DiscToDeviceStep),
                    typeof(DummyDisc2DeviceVM), new PropertyMetadata(DiscToDeviceStep.SelectDestination));

        /// <summary>
        /// Dependency property defaulting to false, so bound views are notified by the dependency
        /// system rather than through PropertyChanged.
        /// </summary>
        public static readonly DependencyProperty IsImportedAllSourceItemsProperty =
            DependencyProperty.Register("IsImportedAllSourceItems", typeof(Boolean),
                    typeof(DummyDisc2DeviceVM), new PropertyMetadata(false));


        public DummyDisc2DeviceVM()
        {
            Initialize();
        }

        /// <summary>
        /// New source dir or new device inserted, so update UI
        /// </summary>
        public void Initialize()
        {
            // Assigned through the property so that a ContentDescription notice is raised.
            SourceType = SourceType.AudioCD;

            RecentDestDevices = new ObservableCollection<D2DTarget>();
            AllDestDevices = new ObservableCollection<D2DTarget>();
            // Each call replaces the collections with new instances, so bindings must re-read
            // these properties, and the item handler is attached to the new SourceItems only.
            SourceItems = new ObservableCollection<SourceItemVM>();
            SourceItems.CollectionChanged += AllSourceItems_CollectionChanged;
            // The step is reset explicitly because clearing the device below does not touch it:
            // the SelectedTargetDevice setter only acts on a non-null, enabled device.
            this.CurrentStep = DiscToDeviceStep.SelectDestination;
            this.SelectedTargetDevice = null;
            _sourceDir = @"D:\";
            InitDevices();
        }

        private void InitDevices()
        {
            // The collection was just created, so Clear has nothing to remove here; the empty
            // handler attached next is detached again in Dispose.
            AllDestDevices.Clear();
            AllDestDevices.CollectionChanged += AllDestDevices_CollectionChanged;
        }

        private static void AllDestDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        private void AllSourceItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions are handled: each added item's PropertyChanged is hooked so that any
            // change on it re-announces IsSourceRootSelected.
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                    (item as SourceItemVM).PropertyChanged += OnAllSourceItemsStateChanged;
        }

        private void OnAllSourceItemsStateChanged(object sender, EventArgs e)
        {
            ReportPropertyChanged("IsSourceRootSelected");
        }

        #region Tools

        private string SourceTypeToString(SourceType type)
        {
            // Maps each known source type to a resource key; any value outside the five listed
            // cases yields an empty string.
            switch (type)
            {
                case SourceType.Unsupported:
                    return StringLoader.LoadString("idsUnsupported");
                case SourceType.AudioCD:
                    return StringLoader.LoadString("idsAudioCD");
                case SourceType.DVDVideo:
                    return StringLoader.LoadString("idsDVD");
                case SourceType.BDVideo:
                    return StringLoader.LoadString("idsBD");
                case SourceType.AVCHDVideo:
                    return StringLoader.LoadString("idsAVCHD");
                default:
                    return String.Empty;
            }
        }

        #endregion

        #region Commands

        private RelayCommand _browseCommand;

        public ICommand BrowseCommand
        {
            get {
                // Created on first read and then cached. The predicate enables the command only
                // while the selected device passes CheckDeviceIsEnabled for the current
                // SourceType.
                return _browseCommand ?? (_browseCommand = new RelayCommand(
                    p => { // action
                        // The active window's handle is narrowed to a 32-bit integer and passed to
                        // Browse as the owner.
                        IntPtr owner = Application.Current.FindActiveWindow().GetHandle();
                        BrowseOptions browseOptions = new BrowseOptionsClass();
                        SelectedTargetDevice.Browse(owner.ToInt32(), browseOptions);
                        // Raised after Browse returns so that bound views re-read ParsingPath from
                        // the device.
                        ReportPropertyChanged("SelectedTargetDevicePath");
                    },p => // predicate
                        TargetDeviceUtils.CheckDeviceIsEnabled(this.SourceType, SelectedTargetDevice)
                ));
            }
        }

        private RelayCommand _backCommand;

        public ICommand BackCommand
        {
            get {
                // Cached after first read, like BrowseCommand, but created without a predicate.
                return _backCommand ?? (_backCommand = new RelayCommand(
                    p => {// action
                        // The step is set explicitly because assigning null to
                        // SelectedTargetDevice leaves the step unchanged.
                        this.CurrentStep = DiscToDeviceStep.SelectDestination;
                        this.SelectedTargetDevice = null;
                    }
                ));
            }
        }

        #endregion


        #region Properties

        #region Getters
        public ObservableCollection<D2DTarget> RecentDestDevices { get; private set; }
        public ObservableCollection<D2DTarget> AllDestDevices { get; private set; }

        public ObservableCollection<SourceItemVM> SourceItems { get; private set; }

        public bool IsSourceRootSelected
        {
            get {
                // True when no item is unselected, so an empty collection counts as fully
                // selected; for example, three items with one unselected give a count of 1 and
                // therefore false.
                return SourceItems.Where(i => i.IsSelected == false).Count() == 0;
            }
            set {
                // Nothing is stored here: the value is copied onto every item.
                if (SourceItems != null)
                    foreach (var item in SourceItems) {
                        item.IsSelected = value;
                    }
            }
        }

        public string AudioCDAlbum
        {
            get {
                // Returns the album metadata of the first item whose type is AudioTrack, or an
                // empty string when no such item exists or the collection is null.
                if (SourceItems != null)
                    foreach (var item in SourceItems)
                        if (item.SourceItem.ItemType == SourceItemType.AudioTrack)
                            return (item.SourceItem as ID2DAudioSourceItem).GetMetadata(MetadataId.MetadataId_Album).ToString();
                return String.Empty;
            }
        }

        /// <summary>
        /// Both path properties read straight through to the selected device on every access, with
        /// no caching.
        /// </summary>
        public string SelectedTargetDisplayPath { get {  return SelectedTargetDevice.DisplayPath; } }
        public string SelectedTargetDevicePath
        {
            get {
                return SelectedTargetDevice.ParsingPath;
            }
            set {
                SelectedTargetDevice.ParsingPath = value;
            }
        }
        #endregion

        #region Setters
        public D2DTarget SelectedTargetDevice
        {
            get {
                return _selectedTargetDevice;
            }
            private set {
                _selectedTargetDevice = value;
                // The field is always stored, but only a non-null device that is enabled for the
                // current SourceType advances to SelectContent, caches IsBrowsable and raises the
                // dependent notices; in every other case no notice is raised.
                if (_selectedTargetDevice != null && TargetDeviceUtils.CheckDeviceIsEnabled(this.SourceType, _selectedTargetDevice))
                {

                    this.CurrentStep = DiscToDeviceStep.SelectContent;
                    IsSelectedDeviceBrowsable = _selectedTargetDevice.IsBrowsable;
                    ReportPropertyChanged("IsSelectedDeviceBrowsable");

                    ReportPropertyChanged("SelectContentForSelectedDevice");
                    ReportPropertyChanged("SelectedTargetDisplayPath");
                    ReportPropertyChanged("SelectedTargetDevicePath");
                }
            }
        }

        /// <summary>
        /// Taken as a snapshot when an enabled device is selected; it is not refreshed if the
        /// device's IsBrowsable changes later.
        /// </summary>
        public bool IsSelectedDeviceBrowsable { get; private set; }

        public SourceType SourceType
        {
            get {
                return _sourceType;
            }
            private set {
                _sourceType = value;
                // The notice is raised on every assignment, even when the value has not changed.
                ReportPropertyChanged("ContentDescription");
            }
        }
        public string ContentDescription
        {
            // Fills the first placeholder with _sourceDir and the second with a fixed literal.
            get {return string.Format("Send the content of {0} {1} to the following destination:"
                                  , _sourceDir, "Audio CD"); }
        }
        public string SelectContentForSelectedDevice
        {
            get {
                // A resource format string filled with the selected device's display name; it is
                // announced whenever an enabled device is selected.
                return string.Format(StringLoader.LoadString("idsSelectContent"),
                    _selectedTargetDevice.DisplayName);
            }
        }

        /// <summary>
        /// Observes state change
        /// </summary>
        public DiscToDeviceStep CurrentStep
        {
            get { return (DiscToDeviceStep)GetValue(CurrentStepProperty); }
            // The value is stored in the dependency system, so this setter raises no
            // PropertyChanged event.
            set { SetValue(CurrentStepProperty, value); }
        }

        /// <summary>
        /// observes sourceItem collection
        /// </summary>
        public Boolean IsImportedAllSourceItems
        {
            get { return (Boolean)GetValue(IsImportedAllSourceItemsProperty); }
            set { SetValue(IsImportedAllSourceItemsProperty, value); }
        }
        #endregion

        #endregion

        #region IDisposable

        // The destructor will be called when the last references to an object get lost.
        // (A finalizer serves as a safety net if the cooperative disposal protocol doesn't get invoked.)
        ~DummyDisc2DeviceVM()
        {
            // Do not change this code. Put cleanup code in Dispose(bool releaseManagedResources) below.
            Dispose(releaseManagedResources: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool releaseManagedResources) below.
            Dispose(releaseManagedResources: true);
            // Called after the cleanup so the finalizer does not run a second pass on an instance
            // that is already disposed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool releaseManagedResources)
        {

            // Reentry Guard
            if (!_disposed)
            {
                // Handlers are detached only on the explicit Dispose path; the finalizer path
                // skips this because the collections may already have been finalized.
                if (releaseManagedResources) // true == Dispose() called from user's code
                {
                    // Clean up.
                    if (AllDestDevices != null)
                        AllDestDevices.CollectionChanged -= AllDestDevices_CollectionChanged;
                    if (SourceItems != null)
                        SourceItems.CollectionChanged -= AllSourceItems_CollectionChanged;
                }
                // Update reentry guard
                _disposed = true;
            }
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public void ReportPropertyChanged(string propertyName)
        {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot leave a null delegate to invoke.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
