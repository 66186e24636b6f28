using System;
using UnityEngine;

namespace Examination
{
    public static class ColorShim
    {
        // Accepts "RRGGBB" or "RRGGBBAA" with an optional leading '#'.
        public static bool TryParseHtml(string hex, out Color color)
        {
            try
            {
                string s = (hex ?? "").Trim();
                if (s.StartsWith("#")) s = s.Substring(1);
                int n = s.Length;
                if (n == 6)
                {
                    // Each pair is two hex digits, so "FF8000" gives 255, 128, 0, and divided by
                    // 255 gives 1.0, about 0.502, 0.0.
                    int r = ParseByte(s, 0), g = ParseByte(s, 2), b = ParseByte(s, 4);
                    color = new Color(r / 255f, g / 255f, b / 255f, 1f);
                    return true;
                }
                if (n == 8)
                {
                    int r = ParseByte(s, 0), g = ParseByte(s, 2), b = ParseByte(s, 4), a = ParseByte(s, 6);
                    color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                    return true;
                }
            }
            catch { }
            // Lengths other than 6 or 8 and non-hex digits fall through to white with false; a null
            // input becomes empty and lands here too.
            color = Color.white;
            return false;
        }

        private static int ParseByte(string s, int offset)
            => (HexVal(s[offset]) << 4) | HexVal(s[offset + 1]);

        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            // Any non-hex character fails the parse, so "GG0000" gives white with a false result.
            throw new FormatException("not a hex digit: " + c);
        }
    }
}
