/*
 * Validates and re-encodes images for templates. ReadFile rejects files larger than MaxFile before
 * reading them and turns file-access errors into a BusinessException. Reencode checks the sniffed
 * type, the byte length and the header dimensions before any decoding, then calls ReencodeChecked,
 * and maps GDI+ decoding failures to the same "type" error. ReencodeChecked scales the longer side
 * down to MaxSide and encodes PNG when the input sniffs as PNG, otherwise JPEG at quality 85 on a
 * white background. If the result is over 300 KB, it shrinks the longer side by 25% and tries
 * again, up to eight attempts.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;


namespace Pelralin.App
{
    /// <summary>
    /// تحويل صور المصمّم: رفض الأنواع غير المعروفة، تقليص الأبعاد إلى 2000 بكسل،
    /// PNG للصور الشفافة وJPEG لغيرها، بحجم لا يتجاوز 300 KB.
    /// </summary>
    public static class TemplateImageTools
    {
        public const int MaxSide = 2000;
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes.
        /// </summary>
        public const int MaxFile = 20 * 1024 * 1024;   // أكبر ملف مقبول قبل قراءته
        public const int MaxDecodeSide = 10000;        // أكبر بُعد مقبول قبل فك الترميز

        /// <summary>قراءة الملف مع فحص حجمه قبل قراءته كاملًا.</summary>
        public static byte[] ReadFile(string path)
        {
            try
            {
                // A missing file throws FileNotFoundException, which is an IOException and so maps
                // to err.tplImageFile. The size BusinessException passes through these catches
                // unchanged.
                if (new FileInfo(path).Length > MaxFile)
                    throw new BusinessException(L.T("err.tplImageHuge"));
                return File.ReadAllBytes(path);
            }
            catch (IOException) { throw new BusinessException(L.T("err.tplImageFile")); }
            catch (UnauthorizedAccessException) { throw new BusinessException(L.T("err.tplImageFile")); }
        }

        /// <summary>
        /// بايتات الصورة المعاد ترميزها جاهزة للحفظ؛ يُفحص النوع والحجم والأبعاد قبل فك الترميز.
        /// </summary>
        public static byte[] Reencode(byte[] input)
        {
            if (TemplateImages.Sniff(input) == null)
                throw new BusinessException(L.T("err.tplImageType"));
            // Checked here as well, so bytes that did not come through ReadFile get the same
            // limit.
            if (input.Length > MaxFile) throw new BusinessException(L.T("err.tplImageHuge"));
            int[] sz = TemplateImages.Size(input);
            // Dimensions are read from the header without decoding. Null, zero, or more than 10000
            // on either side is rejected; for example, 12000x50 fails here.
            if (sz == null || sz[0] < 1 || sz[1] < 1 || sz[0] > MaxDecodeSide || sz[1] > MaxDecodeSide)
                throw new BusinessException(L.T("err.tplImageType"));
            // A BusinessException from the size loop is rethrown as is. Argument, out-of-memory
            // and external (GDI+) failures during decoding become the type error.
            try { return ReencodeChecked(input); }
            catch (BusinessException) { throw; }
            catch (ArgumentException) { throw new BusinessException(L.T("err.tplImageType")); }
            catch (OutOfMemoryException) { throw new BusinessException(L.T("err.tplImageType")); }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new BusinessException(L.T("err.tplImageType"));
            }
        }

        private static byte[] ReencodeChecked(byte[] input)
        {
            using (MemoryStream ms = new MemoryStream(input))
            using (Image img = Image.FromStream(ms, false, true))
            {
                bool png = TemplateImages.Sniff(input) == "image/png";
                int side = MaxSide;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // k is capped at 1, so images are never enlarged. For example, 4000x3000 with
                    // side 2000 gives k = 0.5 and an output of 2000x1500, while 500x300 stays
                    // 500x300.
                    double k = Math.Min(1.0, side / (double)Math.Max(img.Width, img.Height));
                    // Math.Max(1, ...) stops a very thin image from rounding to zero pixels on its
                    // short side.
                    int w = Math.Max(1, (int)Math.Round(img.Width * k)), h = Math.Max(1, (int)Math.Round(img.Height * k));
                    byte[] outBytes;
                    using (Bitmap bmp = new Bitmap(w, h, png ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // PNG output keeps the transparent background in 32bpp ARGB. JPEG
                            // output has no alpha channel, so the image is drawn over white.
                            if (!png) g.Clear(Color.White);     // ألفا مسطَّح على الأبيض
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.DrawImage(img, new Rectangle(0, 0, w, h));
                        }
                        using (MemoryStream o = new MemoryStream())
                        {
                            if (png) bmp.Save(o, ImageFormat.Png);
                            else
                            {
                                ImageCodecInfo jpg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                                using (EncoderParameters ep = new EncoderParameters(1))
                                {
                                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                                    bmp.Save(o, jpg, ep);
                                }
                            }
                            outBytes = o.ToArray();
                        }
                    }
                    // 300 * 1024 = 307,200 bytes.
                    if (outBytes.Length <= 300 * 1024) return outBytes;
                    // The longer side goes down by a quarter each attempt: 2000, 1500, 1125, 843,
                    // 632, 474, 355, 266. If the output is still too large after the eighth
                    // attempt, the error below is thrown.
                    side = (int)(Math.Max(w, h) * 0.75);
                }
                throw new BusinessException(L.T("err.tplImageBig", 300));
            }
        }
    }
}
