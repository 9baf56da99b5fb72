using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// Conversions between System.Drawing images, WPF images, PNG bytes and base64 text.
    /// </summary>
    public static class ImageConverter
    {
        /// <summary>
        /// A frozen copy of the bitmap, usable on any thread; null gives null.
        /// </summary>
        public static ImageSource ImageFromBitmap(Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            return ImageFromData(PngDataFromBitmap(bitmap));
        }

        public static ImageSource ImageFromIcon(Icon icon)
        {
            if (icon == null)
                return null;

            using (Bitmap bitmap = icon.ToBitmap())
            {
                return ImageFromBitmap(bitmap);
            }
        }

        /// <summary>
        /// The image as PNG bytes.
        /// </summary>
        public static byte[] ImageDataFromBitmap(BitmapSource image)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The icon as a PNG, in base64.
        /// </summary>
        public static string Base64StringFromIcon(Icon icon)
        {
            using (Bitmap bitmap = icon.ToBitmap())
            {
                return Convert.ToBase64String(PngDataFromBitmap(bitmap));
            }
        }

        public static string Base64StringFromBitmapImage(BitmapImage image)
        {
            return Convert.ToBase64String(ImageDataFromBitmap(image));
        }

        /// <summary>
        /// Null when the text is empty or isn't an image. The decoder reads the format from the data
        /// itself, so the MIME type is only what the sender says it sent.
        /// </summary>
        public static ImageSource ImageSourceFromData(string base64, string mimeType)
        {
            if (String.IsNullOrEmpty(base64))
                return null;

            try
            {
                return ImageFromData(Convert.FromBase64String(base64));
            }
            catch (Exception e)
            {
                Logger.Write("Exception decoding a {0} image: {1}", mimeType, e);
                return null;
            }
        }

        static byte[] PngDataFromBitmap(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        static ImageSource ImageFromData(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // Decoded at once, so the stream can close here.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
