// Stand-in for the Unity engine's Font, CharacterInfo and text wrap modes (plain replacement, see README).
// A font knows which characters it covers: every font covers ASCII and Latin; a font made from a CJK-capable
// OS font (Microsoft YaHei, SimHei, SimSun, msyh.ttc ...) also covers CJK. Glyph probes answer from that:
// RequestCharactersInTexture puts covered characters into the font's texture, GetCharacterInfo finds only
// characters in the texture, HasCharacter asks the coverage. The OS font list is a fixed plain list that a
// test may change (StandInOSFonts) to play a machine without CJK fonts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance;
        public int glyphWidth;
        public int glyphHeight;
        public int bearing;
        public int minX;
        public int maxX;
        public int minY;
        public int maxY;
    }

    public partial class Font : Object
    {
        /// <summary>One installed OS font: its family name, its file, and whether it has CJK glyphs.</summary>
        public sealed class StandInOSFont
        {
            public string Name;
            public string Path;
            public bool Cjk;
            public StandInOSFont(string name, string path, bool cjk) { Name = name; Path = path; Cjk = cjk; }
        }

        /// <summary>Host hook: the fonts the stand-in OS has installed (a fixed list by default).</summary>
        public static readonly List<StandInOSFont> StandInOSFonts = new List<StandInOSFont>
        {
            new StandInOSFont("Arial", "C:/Windows/Fonts/arial.ttf", false),
            new StandInOSFont("Microsoft YaHei", "C:/Windows/Fonts/msyh.ttc", true),
            new StandInOSFont("Microsoft YaHei UI", "C:/Windows/Fonts/msyh.ttc", true),
            new StandInOSFont("SimHei", "C:/Windows/Fonts/simhei.ttf", true),
            new StandInOSFont("SimSun", "C:/Windows/Fonts/simsun.ttc", true),
            new StandInOSFont("Segoe UI", "C:/Windows/Fonts/segoeui.ttf", false),
            new StandInOSFont("Consolas", "C:/Windows/Fonts/consola.ttf", false),
        };

        /// <summary>Name fragments (lower case) of font families and files that carry CJK glyphs.</summary>
        private static readonly string[] CjkFamilies =
        {
            "yahei", "msyh", "simhei", "simsun", "nsimsun", "kaiti", "fangsong", "dengxian", "mingliu", "pmingliu",
            "ms gothic", "msgothic", "meiryo", "malgun", "gulim", "batang", "noto sans cjk", "notosanscjk",
            "source han", "sourcehan", "pingfang", "hiragino", "wqy", "droid sans fallback", "arial unicode",
        };

        public string[] fontNames;
        public int fontSize { get; set; }
        public bool dynamic { get; set; }
        public int lineHeight { get { return fontSize > 0 ? (int)(fontSize * 1.15f) + 1 : 18; } }

        /// <summary>Whether the font has CJK glyphs (decided from its name or path when made).</summary>
        public bool StandInCoversCjk;

        private readonly Dictionary<long, CharacterInfo> m_Texture = new Dictionary<long, CharacterInfo>();

        public Font() : this("Font") { }

        /// <summary>A font named by a family name or a font file path; it covers CJK when the name says a CJK family.</summary>
        public Font(string name)
        {
            this.name = StripPath(name ?? "Font");
            fontNames = new[] { this.name };
            fontSize = 16;
            dynamic = true;
            StandInCoversCjk = NameIsCjk(name);
        }

        private static string StripPath(string n)
        {
            int i = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
            string file = i >= 0 ? n.Substring(i + 1) : n;
            int dot = file.LastIndexOf('.');
            return i >= 0 && dot > 0 ? file.Substring(0, dot) : file;
        }

        private static bool NameIsCjk(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            string lower = n.ToLowerInvariant();
            foreach (string f in CjkFamilies)
                if (lower.Contains(f)) return true;
            return false;
        }

        private static StandInOSFont Installed(string name)
        {
            if (name == null) return null;
            foreach (StandInOSFont f in StandInOSFonts)
                if (string.Equals(f.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return CreateDynamicFontFromOSFont(new[] { fontname }, size);
        }

        /// <summary>A dynamic font over the listed families; it covers CJK when any listed family that is installed has CJK glyphs.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var f = new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial");
            f.fontNames = fontnames != null ? (string[])fontnames.Clone() : new string[0];
            f.fontSize = size;
            f.dynamic = true;
            bool cjk = false;
            if (fontnames != null)
                foreach (string n in fontnames)
                {
                    StandInOSFont os = Installed(n);
                    if (os != null && os.Cjk) cjk = true;
                }
            f.StandInCoversCjk = cjk;
            return f;
        }

        public static string[] GetOSInstalledFontNames()
        {
            var names = new List<string>();
            foreach (StandInOSFont f in StandInOSFonts) if (!names.Contains(f.Name)) names.Add(f.Name);
            return names.ToArray();
        }

        public static string[] GetPathsToOSFonts()
        {
            var paths = new List<string>();
            foreach (StandInOSFont f in StandInOSFonts) if (!paths.Contains(f.Path)) paths.Add(f.Path);
            return paths.ToArray();
        }

        /// <summary>Whether the font has a glyph for c: ASCII/Latin always, CJK ranges when the font covers CJK.</summary>
        public bool HasCharacter(char c)
        {
            if (c < 0x250) return c >= 0x20 || c == '\t';
            if (IsWide(c)) return StandInCoversCjk;
            // General punctuation, Greek, Cyrillic and symbols: kept by every font here.
            return c < 0x2E80;
        }

        public bool HasCharacter(int c) { return c >= 0 && c <= 0xFFFF && HasCharacter((char)c); }

        /// <summary>Characters in the CJK blocks, kana, Hangul and fullwidth forms.</summary>
        internal static bool IsWide(char c)
        {
            return (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFFEF);
        }

        private static long Key(char c, int size, FontStyle style) { return ((long)c << 32) | ((long)(size & 0xFFFFFF) << 8) | (long)style; }

        /// <summary>Puts every covered character of the string, at that size and style, into the font's texture.</summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null) return;
            int sz = size > 0 ? size : fontSize;
            foreach (char c in characters)
            {
                if (!HasCharacter(c)) continue;
                long k = Key(c, sz, style);
                if (m_Texture.ContainsKey(k)) continue;
                int adv = IsWide(c) ? sz : (int)Math.Round(sz * 0.6f);
                m_Texture[k] = new CharacterInfo
                {
                    index = c, size = sz, style = style, advance = adv, glyphWidth = adv, glyphHeight = sz,
                    bearing = 0, minX = 0, maxX = adv, minY = -(int)(sz * 0.2f), maxY = (int)(sz * 0.8f),
                };
            }
        }

        /// <summary>Finds a glyph put into the texture by RequestCharactersInTexture; false when it is not there.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int sz = size > 0 ? size : fontSize;
            return m_Texture.TryGetValue(Key(ch, sz, style), out info);
        }
    }
}
