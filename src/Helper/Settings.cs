using System;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace Disc2Device.Helper.Settings
{
    /// <summary>
    /// Size and place of the main window.
    /// </summary>
    public class MainWindowSettings
    {
        public double MainWindowWidth { get; set; }
        public double MainWindowHeight { get; set; }
        public double MainWindowLeft { get; set; }
        public double MainWindowTop { get; set; }

        /// <summary>
        /// True once the values have been read from a settings element.
        /// </summary>
        public bool IsLoaded { get; private set; }

        public MainWindowSettings()
        {
            MainWindowWidth = 800;
            MainWindowHeight = 600;
            MainWindowLeft = 0;
            MainWindowTop = 0;
        }

        public XElement XmlSerialize(string name)
        {
            return new XElement(name,
                XmlDoc.CreateAttribute("Width", MainWindowWidth),
                XmlDoc.CreateAttribute("Height", MainWindowHeight),
                XmlDoc.CreateAttribute("Left", MainWindowLeft),
                XmlDoc.CreateAttribute("Top", MainWindowTop));
        }

        /// <summary>
        /// A missing element leaves every value as it is; a missing attribute leaves its value.
        /// </summary>
        public void XmlDeserialize(XElement element)
        {
            if (element == null)
            {
                return;
            }

            MainWindowWidth = (double?)element.Attribute("Width") ?? MainWindowWidth;
            MainWindowHeight = (double?)element.Attribute("Height") ?? MainWindowHeight;
            MainWindowLeft = (double?)element.Attribute("Left") ?? MainWindowLeft;
            MainWindowTop = (double?)element.Attribute("Top") ?? MainWindowTop;
            IsLoaded = true;
        }
    }

    /// <summary>
    /// Star widths of the audio CD track list columns.
    /// </summary>
    public class AudioColumnsSettings
    {
        public double NoColumnWidth { get; set; }
        public double TitleColumnWidth { get; set; }
        public double ArtistColumnWidth { get; set; }
        public double LengthColumnWidth { get; set; }

        /// <summary>
        /// True once the values have been read from a settings element.
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// The defaults are the star widths of AudioCDControl's header columns.
        /// </summary>
        public AudioColumnsSettings()
        {
            NoColumnWidth = 1;
            TitleColumnWidth = 4;
            ArtistColumnWidth = 3;
            LengthColumnWidth = 1;
        }

        public XElement XmlSerialize(string name)
        {
            return new XElement(name,
                XmlDoc.CreateAttribute("NoColumnWidth", NoColumnWidth),
                XmlDoc.CreateAttribute("TitleColumnWidth", TitleColumnWidth),
                XmlDoc.CreateAttribute("ArtistColumnWidth", ArtistColumnWidth),
                XmlDoc.CreateAttribute("LengthColumnWidth", LengthColumnWidth));
        }

        /// <summary>
        /// A missing element leaves every value as it is; a missing attribute leaves its value.
        /// </summary>
        public void XmlDeserialize(XElement element)
        {
            if (element == null)
            {
                return;
            }

            NoColumnWidth = (double?)element.Attribute("NoColumnWidth") ?? NoColumnWidth;
            TitleColumnWidth = (double?)element.Attribute("TitleColumnWidth") ?? TitleColumnWidth;
            ArtistColumnWidth = (double?)element.Attribute("ArtistColumnWidth") ?? ArtistColumnWidth;
            LengthColumnWidth = (double?)element.Attribute("LengthColumnWidth") ?? LengthColumnWidth;
            IsLoaded = true;
        }
    }

    /// <summary>
    /// Star widths of the video title list columns.
    /// </summary>
    public class VideoColumnsSettings
    {
        public double TitleColumnWidth { get; set; }
        public double DurationColumnWidth { get; set; }
        public double LanguagesColumnWidth { get; set; }

        /// <summary>
        /// True once the values have been read from a settings element.
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// The defaults are the star widths of DVD_BDControl's header columns.
        /// </summary>
        public VideoColumnsSettings()
        {
            TitleColumnWidth = 4;
            DurationColumnWidth = 1;
            LanguagesColumnWidth = 2;
        }

        public XElement XmlSerialize(string name)
        {
            return new XElement(name,
                XmlDoc.CreateAttribute("TitleColumnWidth", TitleColumnWidth),
                XmlDoc.CreateAttribute("DurationColumnWidth", DurationColumnWidth),
                XmlDoc.CreateAttribute("LanguagesColumnWidth", LanguagesColumnWidth));
        }

        /// <summary>
        /// A missing element leaves every value as it is; a missing attribute leaves its value.
        /// </summary>
        public void XmlDeserialize(XElement element)
        {
            if (element == null)
            {
                return;
            }

            TitleColumnWidth = (double?)element.Attribute("TitleColumnWidth") ?? TitleColumnWidth;
            DurationColumnWidth = (double?)element.Attribute("DurationColumnWidth") ?? DurationColumnWidth;
            LanguagesColumnWidth = (double?)element.Attribute("LanguagesColumnWidth") ?? LanguagesColumnWidth;
            IsLoaded = true;
        }
    }

    /// <summary>
    /// Unique IDs of the destinations sent to last, the most recent last.
    /// </summary>
    public class RecentDestDevicesSettings
    {
        public ObservableCollection<int> RecentDestDevicesUniqueIDs { get; private set; }

        /// <summary>
        /// The most IDs kept.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// True once the values have been read from a settings element.
        /// </summary>
        public bool IsLoaded { get; private set; }

        public RecentDestDevicesSettings()
        {
            RecentDestDevicesUniqueIDs = new ObservableCollection<int>();
            Count = 3;
        }

        public XElement XmlSerialize(string name)
        {
            XElement element = new XElement(name, XmlDoc.CreateAttribute("Count", Count));
            foreach (int id in RecentDestDevicesUniqueIDs)
            {
                element.Add(new XElement("Device", XmlDoc.CreateAttribute("UniqueID", id)));
            }
            return element;
        }

        /// <summary>
        /// A missing element leaves the list and the cap as they are. Otherwise the list is
        /// replaced by the saved IDs, in their saved order.
        /// </summary>
        public void XmlDeserialize(XElement element)
        {
            if (element == null)
            {
                return;
            }

            Count = (int?)element.Attribute("Count") ?? Count;
            RecentDestDevicesUniqueIDs.Clear();
            foreach (XElement device in element.Elements("Device"))
            {
                int? id = (int?)device.Attribute("UniqueID");
                if (id.HasValue)
                {
                    RecentDestDevicesUniqueIDs.Add(id.Value);
                }
            }
            IsLoaded = true;
        }
    }

    /// <summary>
    /// State of the usage statistics.
    /// </summary>
    public class GAnalyzeSettings
    {
        /// <summary>
        /// When the product type was last sent; DateTime.MinValue when never.
        /// </summary>
        public DateTime LastSendProductTypeTime { get; set; }

        public string ClientId { get; set; }

        public GAnalyzeSettings()
        {
            LastSendProductTypeTime = DateTime.MinValue;
            ClientId = string.Empty;
        }

        public XElement XmlSerialize(string name)
        {
            return new XElement(name,
                XmlDoc.CreateAttribute("LastSendProductTypeTime", LastSendProductTypeTime, DateTime.MinValue),
                XmlDoc.CreateStringAttribute("ClientId", ClientId));
        }

        /// <summary>
        /// A missing element leaves every value as it is; a missing attribute leaves its value.
        /// </summary>
        public void XmlDeserialize(XElement element)
        {
            if (element == null)
            {
                return;
            }

            LastSendProductTypeTime = (DateTime?)element.Attribute("LastSendProductTypeTime") ?? LastSendProductTypeTime;
            ClientId = (string)element.Attribute("ClientId") ?? ClientId;
        }
    }
}
