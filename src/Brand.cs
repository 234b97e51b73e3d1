using System.Drawing;
using System.IO;

namespace LicenseTracker.Launcher
{
    /// The product's artwork, embedded in the exe so the launcher needs no files beside it. Brand.ico is
    /// a blank placeholder that stands in for the product icon.
    internal static class Brand
    {
        public static Icon LoadIcon(Size size)
        {
            using (Stream stream = typeof(Brand).Assembly.GetManifestResourceStream("LicenseTracker.Launcher.Brand.ico"))
            {
                return new Icon(stream, size);
            }
        }
    }
}
