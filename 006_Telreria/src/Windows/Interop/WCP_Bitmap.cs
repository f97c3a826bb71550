using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Windows.Interop
{
    /// <summary>Tile images as the HBITMAP handles a credential provider hands the host.</summary>
    public static class WCP_Bitmap
    {
        /// <summary>
        /// An HBITMAP of sizePx square: the image at iconPath (the branding icon) when it can be read,
        /// else the embedded resource whose name ends with resourceNameSuffix.
        /// </summary>
        public static IntPtr LoadIconOrFallback(string iconPath, string resourceNameSuffix, int sizePx)
        {
            Image source = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(iconPath) && File.Exists(iconPath))
                    source = Image.FromFile(iconPath);
            }
            catch (Exception)
            {
                source = null;
            }
            if (source == null)
            {
                Assembly assembly = typeof(WCP_Bitmap).Assembly;
                string name = assembly.GetManifestResourceNames().First(n => n.EndsWith(resourceNameSuffix, StringComparison.OrdinalIgnoreCase));
                using (Stream stream = assembly.GetManifestResourceStream(name))
                    source = Image.FromStream(stream);
            }
            using (source)
            using (var bitmap = new Bitmap(source, new Size(sizePx, sizePx)))
                return bitmap.GetHbitmap();
        }
    }
}
