using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// A picture of this computer for remote controls: its primary display, shrunk.
    /// </summary>
    public static class DesktopImage
    {
        const int ImageWidth = 256;
        const int SM_CXSCREEN = 0;
        const int SM_CYSCREEN = 1;

        /// <summary>
        /// A badge, when given, covers the lower right corner, at a third of the image's width.
        /// </summary>
        public static Bitmap GetDisplayImage(Bitmap badge = null)
        {
            int screenWidth = GetSystemMetrics(SM_CXSCREEN);
            int screenHeight = GetSystemMetrics(SM_CYSCREEN);
            // Keeps the screen's aspect: 1920×1080 gives 256 × 1080 / 1920 = 144. Multiplying
            // first leaves the rounding to the final division.
            int imageHeight = ImageWidth * screenHeight / screenWidth;
            Bitmap image = new Bitmap(ImageWidth, imageHeight);

            using (Bitmap screen = new Bitmap(screenWidth, screenHeight))
            using (Graphics g = Graphics.FromImage(image))
            {
                using (Graphics screenGraphics = Graphics.FromImage(screen))
                {
                    // Copies from (0, 0), the top left of the primary display.
                    screenGraphics.CopyFromScreen(0, 0, 0, 0, screen.Size);
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(screen, 0, 0, ImageWidth, imageHeight);

                if (badge != null)
                {
                    int badgeWidth = ImageWidth / 3;
                    // The badge keeps its aspect: a 300×150 badge is drawn at 85×42.
                    int badgeHeight = badgeWidth * badge.Height / badge.Width;
                    g.DrawImage(badge, ImageWidth - badgeWidth, imageHeight - badgeHeight, badgeWidth, badgeHeight);
                }
            }
            // The caller owns the returned bitmap and must dispose it.
            return image;
        }

        [DllImport("user32.dll")]
        static extern int GetSystemMetrics(int index);
    }
}
