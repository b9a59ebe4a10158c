/*
 * Holds the shared palette, fonts and drawing helpers as static state that every control reads
 * when it paints. Apply rewrites the whole palette for a theme name: noir and blanc use fixed
 * colours, and the other six are derived from four seed colours through Dark and Mix. ApplyFonts
 * rebuilds every font for a language code. The static constructor applies noir and French fonts,
 * so no field is ever unset, even before Program calls Apply. Because the state is shared, Preview
 * must put the prior theme back, and controls only show a change after they repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace SunQuest
{
    /// <summary>
    /// Night-sky palette and the drawing primitives every control shares. Lifted from the
    /// standards screen: deep midnight navy, electric sun gold for actions, moon white for reading.
    /// </summary>
    internal static class Theme
    {
        // The seven game themes (Layout.THEMES order), plus noir - the original deep night palette.
        public static readonly string[] Names = { "noir", "blanc", "bleu", "rouge", "rose", "violet", "vert", "jaune" };
        /// <summary>
        /// Labels lines up index for index with Names, so both arrays must change together.
        /// </summary>
        public static readonly string[] Labels = { "Soleil", "Blanc", "Bleu", "Rouge", "Rose", "Violet", "Vert", "Jaune" };
        /// <summary>
        /// Written only by Apply, which replaces any name that is not in Names with noir.
        /// </summary>
        public static string Current = "noir";
        // True on the Blanc sky: white surfaces take black ink and the electric drops its aura, which dissolves on a bright ground.
        public static bool IsLight;

        public static Color NightTop, NightBottom, Sidebar, Field, CardFill, CardBorder;
        public static Color Text, Soft, Dim;
        public static Color Maple, MapleSoft, MapleDark;     // maple red = the sun ON the sky.
        public static Color Electric, ElectricSoft;             // electric gold, outlines only, never fills.
        public static Color MoonLight;                          // the gradient's moon end.
        // Compatibility aliases so older code paths still compile (functional colors).
        public static Color Accent, AccentLight, AccentDark, Green, Orange, Red, OnAccent, SelectedText;

        /// <summary>
        /// Each ApplyFonts call creates new instances for these fields. A control that already
        /// copied a font reference keeps the old font.
        /// </summary>
        public static Font Display, Tag, Eyebrow, Body, BodyBold, Small, CardTitle, Button, ButtonBig, StepTitle, Mono;

        /// <summary>Maple leaf, unit-sized, ready to translate/scale.</summary>
        public static readonly PointF[] Leaf =
        {
            new PointF(0f, -1f), new PointF(0.12f, -0.62f), new PointF(0.38f, -0.78f), new PointF(0.30f, -0.38f),
            new PointF(0.72f, -0.50f), new PointF(0.60f, -0.22f), new PointF(0.95f, -0.10f), new PointF(0.55f, 0.12f),
            new PointF(0.62f, 0.36f), new PointF(0.20f, 0.25f), new PointF(0.08f, 0.62f), new PointF(0f, 0.42f),
            new PointF(-0.08f, 0.62f),
            new PointF(-0.20f, 0.25f), new PointF(-0.62f, 0.36f), new PointF(-0.55f, 0.12f), new PointF(-0.95f, -0.10f),
            new PointF(-0.60f, -0.22f), new PointF(-0.72f, -0.50f), new PointF(-0.30f, -0.38f), new PointF(-0.38f, -0.78f),
            new PointF(-0.12f, -0.62f)
        };

        /// <summary>
        /// Runs before the first use of any member, so the palette and fonts are filled even if
        /// nothing calls Apply or ApplyFonts.
        /// </summary>
        static Theme() { Apply("noir"); ApplyFonts("fr"); }

        /// <summary>
        /// Blends each channel linearly from a at t=0 to b at t=1 and truncates toward zero. Alpha
        /// is dropped, so the result is always opaque. Example: Mix((1,5,16),(5,14,40),0.4) gives
        /// 2.6→2, 8.6→8 and 25.6→25, which is the bleu sidebar (2,8,25).
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        public static void Apply(string name)
        {
            // Any name outside Names, including null, falls back to noir.
            Current = Array.IndexOf(Names, name) >= 0 ? name : "noir";
            IsLight = Current == "blanc";
            // These three are reset on every call before the switch. Blanc, jaune and noir
            // overwrite some of them, and a theme applied later must not inherit those values.
            Green = Color.FromArgb(94, 227, 176);
            Orange = Color.FromArgb(255, 196, 108);
            OnAccent = Color.FromArgb(244, 243, 255);

            switch (Current)
            {
                case "blanc":
                    // Standards' moon-white: pale cool sky, indigo printer's ink.
                    NightTop = Color.FromArgb(246, 247, 252);
                    NightBottom = Color.FromArgb(226, 231, 246);
                    Sidebar = Color.FromArgb(234, 237, 248);
                    Field = Color.White;
                    CardFill = Color.FromArgb(230, 255, 255, 255);
                    CardBorder = Color.FromArgb(70, 45, 91, 255);
                    Text = Color.FromArgb(20, 22, 44);
                    Soft = Color.FromArgb(68, 76, 108);
                    Dim = Color.FromArgb(118, 126, 150);
                    Maple = Color.FromArgb(232, 22, 42);
                    MapleSoft = Color.FromArgb(208, 32, 54);
                    MapleDark = Color.FromArgb(176, 12, 28);
                    Electric = Color.FromArgb(45, 91, 255);
                    ElectricSoft = Color.FromArgb(48, 86, 214);
                    // On blanc the gradient's moon end is the same blue as Electric rather than a
                    // pale tint.
                    MoonLight = Electric;
                    SelectedText = Color.White;
                    AccentDark = Color.FromArgb(30, 62, 190);
                    // Status colors darkened so they stay legible on pale paper.
                    Green = Color.FromArgb(18, 150, 100);
                    Orange = Color.FromArgb(200, 118, 8);
                    break;
                case "bleu":  // Nuit d'Azur - electric cyan
                    // The arguments are sky top, sky bottom, the colour that becomes Maple and the
                    // colour that becomes Electric.
                    Dark(Color.FromArgb(1, 5, 16), Color.FromArgb(5, 14, 40),
                        Color.FromArgb(0, 176, 255), Color.FromArgb(45, 91, 255));
                    break;
                case "rouge":  // Rouge Api - fire red
                    Dark(Color.FromArgb(10, 2, 4), Color.FromArgb(28, 6, 10),
                        Color.FromArgb(255, 31, 46), Color.FromArgb(255, 122, 40));
                    break;
                case "rose":  // Nuit Rose - hot pink
                    Dark(Color.FromArgb(12, 3, 10), Color.FromArgb(32, 8, 26),
                        Color.FromArgb(255, 64, 156), Color.FromArgb(200, 110, 255));
                    break;
                case "violet":  // Nuit Violette - arcade violet
                    Dark(Color.FromArgb(7, 3, 16), Color.FromArgb(20, 8, 42),
                        Color.FromArgb(176, 88, 255), Color.FromArgb(96, 76, 255));
                    break;
                case "vert":  // Aurore Verte - emerald
                    Dark(Color.FromArgb(2, 9, 6), Color.FromArgb(6, 24, 16),
                        Color.FromArgb(40, 214, 120), Color.FromArgb(0, 176, 196));
                    break;
                case "jaune":  // Nuit d'Or - golden yellow
                    Dark(Color.FromArgb(10, 8, 2), Color.FromArgb(26, 20, 5),
                        Color.FromArgb(255, 196, 0), Color.FromArgb(255, 132, 0));
                    // Replaces the moon-white OnAccent set above with a near-black ink for this
                    // theme only.
                    OnAccent = Color.FromArgb(24, 18, 2);
                    break;
                default:  // Noir Soleil - the original deep night palette
                    NightTop = Color.FromArgb(8, 4, 3);
                    NightBottom = Color.FromArgb(26, 11, 5);
                    Sidebar = Color.FromArgb(12, 6, 4);
                    Field = Color.FromArgb(16, 8, 5);
                    CardFill = Color.FromArgb(190, 30, 14, 7);
                    CardBorder = Color.FromArgb(54, 255, 176, 92);
                    Text = Color.FromArgb(255, 247, 238);
                    Soft = Color.FromArgb(232, 200, 168);
                    Dim = Color.FromArgb(166, 130, 102);
                    Maple = Color.FromArgb(255, 116, 22);
                    MapleSoft = Color.FromArgb(255, 168, 96);
                    MapleDark = Color.FromArgb(212, 84, 8);
                    Electric = Color.FromArgb(255, 190, 20);
                    ElectricSoft = Color.FromArgb(255, 218, 120);
                    MoonLight = Color.FromArgb(255, 226, 150);
                    // Reads NightTop, which was assigned a few lines above in this same case.
                    SelectedText = NightTop;
                    AccentDark = Color.FromArgb(190, 120, 6);
                    OnAccent = Color.FromArgb(28, 12, 2);
                    break;
            }
            // The aliases are copied from the final palette after the switch, so they follow every
            // theme, blanc included.
            Accent = Electric;
            AccentLight = ElectricSoft;
            Red = MapleSoft;
        }

        /// <summary>Quietly re-points the palette, paints one preview, and restores. The picker tiles use it to show colors before any commits.</summary>
        public static Color[] Preview(string name)
        {
            // Saves Current, applies the name, takes six colours (sky top, sky bottom, Maple,
            // Electric, Text, CardFill), then applies the saved name again. Every palette field
            // briefly holds the previewed theme, so nothing should paint between these calls.
            string prior = Current;
            Apply(name);
            Color[] swatches = { NightTop, NightBottom, Maple, Electric, Text, CardFill };
            Apply(prior);
            return swatches;
        }

        private static void Dark(Color top, Color bottom, Color main, Color second)
        {
            // Mixing toward this moon white lifts a colour into a pale tint, and mixing toward
            // black darkens it. Example for vert: MapleDark = Mix((40,214,120), black, 0.22) =
            // (31,166,93).
            Color moon = Color.FromArgb(244, 243, 255);
            NightTop = top;
            NightBottom = bottom;
            Sidebar = Mix(top, bottom, 0.4f);
            Field = Mix(top, bottom, 0.55f);
            // Mix returns an opaque colour, so the card and border alphas are applied afterwards.
            CardFill = Color.FromArgb(190, Mix(bottom, second, 0.04f));
            CardBorder = Color.FromArgb(54, Mix(second, moon, 0.4f));
            Text = moon;
            Soft = Mix(Color.FromArgb(180, 186, 210), Mix(second, moon, 0.5f), 0.35f);
            Dim = Mix(Color.FromArgb(112, 118, 146), second, 0.18f);
            Maple = main;
            MapleSoft = Mix(main, moon, 0.42f);
            MapleDark = Mix(main, Color.Black, 0.22f);
            Electric = second;
            ElectricSoft = Mix(second, moon, 0.5f);
            MoonLight = Mix(Mix(second, moon, 0.5f), moon, 0.55f);
            SelectedText = top;
            AccentDark = Mix(second, Color.Black, 0.35f);
        }

        /// <summary>
        /// Only zh and ja choose a CJK face. Any other code, null included, leaves cjk null, so
        /// each ?? below falls back to the Latin face.
        /// </summary>
        public static void ApplyFonts(string lang)
        {
            // 汉字 has no Impact or Consolas - keep the face, take the system CJK font. Latin-only glyphs would fall back harder.
            string cjk = lang == "zh" ? "Microsoft YaHei UI" : (lang == "ja" ? "Yu Gothic UI" : null);
            // Display and Tag keep the same face in every language.
            Display = new Font("Impact", 34);
            Tag = new Font("Segoe Print", 13, FontStyle.Bold);
            Eyebrow = new Font(cjk ?? "Consolas", 8.5f, FontStyle.Bold);
            Body = new Font(cjk ?? "Segoe UI", 10);
            // With a CJK face the weight comes from Bold. The Latin face named here is already
            // semibold, so it stays Regular.
            BodyBold = new Font(cjk ?? "Segoe UI Semibold", 10.5f, cjk != null ? FontStyle.Bold : FontStyle.Regular);
            Small = new Font(cjk ?? "Segoe UI", 9);
            CardTitle = new Font(cjk ?? "Consolas", 8.5f, FontStyle.Bold);
            Button = new Font(cjk ?? "Consolas", 9, FontStyle.Bold);
            ButtonBig = new Font(cjk ?? "Consolas", 13, FontStyle.Bold);
            StepTitle = new Font(cjk ?? "Segoe UI Semibold", 11.5f, cjk != null ? FontStyle.Bold : FontStyle.Regular);
            Mono = new Font(cjk ?? "Consolas", 9);
        }

        /// <summary>
        /// d is the corner diameter, capped by the shorter side so opposite arcs never overlap.
        /// Example: a 100×30 rectangle with radius 20 gives d = min(40,30) = 30, so the short ends
        /// become full semicircles. At d ≤ 1 a plain rectangle is returned. The caller disposes the
        /// path.
        /// </summary>
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            if (d <= 1f) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha. a must lie between 0 and 255.
        /// </summary>
        public static Color Alpha(Color c, int a) { return Color.FromArgb(a, c); }

        public static void Smooth(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        /// <summary>Soft round glow: the gradient-radial being one of the standards' few permitted gradients, used for the celestial bodies.</summary>
        public static void Glow(Graphics g, RectangleF r, Color c)
        {
            // The path gradient runs from c at the ellipse centre to the same colour at alpha 0 on
            // the edge, so one surround colour covers the whole outline.
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(r);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    b.CenterColor = c;
                    b.SurroundColors = new[] { Color.FromArgb(0, c) };
                    g.FillPath(b, p);
                }
            }
        }

        /// <summary>Draw text one glyph at a time so every character is followed by letter-spacing (CSS letter-spacing:.04em, Impact display).</summary>
        public static float DrawSpaced(Graphics g, string text, Font font, Color color, float x, float y, float spacing)
        {
            // Returns the x just past the last glyph, with its trailing spacing included, so a
            // caller can keep drawing from there.
            using (SolidBrush b = new SolidBrush(color))
            using (StringFormat f = StringFormat.GenericTypographic)
            {
                foreach (char ch in text)
                {
                    string s = ch.ToString();
                    g.DrawString(s, font, b, x, y, f);
                    // GenericTypographic trims a lone space to almost no width, so a space
                    // advances by 0.6 × font size instead. Example: at size 34 a space advances
                    // 20.4 plus spacing.
                    x += (ch == ' ' ? font.Size * 0.6f : g.MeasureString(s, font, PointF.Empty, f).Width) + spacing;
                }
            }
            return x;
        }

        public static void DrawLeaf(Graphics g, float x, float y, float size, float angle, Color c)
        {
            // Translate, rotate and scale are combined so the unit leaf is scaled about its own
            // origin, turned by angle degrees and placed at x,y. Restore undoes all of it for
            // later drawing.
            GraphicsState st = g.Save();
            g.TranslateTransform(x, y);
            g.RotateTransform(angle);
            g.ScaleTransform(size, size);
            using (SolidBrush b = new SolidBrush(c)) g.FillPolygon(b, Leaf);
            // The pen width of 0.08 is in leaf units, so it scales with size. The stem runs from
            // the base notch at y 0.42 to 1.05, just past the unit outline.
            using (Pen p = new Pen(c, 0.08f)) g.DrawLine(p, 0f, 0.42f, 0f, 1.05f);
            g.Restore(st);
        }
    }
}
