// Stand-in for the maker's Rendario.Imaging: an image made from a bitmap, saved as TIFF.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Rendario.Imaging
{
    public class AdornedImage : IDisposable
    {
        public AdornedImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; private set; }

        public void Dispose()
        {
            Bitmap.Dispose();
        }
    }
}

namespace Rendario.Imaging.IO
{
    public static class AdornedImageIO
    {
        public static void Save(string filename, AdornedImage image)
        {
            image.Bitmap.Save(filename, ImageFormat.Tiff);
        }
    }
}
