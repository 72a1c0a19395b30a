/*
 * Turns a disc lookup's match list into bindable view models. Each IDiskInfo becomes a DiscInfoVM
 * holding album fields and TrackInfoVM rows, and GracenoteVM exposes the list with the first match
 * preselected.
 */
using Disc2Device.Helper;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using D2DCOM;

namespace Disc2Device.ViewModels
{
    public class GracenoteVM : NotifyPropertyBase
    {
        #region Private fields

        private DiscInfoVM _selectedCDInfo;
        #endregion Private fields

        #region Ctor

        public GracenoteVM(IDiskInfos matches)
        {
            // OfType skips entries that are not IDiskInfo; with no matches the list is empty and
            // the selection is null.
            CDInfos = new ObservableCollection<DiscInfoVM>(
                from info in matches.OfType<IDiskInfo>()
                select new DiscInfoVM(info));

            SelectedCDInfo = CDInfos.FirstOrDefault();
        }

        #endregion Ctor

        #region Properties

        public ObservableCollection<DiscInfoVM> CDInfos { get; private set; }
       
        public DiscInfoVM SelectedCDInfo
        {
            get
            {
                return _selectedCDInfo;
            }
            set
            {
                // Change notification fires only when a different reference is set, so assigning
                // the current item again raises nothing.
                if (_selectedCDInfo!=value)
                {
                    _selectedCDInfo = value;
                    OnPropertyChanged("SelectedCDInfo");
                }
            }
        }
        #endregion Properties
    }
    
    public class TrackInfoVM 
    {
        #region Properties

        public int Number { get; private set; }
        public string title { get; private set; }
        public string Artist { get; private set; }

        #endregion Properties

        public TrackInfoVM( ITrackInfo track)
        {
            // A null track leaves Number at 0 and both strings null.
            if (null != track)
	        {
                Number = track.Number;
                title = track.title;
                Artist = track.Artist;
	        }
        }
    }

    public class DiscInfoVM 
    {
        #region Properties

        public IDiskInfo DiscInfo { get; private set; }

        public string AlbumArtist { get; private set; }
        
        public string AlbumName { get; private set; }
        
        public int AlbumYear { get; private set; }
        
        public List<TrackInfoVM> Tracks { get; private set; }

        #endregion Properties

        public DiscInfoVM(IDiskInfo info)
        {
            // With a null info every property keeps its default, including a null Tracks list
            // rather than an empty one.
            if (null != info)
            {
                DiscInfo = info;

                AlbumName = info.AlbumName;
                AlbumYear = info.AlbumYear;
                AlbumArtist = info.AlbumArtist;

                Tracks = new List<TrackInfoVM>(
                    from track in info.Tracks.OfType<ITrackInfo>()
                    select new TrackInfoVM(track));
            }
        }
    }
}
