/*
 * Scales an image file down by an integer factor and writes the result as a JPEG at the given
 * quality, returning true on success and false instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
namespace sysBaseBll
{
    public class imageHelper
    {
        /// <summary>生成缩略图：宽高为原图的 1/multiple，按 quality 存为 JPEG</summary>
        public bool getThumImage(string sourceFile, long quality, int multiple, string outputFile)
        {
            try
            {
                using (Image source = Image.FromFile(sourceFile))
                using (Bitmap thum = new Bitmap(Math.Max(1, source.Width / multiple), Math.Max(1, source.Height / multiple)))
                {
                    using (Graphics g = Graphics.FromImage(thum))
                    {
                        g.DrawImage(source, 0, 0, thum.Width, thum.Height);
                    }
                    ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters ps = new EncoderParameters(1);
                    ps.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    // The bytes are JPEG whatever extension outputFile carries.
                    thum.Save(outputFile, jpeg, ps);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
