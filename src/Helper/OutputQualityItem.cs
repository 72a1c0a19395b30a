/*
 * Holds one output-quality choice: a display name, a maximum width and an optional suggested
 * resolution, all fixed at construction. ToString returns the name, so controls that list these
 * items show that text.
 */
namespace Disc2Device.Helper
{
    public class OutputQualityItem
    {
        public string Name { get; private set; }
        public int MaxWidth { get; private set; }
        public Resolution SuggestedResolution { get; private set; }

        public OutputQualityItem(string name, int maxWidth, Resolution suggestedResolution = null)
        {
            MaxWidth = maxWidth;
            Name = name;
            SuggestedResolution = suggestedResolution;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
