// Stand-in for BepInEx's value-to-text conversion of config values (not BepInEx's code): how
// each setting type is written into the .cfg file and read back from it.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class ValueText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type t)
        {
            return t == typeof(string) || t == typeof(bool) || t.IsEnum
                || t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte)
                || t == typeof(float) || t == typeof(double) || t == typeof(decimal)
                || t == typeof(Color) || t == typeof(Vector2) || t == typeof(Vector3);
        }

        public static string Write(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? string.Empty);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(Color))
            {
                Color c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (t == typeof(Vector2))
            {
                Vector2 v = (Vector2)value;
                return Json(new[] { "x", "y" }, v.x, v.y);
            }
            if (t == typeof(Vector3))
            {
                Vector3 v = (Vector3)value;
                return Json(new[] { "x", "y", "z" }, v.x, v.y, v.z);
            }
            if (value is IFormattable f) return f.ToString(null, Inv);
            throw Unsupported(t);
        }

        public static object Read(string text, Type t)
        {
            text = text ?? string.Empty;
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text.Trim());
            if (t.IsEnum) return Enum.Parse(t, text.Trim(), true);
            if (t == typeof(Color))
            {
                string h = text.Trim().TrimStart('#');
                if (h.Length != 6 && h.Length != 8) throw new FormatException("Not a colour: " + text);
                float a = h.Length == 8 ? Byte(h, 6) : 1f;
                return new Color(Byte(h, 0), Byte(h, 2), Byte(h, 4), a);
            }
            if (t == typeof(Vector2))
            {
                float[] n = Numbers(text, "x", "y");
                return new Vector2(n[0], n[1]);
            }
            if (t == typeof(Vector3))
            {
                float[] n = Numbers(text, "x", "y", "z");
                return new Vector3(n[0], n[1], n[2]);
            }
            if (CanConvert(t)) return Convert.ChangeType(text.Trim(), t, Inv);
            throw Unsupported(t);
        }

        private static Exception Unsupported(Type t)
        {
            return new ArgumentException("Type " + t.Name + " is not supported by the config system");
        }

        // Strings keep one line in the file: backslash, line breaks and tabs are escaped.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        private static string Hex(float channel)
        {
            int v = (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
            return v.ToString("X2", Inv);
        }

        private static float Byte(string hex, int at)
        {
            return int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber, Inv) / 255f;
        }

        // Vectors are written as {"x":1,"y":2,...}.
        private static string Json(string[] names, params float[] values)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i < names.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(names[i]).Append("\":").Append(values[i].ToString(Inv));
            }
            return sb.Append('}').ToString();
        }

        private static float[] Numbers(string text, params string[] names)
        {
            var result = new float[names.Length];
            string body = text.Trim().Trim('{', '}');
            foreach (string part in body.Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon < 0) throw new FormatException("Not a vector: " + text);
                string name = part.Substring(0, colon).Trim().Trim('"');
                int i = Array.IndexOf(names, name);
                if (i >= 0) result[i] = float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, Inv);
            }
            return result;
        }
    }
}
