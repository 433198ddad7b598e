// Stand-in for Silverlight's System.Windows.Media.Color and System.Windows.Media.Imaging.BitmapImage.
// The image keeps what it was given and decodes nothing.
using System.IO;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage
    {
        public Uri UriSource { get; set; }
        public Stream Source { get; private set; }

        public void SetSource(Stream streamSource)
        {
            Source = streamSource;
        }
    }
}
