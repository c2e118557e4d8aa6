// Stand-in for the host SDK's symbol swatch drawing: the host's renderer cannot be had, so the swatch
// is blank. This is the only WPF type in the stand-ins, kept in its own class so that nothing else
// fails to load under Mono.
using System.IO;
using System.Windows.Media.Imaging;

namespace MapInfo.Types
{
    public static class PointStyleSwatch
    {
        /// <summary>
        /// A blank PNG image of the requested size; symbol, dpi and format are not drawn.
        /// </summary>
        public static BitmapImage DrawPointStyleSwatch(this IMapInfoPro pro, System.Drawing.Size size, string symbol, int dpi, string format)
        {
            var stream = new MemoryStream();
            using (var bitmap = new System.Drawing.Bitmap(size.Width, size.Height))
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            }
            stream.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
    }
}
