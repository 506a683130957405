/*
 * Maps format names to reader types and creates a fresh reader instance for each lookup or probe;
 * GetReader returns null for a null or unknown name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ImageIO.Services.ImageProviders.ImageReaders
{
    public static class ImageReaderUtils
    {
        private static readonly Dictionary<string, Type> ImageReaders = new Dictionary<string, Type>
        {
            { "OME-TIFF Stack", typeof(OMETiffStackReader) }
        };

        public static IImageReader GetReader(string format)
        {
            if (format == null)
            {
                return null;
            }

            return ImageReaders.TryGetValue(format, out var t) ? (IImageReader)Activator.CreateInstance(t) : null;
        }

        /// <summary>
        /// Probes each registered reader against the directory. The first compatible reader,
        /// signalled by a null result from CheckCompatibility, is returned through reader and the
        /// method returns null. Otherwise reader stays null and the result lists each reader's name
        /// with its incompatibility message.
        /// </summary>
        public static ReadOnlyCollection<Tuple<string, string>> FindReaderFor(string experimentDirectory, out IImageReader reader)
        {
            reader = null;
            var results = new List<Tuple<string, string>>();
            foreach (var t in ImageReaders.Values)
            {
                var r = (IImageReader)Activator.CreateInstance(t);

                var compatibilityResult = r.CheckCompatibility(experimentDirectory);
                if (compatibilityResult != null)
                {
                    results.Add(new Tuple<string, string>(r.Name, compatibilityResult));
                }
                else
                {
                    reader = r;
                    return null;
                }
            }

            return results.AsReadOnly();
        }
    }
}
