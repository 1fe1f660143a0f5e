namespace MultiMediaCenter
{
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// ScreenCapturer
    /// </summary>
    public static class ScreenCapturer
    {
        /// <summary>
        /// BitBlt
        /// </summary>
        /// <param name="hdcDest">IntPtr</param>
        /// <param name="nXDest">int</param>
        /// <param name="nYDest">int</param>
        /// <param name="nWidth">int</param>
        /// <param name="nHeight">int</param>
        /// <param name="hdcSrc">IntPtr</param>
        /// <param name="nXSrc">int</param>
        /// <param name="nYSrc">int</param>
        /// <param name="dwRop">int</param>
        /// <returns>bool</returns>
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(
              System.IntPtr hdcDest,
              int nXDest,
              int nYDest,
              int nWidth,
              int nHeight,
              System.IntPtr hdcSrc,
              int nXSrc,
              int nYSrc,
              int dwRop);

        /// <summary>
        /// CreateDC
        /// </summary>
        /// <param name="lpszDriver">string</param>
        /// <param name="lpszDevice">string</param>
        /// <param name="lpszOutput">string</param>
        /// <param name="lpInitData">IntPtr</param>
        /// <returns>IntPtr</returns>
        [DllImport("gdi32.dll")]
        public static extern System.IntPtr CreateDC(
           string lpszDriver,
           string lpszDevice,
           string lpszOutput,
           System.IntPtr lpInitData);

        /// <summary>
        /// DeleteDC
        /// </summary>
        /// <param name="hdc">IntPtr</param>
        /// <returns>bool</returns>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(System.IntPtr hdc);

        /// <summary>
        /// Get screenshot of desktop
        /// </summary>
        /// <returns>image</returns>
        public static BitmapImage GetDesktop()
        {
            // Only the primary screen is captured, at its bounds size. Other monitors are not
            // included.
            int width, height;
            System.IntPtr intPtrDC, intPtrDesk, intPtrBitmap;

            width = Screen.PrimaryScreen.Bounds.Width;
            height = Screen.PrimaryScreen.Bounds.Height;

            // The desktop DC, both Graphics objects and the bitmap are released once converted.
            intPtrDC = CreateDC("DISPLAY", null, null, System.IntPtr.Zero);
            Graphics g1 = Graphics.FromHdc(intPtrDC);
            // Graphics.FromHdc and GetHdc must be paired in this order. ReleaseHdc must run before
            // the bitmap is converted, or GDI+ still holds the bitmap's DC.
            Bitmap bitmap = new Bitmap(width, height, g1);

            Graphics g2 = Graphics.FromImage(bitmap);
            intPtrDesk = g1.GetHdc();
            intPtrBitmap = g2.GetHdc();

            /* Screen capturing */
            int srcCopy = 0x00CC0020;
            // srcCopy is passed as BitBlt's raster operation. The BitBlt return value is
            // ignored, so a failed copy yields an empty bitmap with no error.
            BitBlt(intPtrBitmap, 0, 0, width, height, intPtrDesk, 0, 0, srcCopy);

            g1.ReleaseHdc(intPtrDesk);
            g2.ReleaseHdc(intPtrBitmap);
            g2.Dispose();
            g1.Dispose();
            DeleteDC(intPtrDC);

            BitmapImage result = Utility.ConvertBitmapToBitmapImage(bitmap);
            bitmap.Dispose();
            return result;
        }
    }
}
