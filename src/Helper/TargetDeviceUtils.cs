using System.Text.RegularExpressions;
using D2DCOM;

namespace Disc2Device.Helper
{
    public static class TargetDeviceUtils
    {
        /// <summary>
        /// A device can be used when it exists and, for a video source, takes video.
        /// </summary>
        public static bool CheckDeviceIsEnabled(SourceType sourceType, D2DTarget target)
        {
            if (target == null)
            {
                return false;
            }

            switch (sourceType)
            {
                case SourceType.DVDVideo:
                case SourceType.BDVideo:
                case SourceType.AVCHDVideo:
                    return target.SupportsVideo;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Shortens the drive letters at the end of a device name when they take more than 5
        /// characters: only the first letter is kept and the others are replaced by "...".
        /// Example: "USB Stick (E:, F:)" becomes "USB Stick (E:...)"; "USB Stick (E:)" stays.
        /// </summary>
        public static string trimmedDisplayName(string displayName)
        {
            Match match = Regex.Match(displayName, @"\(([A-Za-z]:)[^()]*\)$");
            if (!match.Success || match.Length <= 5)
            {
                return displayName;
            }
            return displayName.Substring(0, match.Index) + "(" + match.Groups[1].Value + "...)";
        }
    }
}
