// Stand-in for TextMeshPro's assets (not TextMeshPro's code): font and sprite assets as plain data. A sprite
// asset keeps its glyph and character tables as lists (the plug-in fills them by reflection).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static = 0,
        Dynamic = 1
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public string m_Version = "";
        public Material material;
    }

    public class TMP_TextElement
    {
        internal uint unicode;
        internal Glyph glyph;
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public TMP_SpriteGlyph()
        {
        }

        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
            : base(index, metrics, glyphRect, scale, atlasIndex)
        {
        }
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        string m_Name = "";

        public TMP_SpriteCharacter()
        {
        }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
        }

        public string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;

        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();

        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();

        // The stand-in's layout draws each sprite tag as one glyph without looking it up, so
        // there are no name or unicode lookups to rebuild.
        public void UpdateLookupTables()
        {
        }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        readonly HashSet<uint> m_Added = new HashSet<uint>();

        Font sourceFontFile;

        public AtlasPopulationMode atlasPopulationMode { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null)
            {
                return null;
            }
            TMP_FontAsset fa = CreateInstance<TMP_FontAsset>();
            fa.sourceFontFile = font;
            fa.name = font.name + " SDF";
            fa.atlasPopulationMode = AtlasPopulationMode.Dynamic;
            return fa;
        }

        // A font made from a source font has every character; a plain asset has the ones added to it.
        public bool HasCharacter(int character)
        {
            if (character <= 0)
            {
                return false;
            }
            return sourceFontFile != null || m_Added.Contains((uint)character) || character < 0x2000;
        }

        public bool TryAddCharacters(uint[] unicodes, out uint[] missingUnicodes, bool includeFontFeatures = false)
        {
            List<uint> missing = new List<uint>();
            foreach (uint u in unicodes ?? new uint[0])
            {
                if (sourceFontFile != null && atlasPopulationMode == AtlasPopulationMode.Dynamic)
                {
                    m_Added.Add(u);
                }
                else if (!HasCharacter((int)u))
                {
                    missing.Add(u);
                }
            }
            missingUnicodes = missing.ToArray();
            return missing.Count == 0;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_FontAsset s_Default;
        static readonly List<TMP_FontAsset> s_Fallbacks = new List<TMP_FontAsset>();

        // A default font with the Latin and common symbol range (below U+2000).
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = CreateInstance<TMP_FontAsset>();
                    s_Default.name = "LiberationSans SDF";
                }
                return s_Default;
            }
        }

        public static List<TMP_FontAsset> fallbackFontAssets => s_Fallbacks;
    }
}
