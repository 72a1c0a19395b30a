/*
 * Width and height pair that only the constructor sets.
 */
namespace Disc2Device
{
    public class Resolution
    {
        public Resolution(int width, int height)
        {
            Width = width;
            Height = height;
        }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
