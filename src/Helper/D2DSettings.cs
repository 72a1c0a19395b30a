/*
 * Holds the application settings as five section objects and saves them as one XML document at
 * Utils.UserSettingsPath. Save builds a D2DSettings root with one child element per section. Load
 * reads the file and passes its root to XmlDeserialize. CopyFrom uses the same serialize and
 * deserialize round trip to copy values between instances. Element names in XmlSerialize and
 * XmlDeserialize must match pair by pair. The analytics section is stored under "GoogleAnalyze",
 * not under its property name.
 */
using System.IO;
using System.Xml.Linq;
using Disc2Device.Helper.Settings;

namespace Disc2Device.Helper
{
    /// <summary>
    /// D2D application settings
    /// </summary>
    public sealed class D2DSettings : NotifyPropertyBase
    {
        /// <summary>
        /// Main Window settings
        /// </summary>
        public MainWindowSettings MainWindowSettings { get; set; }

        /// <summary>
        /// Audio columns settings
        /// </summary>
        public AudioColumnsSettings AudioColumnsSettings { get; set; }

        /// <summary>
        /// Video columns settings
        /// </summary>
        public VideoColumnsSettings VideoColumnsSettings { get; set; }

        /// <summary>
        /// Recent Dest Devices settings.
        /// </summary>
        public RecentDestDevicesSettings RecentDestDevicesSettings { get; set; }

        public GAnalyzeSettings GAnalyzeSettings { get; set; }

        /// <summary>
        /// Inits new instance of class <see cref="D2DSettings"/>
        /// </summary>
        public D2DSettings()
        {
            // Every section exists from construction, so serialize and deserialize can call the
            // sections directly. Loading writes into these existing objects instead of replacing
            // them.
            this.MainWindowSettings = new MainWindowSettings();
            this.AudioColumnsSettings = new AudioColumnsSettings();
            this.VideoColumnsSettings = new VideoColumnsSettings();
            this.RecentDestDevicesSettings = new RecentDestDevicesSettings();
            this.GAnalyzeSettings = new GAnalyzeSettings();
        }

        /// <summary>
        /// Loads settings
        /// </summary>
        /// <returns>true if load successfully, false otherwise</returns>
        public bool Load()
        {
            // With no file, Load returns false and the constructor defaults stay in place.
            if (File.Exists(Utils.UserSettingsPath))
            {
                var xmlDoc = new XmlDoc(Utils.UserSettingsPath);
                if (xmlDoc != null)
                {
                    this.XmlDeserialize(xmlDoc.Xml);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves settings
        /// </summary>
        public void Save()
        {
            // Creates the settings folder on first save so the write below has a target directory.
            var settingsDir = Path.GetDirectoryName(Utils.UserSettingsPath);
            if (!Directory.Exists(settingsDir))
            {
                Directory.CreateDirectory(settingsDir);
            }

            if (File.Exists(Utils.UserSettingsPath))
            {
                File.Delete(Utils.UserSettingsPath);
            }

            var xmlDoc = new XmlDoc(this.XmlSerialize());
            if (xmlDoc != null)
            {
                xmlDoc.Save(Utils.UserSettingsPath, false);
            }
        }

        /// <summary>
        /// Copies settings from another instance
        /// </summary>
        /// <param name="source">Source instance</param>
        public void CopyFrom(D2DSettings source)
        {
            if (source != null)
            {
                // Serializing the source and deserializing into this instance copies values
                // without sharing section objects with it; a null source leaves everything
                // unchanged.
                this.XmlDeserialize(source.XmlSerialize());
            }
        }

        private XElement XmlSerialize()
        {
            // These child names are the keys XmlDeserialize looks up; renaming one in only one of
            // the two methods means that section is no longer found on load.
            return new XElement("D2DSettings",
                MainWindowSettings.XmlSerialize("MainWindowSettings"),
                AudioColumnsSettings.XmlSerialize("AudioColumnsSettings"),
                VideoColumnsSettings.XmlSerialize("VideoColumnsSettings"),
                RecentDestDevicesSettings.XmlSerialize("RecentDestDevicesSettings"),
                GAnalyzeSettings.XmlSerialize("GoogleAnalyze"));
        }

        private void XmlDeserialize(XElement xmlElement)
        {
            // A null root or a root with any other name is ignored, and the current values are
            // kept.
            if (xmlElement != null && xmlElement.Name == "D2DSettings")
            {
                this.MainWindowSettings.XmlDeserialize(xmlElement.Element("MainWindowSettings"));
                this.AudioColumnsSettings.XmlDeserialize(xmlElement.Element("AudioColumnsSettings"));
                this.VideoColumnsSettings.XmlDeserialize(xmlElement.Element("VideoColumnsSettings"));
                this.RecentDestDevicesSettings.XmlDeserialize(xmlElement.Element("RecentDestDevicesSettings"));
                this.GAnalyzeSettings.XmlDeserialize(xmlElement.Element("GoogleAnalyze"));
            }
        }
    }
}
