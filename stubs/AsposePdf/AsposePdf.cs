// Stand-in for Aspose.Pdf, which needs a paid licence and is not used here: only the members that
// BackupConverter calls. The rendering is handed to Magick.NET, which reads PDF through Ghostscript.
using ImageMagick;
using System;
using System.IO;
using System.Linq;

namespace Aspose.Pdf
{
    public class Document : IDisposable
    {
        public PageCollection Pages { get; }

        public Document(string fileName)
        {
            Pages = new PageCollection(fileName, MagickImageInfo.ReadCollection(fileName).Count());
        }

        public void Dispose()
        {
        }
    }

    public class PageCollection
    {
        private readonly string fileName;

        public int Count { get; }

        internal PageCollection(string fileName, int count)
        {
            this.fileName = fileName;
            Count = count;
        }

        /// <param name="number">1-based page number</param>
        public Page this[int number] => number >= 1 && number <= Count ? new Page(fileName, number) : throw new IndexOutOfRangeException();
    }

    public class Page
    {
        internal string FileName { get; }
        internal int Number { get; }

        internal Page(string fileName, int number)
        {
            FileName = fileName;
            Number = number;
        }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public int Value { get; }

        public Resolution(int value)
        {
            Value = value;
        }
    }

    public class JpegDevice
    {
        private readonly Resolution resolution;
        private readonly int quality;

        public JpegDevice(Resolution resolution, int quality)
        {
            this.resolution = resolution;
            this.quality = quality;
        }

        /// <summary>
        /// Writes the page to the stream as a JPEG at the device's resolution and quality
        /// </summary>
        public void Process(Page page, Stream output)
        {
            var settings = new MagickReadSettings
            {
                Density = new Density(resolution.Value),
                FrameIndex = (uint)(page.Number - 1),
                FrameCount = 1,
            };
            using (var image = new MagickImage(page.FileName, settings))
            {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                image.Quality = (uint)quality;
                image.Write(output, MagickFormat.Jpeg);
            }
        }
    }
}
