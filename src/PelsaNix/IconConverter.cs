/*
 * Reads the icon Windows associates with a file, saves it into a memory stream and returns the
 * bytes as a Base64 string; failures are not caught here.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelsaNix
{
    static class IconConverter
    {
        static string convert(string path)
        {
            using (Icon icon = Icon.ExtractAssociatedIcon(path))
            using (MemoryStream stream = new MemoryStream())
            {
                icon.Save(stream);
                var bytes = stream.ToArray();
                string iconString = Convert.ToBase64String(bytes);
                return iconString;
            }
        }

    }
}
