/*
 * Spells a money amount as Arabic words for riyals and halalas, with a fixed opening and closing
 * and a negative prefix below zero. Riyals splits the amount, Counted pairs each count with its
 * noun form, Words splits counts into billions, millions and thousands, and Group spells each part
 * below a thousand.
 */
using System;
using System.Collections.Generic;

namespace Pelralin.Core.Printing
{
    /// <summary>Amounts in Arabic words (تفقيط): «فقط مائة وخمسة وعشرون ريالاً وخمسون هللة لا غير».</summary>
    public static class ArabicWords
    {
        static readonly string[] Ones = { "", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة", "عشرة",
            "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر" };
        static readonly string[] Tens = { "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون" };
        static readonly string[] Hundreds = { "", "مائة", "مئتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة" };
        // singular, dual, plural (3-10), accusative singular (11-99)
        static readonly string[][] Scales = {
            new[] { "مليار", "ملياران", "مليارات", "ملياراً" },
            new[] { "مليون", "مليونان", "ملايين", "مليوناً" },
            new[] { "ألف", "ألفان", "آلاف", "ألفاً" } };
        /// <summary>
        /// Noun rows follow the Scales order: singular, dual, plural for 3–10, accusative singular
        /// for 11–99.
        /// </summary>
        static readonly string[] Riyal = { "ريال", "ريالان", "ريالات", "ريالاً" };
        static readonly string[] Halala = { "هللة", "هللتان", "هللات", "هللة" };

        public static string Riyals(decimal v)
        {
            decimal a = Math.Round(Math.Abs(v), 2, MidpointRounding.AwayFromZero);
            long r = (long)Math.Truncate(a);
            // After rounding to two places the fraction is exact, so h is a whole count from 0 to
            // 99; 125.50 gives r = 125 and h = 50.
            int h = (int)((a - r) * 100);
            // The riyal part is dropped only when there are halalas alone; a zero amount still
            // reads as zero riyals.
            string s = r == 0 && h > 0 ? "" : Counted(r, Riyal);
            if (h > 0) s += (s.Length > 0 ? " و" : "") + Counted(h, Halala);
            return "فقط " + (v < 0 ? "سالب " : "") + s + " لا غير";
        }

        /// <summary>A count with its noun: «ريال واحد», «ريالان», «ثلاثة ريالات», «أحد عشر ريالاً», «مائة ريال».</summary>
        static string Counted(long n, string[] noun)
        {
            if (n == 1) return noun[0] + (noun == Halala ? " واحدة" : " واحد");
            if (n == 2) return noun[1];
            return Words(n) + " " + Form(n, noun);
        }

        static string Form(long n, string[] noun)
        {
            // The noun form follows the last two digits: 103 takes the plural (r = 3), 125 the
            // accusative (r = 25), and 100 or 1000 the singular (r = 0).
            long r = n % 100;
            if (n == 1) return noun[0];
            if (n == 2) return noun[1];
            return r >= 3 && r <= 10 ? noun[2] : r >= 11 ? noun[3] : noun[0];
        }

        static string Words(long n)
        {
            if (n == 0) return "صفر";
            var parts = new List<string>();
            long[] units = { 1000000000L, 1000000L, 1000L };
            for (int i = 0; i < units.Length; i++)
            {
                long c = n / units[i];
                n %= units[i];
                if (c == 0) continue;
                // A scale count of 1 or 2 is said by the scale word alone, singular or dual, as
                // for 2,000,000; larger counts are spelled before it, recursively.
                parts.Add(c <= 2 ? Form(c, Scales[i]) : Words(c) + " " + Form(c, Scales[i]));
            }
            if (n > 0) parts.Add(Group((int)n));
            return string.Join(" و", parts.ToArray());
        }

        static string Group(int n)
        {
            var parts = new List<string>();
            if (n >= 100) parts.Add(Hundreds[n / 100]);
            // Below 20 the Ones table has one word; from 20 the units come before the tens, so 125
            // reads hundred, and five and twenty.
            int r = n % 100;
            if (r > 0 && r < 20) parts.Add(Ones[r]);
            else if (r >= 20) parts.Add(r % 10 == 0 ? Tens[r / 10] : Ones[r % 10] + " و" + Tens[r / 10]);
            return string.Join(" و", parts.ToArray());
        }
    }
}
