using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelralin.Core.Zatca
{
    /// <summary>ترميز DER الأدنى الذي يلزم طلب الشهادة وقراءة الشهادة: عناصر TLV بوسم من بايت واحد.</summary>
    public static class Der
    {
        /// <summary>عنصر مقروء: الوسم والقيمة والعنصر كاملًا بترويسته.</summary>
        public sealed class Node
        {
            public int Tag;
            public byte[] Value;
            public byte[] Whole;
        }

        public static byte[] Tlv(int tag, byte[] v)
        {
            var m = new MemoryStream();
            m.WriteByte((byte)tag);
            if (v.Length < 0x80) m.WriteByte((byte)v.Length);
            else
            {
                // Long form: 0x80 + count of length bytes, then the length big-endian.
                var len = new List<byte>();
                for (int n = v.Length; n > 0; n >>= 8) len.Insert(0, (byte)(n & 0xFF));
                m.WriteByte((byte)(0x80 | len.Count));
                m.Write(len.ToArray(), 0, len.Count);
            }
            m.Write(v, 0, v.Length);
            return m.ToArray();
        }

        static byte[] Join(byte[][] parts)
        {
            var m = new MemoryStream();
            foreach (byte[] p in parts) m.Write(p, 0, p.Length);
            return m.ToArray();
        }

        public static byte[] Seq(params byte[][] parts) { return Tlv(0x30, Join(parts)); }
        public static byte[] Set(params byte[][] parts) { return Tlv(0x31, Join(parts)); }
        public static byte[] Octets(byte[] b) { return Tlv(0x04, b); }
        public static byte[] Utf8(string s) { return Tlv(0x0C, Encoding.UTF8.GetBytes(s)); }
        public static byte[] Printable(string s) { return Tlv(0x13, Encoding.ASCII.GetBytes(s)); }

        /// <summary>BIT STRING بلا بتات زائدة: بايت 0 قبل المحتوى.</summary>
        public static byte[] Bits(byte[] b)
        {
            byte[] v = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, v, 1, b.Length);
            return Tlv(0x03, v);
        }

        /// <summary>وسم سياقي [tag]، مركّب أو بسيط.</summary>
        public static byte[] Context(int tag, bool constructed, byte[] v) { return Tlv(0x80 | (constructed ? 0x20 : 0) | tag, v); }

        public static byte[] Oid(string oid)
        {
            string[] p = oid.Split('.');
            var m = new MemoryStream();
            // The first two arcs share one byte (40*a+b); each later arc is base-128, high bit set on all but its last byte.
            long[] arcs = new long[p.Length - 1];
            arcs[0] = long.Parse(p[0]) * 40 + long.Parse(p[1]);
            for (int i = 2; i < p.Length; i++) arcs[i - 1] = long.Parse(p[i]);
            foreach (long a in arcs)
            {
                var b = new List<byte> { (byte)(a & 0x7F) };
                for (long n = a >> 7; n > 0; n >>= 7) b.Insert(0, (byte)(0x80 | (n & 0x7F)));
                m.Write(b.ToArray(), 0, b.Count);
            }
            return Tlv(0x06, m.ToArray());
        }

        public static Node Read(byte[] b, int offset)
        {
            int p = offset + 1;
            int len = b[p++];
            if ((len & 0x80) != 0)
            {
                int count = len & 0x7F;
                len = 0;
                for (int i = 0; i < count; i++) len = (len << 8) | b[p++];
            }
            var n = new Node { Tag = b[offset], Value = new byte[len], Whole = new byte[p - offset + len] };
            Buffer.BlockCopy(b, p, n.Value, 0, len);
            Buffer.BlockCopy(b, offset, n.Whole, 0, n.Whole.Length);
            return n;
        }

        /// <summary>عناصر قيمة عنصر مركّب بترتيبها.</summary>
        public static List<Node> Children(Node n)
        {
            var list = new List<Node>();
            for (int p = 0; p < n.Value.Length; )
            {
                Node c = Read(n.Value, p);
                list.Add(c);
                p += c.Whole.Length;
            }
            return list;
        }
    }
}
