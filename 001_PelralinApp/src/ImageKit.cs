/*
 * Decodes the given bytes into an image, then rejects input that is empty, over MaxFileBytes or
 * over MaxPixels. It redraws the image onto a white 24-bit canvas whose longer side is at most
 * maxSide, then encodes it as JPEG at falling quality until the output fits maxBytes. If no
 * quality setting fits, the last encoding is returned anyway, so the result can exceed maxBytes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// <summary>validates, scales down and compresses images to JPEG within a size budget</summary>
    public static class ImageKit
    {
        public const int MaxFileBytes = 15 * 1024 * 1024;
        public const int MaxPixels = 40000000;

        public static byte[] Shrink(byte[] raw, int maxSide, int maxBytes)
        {
            if (raw == null || raw.Length == 0 || raw.Length > MaxFileBytes)
                throw new BusinessException(L.T("err.imageTooBig", 40, 15));
            Image src;
            using (var ms = new MemoryStream(raw))
            {
                try { src = Image.FromStream(ms, false, false); }
                catch (Exception ex) { throw new BusinessException(L.T("err.imageRead", ex.Message)); }
                using (src)
                {
                    // The cast to long keeps the product from overflowing int on very large
                    // dimensions; for example, 50000 x 1000 gives 50,000,000 and is rejected.
                    if ((long)src.Width * src.Height > MaxPixels) throw new BusinessException(L.T("err.imageTooBig", 40, 15));
                    // Capping at 1.0 means images are only ever shrunk. For example, 4000x3000
                    // with maxSide 1600 gives 0.4 and a 1600x1200 canvas.
                    double scale = Math.Min(1.0, (double)maxSide / Math.Max(src.Width, src.Height));
                    int w = Math.Max(1, (int)Math.Round(src.Width * scale)), h = Math.Max(1, (int)Math.Round(src.Height * scale));
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // The canvas has no alpha channel, so transparent areas of the source
                            // end up white instead of an undefined color.
                            g.Clear(Color.White);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(src, new Rectangle(0, 0, w, h));
                        }
                        var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        byte[] best = null;
                        // Tries qualities 85, 70, 55 and 40 in that order and stops at the first
                        // result within maxBytes, so the highest fitting quality wins.
                        foreach (long q in new long[] { 85, 70, 55, 40 })
                        {
                            using (var ep = new EncoderParameters(1))
                            using (var o = new MemoryStream())
                            {
                                ep.Param[0] = new EncoderParameter(Encoder.Quality, q);
                                bmp.Save(o, enc, ep);
                                best = o.ToArray();
                                if (best.Length <= maxBytes) return best;
                            }
                        }
                        return best;
                    }
                }
            }
        }
    }
}
