using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PNConfiguration.Properties
{
    /// <summary>
    /// The library's art, all blank placeholders: Color16 holds the 16x16 language icons by
    /// icon index, bullet_icon the mark of a language menu entry.
    /// </summary>
    public static class Resources
    {
        public static readonly IconStrip Color16 = new IconStrip();
        public static readonly BulletIcon bullet_icon = new BulletIcon();

        public class IconStrip
        {
            /// <summary>
            /// A PNG stream of the icon at index.
            /// </summary>
            public Stream value(int index)
            {
                MemoryStream stream = new MemoryStream();
                new Bitmap(16, 16).Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return stream;
            }
        }

        public class BulletIcon
        {
            public object value()
            {
                return Icon.FromHandle(new Bitmap(16, 16).GetHicon());
            }
        }
    }
}
