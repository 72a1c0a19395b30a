/*
 * Keeps a list of optical drives that hold media, each with its name, volume label and icon.
 * Initialize fills the list from the logical drives, and AddDrive and RemoveDrive update it as
 * drives come and go. Every change to the list goes through the Dispatcher of the thread that
 * created this DependencyObject, so the bound collection changes only on that thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Runtime.Remoting;
using System.Collections.Generic;

namespace Disc2Device.ViewModels
{
    public class DriveInformation
    {
        #region Properties

        public string Name { get; set; }

        public string Volume { get; set; }

        public ImageSource Image { get; set; }

        #endregion Properties
    }

    public class OpticalDriveVM : DependencyObject, INotifyPropertyChanged
    {
        #region Private fields

        private ObservableCollection<DriveInformation> m_drives;

        #endregion Private fields

        #region Ctor

        public OpticalDriveVM()
        {
            m_drives = new ObservableCollection<DriveInformation>();
        }

        #endregion Ctor

        #region Public methods

        /// <summary>
        /// Returns true when the list holds at least one drive afterwards; an IOException during
        /// enumeration leaves the result false but keeps any drives already added.
        /// </summary>
        public bool Initialize()
        {
            bool result = false;
            try
            {
                string[] drives = Directory.GetLogicalDrives();
                foreach (string path in drives)
                {
                    DriveInformation di = this.CreateInformationFromPath(path);
                    // Each accepted drive is added through a blocking Invoke, so Initialize can
                    // run on a worker thread and still return with the list filled.
                    if (null != di)
                        Dispatcher.Invoke(new Action(() =>
                        {
                            m_drives.Add(di);
                        }));
                }
                result = (m_drives.Count > 0);
            }
            catch (IOException)
            { }
            return result;
        }

        /// <summary>
        /// Returns null for anything other than a rooted path to a ready CD-ROM drive, or when
        /// reading the drive throws; an ArgumentException from IsPathRooted counts as not rooted.
        /// </summary>
        private DriveInformation CreateInformationFromPath(string path)
        {
            DriveInformation result = null;
            bool isRooted = false;
            try
            {
                isRooted = Path.IsPathRooted(path);        
            } catch (ArgumentException)
            {}
            
            if ((path.Length > 0) & isRooted)
            {
                try
                {
                    // Only the drive letter is passed; for example, E:\ becomes E.
                    DriveInfo drive = new DriveInfo(path.Substring(0, 1));
                    if (drive.DriveType == DriveType.CDRom && drive.IsReady)
                    {
                        DriveInformation information = new DriveInformation();
                        information.Name = drive.Name;
                        information.Volume = drive.VolumeLabel;
                        // A COMException from icon extraction leaves Image null, but the drive is
                        // still returned.
                        try
                        {
                            System.Drawing.Icon icon = ExtractIcon.GetIcon(path);
                            if (null != icon)
                            {
                                ImageSource image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(0, 0, icon.Width, icon.Height), BitmapSizeOptions.FromEmptyOptions());
                                // Frozen, so the list on the UI thread can show an image made on a
                                // device-change thread; the bitmap is a copy, so the icon goes.
                                image.Freeze();
                                icon.Dispose();
                                information.Image = image;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {}

                        result = information;
                    }
                }
                catch (ArgumentNullException)
                { }
                catch (ArgumentException)
                { }
                catch (IOException)
                { }
            }
            return result;
        }

        public void AddDrive(string path)
        {
            DriveInformation di = this.CreateInformationFromPath(path);
            if (null != di)
            {
                // First throws InvalidOperationException when no listed drive has the same Name,
                // and only that case adds the drive, so a repeated arrival of E:\ leaves the list
                // unchanged.
                Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        (from driveInfo in m_drives
                             where driveInfo.Name == di.Name
                             select driveInfo).First<DriveInformation>();
                    }
                    catch (InvalidOperationException)
                    {
                        m_drives.Add(di);
                        ReportPropertyChanged("Drives");
                    }
                }));

            }
        }

        /// <summary>
        /// The path is compared with DriveInfo.Name, so it must have the same form, such as E:\; an
        /// unknown path changes nothing.
        /// </summary>
        public void RemoveDrive(string path)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                DriveInformation di =
                (from driveInfo in m_drives
                 where driveInfo.Name == path
                 select driveInfo).FirstOrDefault<DriveInformation>();

                if (null != di)
                {
                    m_drives.Remove(di);
                    ReportPropertyChanged("Drives");
                }
            }));
        }
        #endregion Public methods

        #region Properties

        public ObservableCollection<DriveInformation> Drives
        {
            get
            {
                return m_drives;
            }
            // Replacing the collection notifies bindings through Drives; the old collection raises
            // nothing.
            set
            {
                m_drives = value;
                ReportPropertyChanged("Drives");
            }
        }
        #endregion Properties



        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        public void ReportPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged Members
    }
}
