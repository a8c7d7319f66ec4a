/*
 * Converts a source file into JPEG files on disk and returns their paths: a PDF becomes one JPEG
 * per page, and a TIFF or JPEG is rewritten as a true-color JPEG. ConvertFile picks the converter
 * by file extension. NormalizeJpeg is separate and rewrites a JPEG in place. Exceptions from
 * Aspose or ImageMagick are rethrown to the caller.
 */
using Aspose.Pdf.Devices;
using ImageMagick;

namespace CEConnectorKC
{

    public class BackupConverter
    {
#pragma warning disable CS8601 // Possible null reference assignment.
        internal List<string> ConvertFile(string sFile)
        {
#pragma warning disable CS8603 // Possible null reference return.


            // Matching ignores case, so "Scan.TIF" becomes ".tif" and goes to ConvertImg.
            switch (Path.GetExtension(sFile).ToLower())
            {
                case ".pdf":
                    return ConvertPDF(sFile);
                case ".tiff":
                case ".tif":
                case ".jpeg":
                case ".jpg":
                    return ConvertImg(sFile);
                default:
                    // Unsupported extensions return null rather than an empty list, so callers
                    // must check for null.
                    return null;
            }
        }
#pragma warning restore CS8601 // Possible null reference assignment.

        internal List<string> ConvertPDF(string srcFile)
        {
            List<string> sFiles = new();
            try
            { 
                using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(srcFile))
                {
                    // Aspose page indexes start at 1, so the loop runs up to and including Count.
                    for (int pageCnt = 1; pageCnt <= doc.Pages.Count; pageCnt++)
                    {
                        // For "C:\in\doc.pdf", page 3 is written to "C:\in\doc_3.jpg";
                        // FileMode.Create overwrites any existing file with that name.
                        string file = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + "_" + pageCnt.ToString() + ".jpg");
                        using (System.IO.FileStream imageStream = new System.IO.FileStream(file, System.IO.FileMode.Create))
                        {
                            JpegDevice jpegDevice = new JpegDevice(new Resolution(300), 100);
                            jpegDevice.Process(doc.Pages[pageCnt], imageStream);
                            imageStream.Close();
                        }

                        sFiles.Add(file);
                    }
                }
            }

            catch (System.Exception ex)
            {
                throw;   
                
            }

            return sFiles;
        }

        internal List<string> ConvertImg(string srcFile)
        {
            List<string> sFiles = new();
            try
            { 
                using (MagickImage image = new MagickImage(srcFile))
                {
                    image.ColorType = ColorType.TrueColor;
                    // The suffix is appended to the full name, so "a.tif" becomes "a.tif.jpg" and
                    // "a.jpg" becomes "a.jpg.jpg"; the source file is left in place.
                    image.Write(srcFile + ".jpg");
                    sFiles.Add(srcFile + ".jpg");
                }
            }
            catch (System.Exception ex)
            {
                throw;
            }

            return sFiles;
        }

        /// <summary>
        /// Normalize CMYK files
        /// </summary>
        /// <param name="srcFile"></param>
        internal void NormalizeJpeg(string srcFile)
        {
            try
            {
                using (MagickImage image = new(srcFile))
                {
                    // Images with no color profile, or with a non-CMYK profile, are not rewritten;
                    // matching images overwrite the source file.
                    if (image.GetColorProfile() != null && image.GetColorProfile().ColorSpace == ImageMagick.ColorSpace.CMYK)
                    {
                        image.ColorType = ColorType.TrueColor;
                        image.Write(srcFile);
                    }
                }
            }
            catch (System.Exception ex)
            {   
                throw;
            }

        }
    }

}
