// Stand-in for UnityEngine.ImageConversion (not Unity's code): a small PNG reader and writer (8-bit grey, grey+alpha,
// RGB, RGBA and palette images, not interlaced) working on Texture2D pixels, bottom row first as Unity keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Replaces the texture's size and pixels with the PNG's; false (texture untouched) if it can't be read.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            Color32[] pixels;
            int w;
            int h;
            try
            {
                if (!DecodePng(data, out w, out h, out pixels))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            tex.Apply();
            return true;
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            int w = tex.width;
            int h = tex.height;
            Color32[] px = tex.GetPixels32();
            byte[] raw = new byte[h * (1 + w * 4)];
            int o = 0;
            for (int row = 0; row < h; row++)
            {
                raw[o++] = 0;
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                zs.Write(raw, 0, raw.Length);
            }
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] ihdr = new byte[13];
            PutInt(ihdr, 0, w);
            PutInt(ihdr, 4, h);
            ihdr[8] = 8;
            ihdr[9] = 6;
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", z.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void PutInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static int GetInt(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            byte[] len = new byte[4];
            PutInt(len, 0, body.Length);
            s.Write(len, 0, 4);
            byte[] tb = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(tb, 0, 4);
            s.Write(body, 0, body.Length);
            uint crc = Crc32.Update(0xFFFFFFFFu, tb);
            crc = Crc32.Update(crc, body) ^ 0xFFFFFFFFu;
            byte[] cb = new byte[4];
            PutInt(cb, 0, (int)crc);
            s.Write(cb, 0, 4);
        }

        static bool DecodePng(byte[] d, out int w, out int h, out Color32[] pixels)
        {
            w = h = 0;
            pixels = null;
            if (d.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (d[i] != Signature[i])
                {
                    return false;
                }
            }
            int bitDepth = 0;
            int colorType = -1;
            int interlace = 0;
            byte[] palette = null;
            byte[] trns = null;
            MemoryStream idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= d.Length)
            {
                int len = GetInt(d, p);
                string type = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > d.Length)
                {
                    return false;
                }
                switch (type)
                {
                    case "IHDR":
                        w = GetInt(d, body);
                        h = GetInt(d, body + 4);
                        bitDepth = d[body + 8];
                        colorType = d[body + 9];
                        interlace = d[body + 12];
                        break;
                    case "PLTE":
                        palette = new byte[len];
                        Array.Copy(d, body, palette, 0, len);
                        break;
                    case "tRNS":
                        trns = new byte[len];
                        Array.Copy(d, body, trns, 0, len);
                        break;
                    case "IDAT":
                        idat.Write(d, body, len);
                        break;
                }
                if (type == "IEND")
                {
                    break;
                }
                p = body + len + 4;
            }
            if (w <= 0 || h <= 0 || interlace != 0 || colorType < 0)
            {
                return false;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }
            if (colorType == 3 && palette == null)
            {
                return false;
            }
            int bitsPerPixel = channels * bitDepth;
            int stride = (w * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] raw = Inflate(idat.ToArray(), h * (stride + 1));
            if (raw.Length < h * (stride + 1))
            {
                return false;
            }
            byte[] cur = new byte[stride];
            byte[] prev = new byte[stride];
            pixels = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int f = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                Unfilter(f, cur, prev, bpp);
                int y = h - 1 - row;
                for (int x = 0; x < w; x++)
                {
                    pixels[y * w + x] = ReadPixel(cur, x, colorType, bitDepth, palette, trns);
                }
                byte[] t = prev;
                prev = cur;
                cur = t;
            }
            return true;
        }

        static byte[] Inflate(byte[] z, int expected)
        {
            using (ZLibStream zs = new ZLibStream(new MemoryStream(z), CompressionMode.Decompress))
            {
                MemoryStream o = new MemoryStream(expected);
                zs.CopyTo(o);
                return o.ToArray();
            }
        }

        static void Unfilter(int f, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0;
                int b = prev[i];
                int c = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (f)
                {
                    case 1: add = a; break;
                    case 2: add = b; break;
                    case 3: add = (a + b) >> 1; break;
                    case 4: add = Paeth(a, b, c); break;
                    default: add = 0; break;
                }
                cur[i] = (byte)(cur[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // One sample (channel index ch of pixel x), scaled to 8 bits.
        static int Sample(byte[] row, int x, int channels, int ch, int bitDepth, bool scale)
        {
            if (bitDepth == 8)
            {
                return row[x * channels + ch];
            }
            if (bitDepth == 16)
            {
                return row[(x * channels + ch) * 2];
            }
            int bitIndex = (x * channels + ch) * bitDepth;
            int v = (row[bitIndex >> 3] >> (8 - bitDepth - (bitIndex & 7))) & ((1 << bitDepth) - 1);
            return scale ? v * 255 / ((1 << bitDepth) - 1) : v;
        }

        static Color32 ReadPixel(byte[] row, int x, int colorType, int bitDepth, byte[] palette, byte[] trns)
        {
            switch (colorType)
            {
                case 0:
                {
                    int g = Sample(row, x, 1, 0, bitDepth, true);
                    byte a = 255;
                    if (trns != null && trns.Length >= 2 && Sample(row, x, 1, 0, bitDepth, false) == ((trns[0] << 8 | trns[1]) & ((1 << Math.Min(bitDepth, 8)) - 1)))
                    {
                        a = 0;
                    }
                    return new Color32((byte)g, (byte)g, (byte)g, a);
                }
                case 2:
                    return new Color32((byte)Sample(row, x, 3, 0, bitDepth, true), (byte)Sample(row, x, 3, 1, bitDepth, true), (byte)Sample(row, x, 3, 2, bitDepth, true), 255);
                case 3:
                {
                    int i = Sample(row, x, 1, 0, bitDepth, false);
                    if (i * 3 + 2 >= palette.Length)
                    {
                        return new Color32(0, 0, 0, 255);
                    }
                    byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], a);
                }
                case 4:
                {
                    byte g = (byte)Sample(row, x, 2, 0, bitDepth, true);
                    return new Color32(g, g, g, (byte)Sample(row, x, 2, 1, bitDepth, true));
                }
                default:
                    return new Color32((byte)Sample(row, x, 4, 0, bitDepth, true), (byte)Sample(row, x, 4, 1, bitDepth, true), (byte)Sample(row, x, 4, 2, bitDepth, true), (byte)Sample(row, x, 4, 3, bitDepth, true));
            }
        }

        static class Crc32
        {
            static readonly uint[] Table = Make();

            static uint[] Make()
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    t[n] = c;
                }
                return t;
            }

            public static uint Update(uint crc, byte[] b)
            {
                foreach (byte x in b)
                {
                    crc = Table[(crc ^ x) & 0xFF] ^ (crc >> 8);
                }
                return crc;
            }
        }
    }
}
