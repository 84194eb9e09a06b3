/*
 * Shared constants: the application name, a log folder named after it under the user's Personal
 * folder, and the default magick.exe path.
 */
using System;

using System.IO;

namespace TiffConverter
{
    public class Constant
    {
        public const string ApplicationName = "TiffConverter";
        public static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), ApplicationName);
        public const string DefaultImageMagickPath = @"C:\Program Files\ImageMagick-7.0.11-Q16-HDRI\magick.exe";
    }
}
