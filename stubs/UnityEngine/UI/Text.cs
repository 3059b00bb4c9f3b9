// Stand-in for UnityEngine.UI.Text with Font, FontStyle, TextAnchor, TextGenerator and TextGenerationSettings: holds the text and its settings; sizes are measured with a fixed-width estimate, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        // No glyphs are generated, so there are no vertices.
        public IList<UIVertex> verts => m_Verts;
        /// <summary>
        /// Always returns true and ignores the settings and context; Unity's version can return
        /// false when generation fails.
        /// </summary>
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) { m_Verts.Clear(); return true; }

        // Every character is taken as half the font size wide and a line as the font size high;
        // a non-zero extents width wraps lines at that width.
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            int cchMax = 0;
            foreach (var line in (str ?? "").Split('\n')) cchMax = Math.Max(cchMax, line.Length);
            return cchMax * settings.fontSize * 0.5f;
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float dxChar = settings.fontSize * 0.5f;
            int cchRow = settings.generationExtents.x > 0 && dxChar > 0 ? Math.Max(1, (int)(settings.generationExtents.x / dxChar)) : int.MaxValue;
            int cLine = 0;
            foreach (var line in (str ?? "").Split('\n')) cLine += Math.Max(1, (line.Length + cchRow - 1) / cchRow);
            return cLine * settings.fontSize;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment;
        protected bool m_DisableFontTextureRebuiltCallback;
        TextGenerator m_TextCache, m_TextCacheForLayout;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
            }
        }

        public Font font { get { return m_Font; } set { m_Font = value; SetVerticesDirty(); } }
        public int fontSize { get { return m_FontSize; } set { m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get { return m_FontStyle; } set { m_FontStyle = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get { return m_Alignment; } set { m_Alignment = value; SetVerticesDirty(); } }
        /// <summary>
        /// Fixed at 1 here; Unity derives it from the canvas scale factor, so the preferred sizes
        /// below are never scaled.
        /// </summary>
        public float pixelsPerUnit => 1f;

        public TextGenerator cachedTextGenerator => m_TextCache ??= new TextGenerator();
        public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ??= new TextGenerator();

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            // Only four settings are filled in; Unity's settings also carry color, pivot, line
            // spacing, rich text and more.
            return new TextGenerationSettings { font = font, fontSize = fontSize, fontStyle = fontStyle, generationExtents = extents };
        }

        public static Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            int i = (int)anchor;
            return new Vector2((i % 3) * 0.5f, 1f - (i / 3) * 0.5f);
        }

        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0f))) / pixelsPerUnit;
    }
}
