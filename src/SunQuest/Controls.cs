/*
 * The small owner-drawn controls MainForm builds its pages from: the status light of the connection
 * rows, the segmented choice and the bitrate slider of the settings, the sidebar buttons with their
 * hover tip, and the theme tiles of the preferences. Each paints itself from the current Theme
 * colours like MoonButton and ToggleSwitch, and its text goes through Lang.T.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SunQuest
{
    /// <summary>Round status light with a soft halo, in the colour of the row's state.</summary>
    internal class StatusDot : SpaceControl
    {
        private Color dot = Theme.Dim;
        public Color DotColor { get { return dot; } set { if (dot == value) return; dot = value; Invalidate(); } }

        public StatusDot() { Size = new Size(20, 20); Cursor = Cursors.Default; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Smooth(e.Graphics);
            Theme.Glow(e.Graphics, new RectangleF(0, 0, Width, Height), Theme.Alpha(dot, 90));
            using (SolidBrush b = new SolidBrush(dot)) e.Graphics.FillEllipse(b, Width / 2f - 5, Height / 2f - 5, 10, 10);
        }
    }

    /// <summary>A row of equal segments, one of which may be selected (-1: none).</summary>
    internal class Segmented : SpaceControl
    {
        private readonly string[] labels;
        private int selected = -1, hover = -1;
        public event EventHandler SelectionChanged;

        public Segmented(string[] labels) { this.labels = Array.ConvertAll(labels, Lang.T); Height = 38; }

        /// <summary>
        /// A change repaints and raises SelectionChanged, whether it comes from a click or from
        /// code; setting the same index does nothing.
        /// </summary>
        public int SelectedIndex
        {
            get { return selected; }
            set { if (selected == value) return; selected = value; Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); }
        }

        private int IndexAt(int x) { return Math.Max(0, Math.Min(labels.Length - 1, x * labels.Length / Math.Max(1, Width))); }

        protected override void OnMouseMove(MouseEventArgs e) { int h = IndexAt(e.X); if (h != hover) { hover = h; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = -1; base.OnMouseLeave(e); }
        protected override void OnMouseClick(MouseEventArgs e) { if (e.Button == MouseButtons.Left) SelectedIndex = IndexAt(e.X); base.OnMouseClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int a = Enabled ? 255 : 110;
            float w = (Width - 1f) / labels.Length;
            using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.ElectricSoft, Enabled ? 26 : 12))) g.FillRectangle(b, 0.5f, 0.5f, Width - 1f, Height - 1f);
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (Pen line = new Pen(Theme.Alpha(Theme.ElectricSoft, Enabled ? 90 : 40)))
            {
                for (int i = 0; i < labels.Length; i++)
                {
                    RectangleF r = new RectangleF(0.5f + i * w, 0.5f, w, Height - 1f);
                    // The selected segment takes the toggle's maple-to-electric fill, the hovered
                    // one a light electric wash.
                    if (i == selected)
                        using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Alpha(Theme.Maple, a), Theme.Alpha(Theme.Electric, a), 0f))
                            g.FillRectangle(b, r);
                    else if (i == hover && Enabled)
                        using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Electric, 48))) g.FillRectangle(b, r);
                    if (i > 0) g.DrawLine(line, r.X, r.Y, r.X, r.Bottom);
                    using (SolidBrush tb = new SolidBrush(Theme.Alpha(i == selected ? Theme.OnAccent : Theme.Text, a)))
                        g.DrawString(labels[i], i == selected ? Theme.BodyBold : Font, tb, r, sf);
                }
                g.DrawRectangle(line, 0.5f, 0.5f, Width - 1f, Height - 1f);
            }
        }
    }

    /// <summary>Horizontal slider from min to max by step, moved by the mouse.</summary>
    internal class MoonSlider : SpaceControl
    {
        private readonly int min, max, step;
        private int value;
        public event EventHandler ValueChanged;

        public MoonSlider(int min, int max, int step) { this.min = min; this.max = max; this.step = step; value = min; Height = 30; }

        /// <summary>
        /// Any value is rounded to the nearest step from min, then kept between min and max: with
        /// 20–300 by 5, 152 gives 150 and 1000 gives 300. A change repaints and raises ValueChanged.
        /// </summary>
        public int Value
        {
            get { return value; }
            set
            {
                int v = min + (int)Math.Round((value - min) / (double)step, MidpointRounding.AwayFromZero) * step;
                v = Math.Max(min, Math.Min(max, v));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        // The track runs between the knob's centre at either end, 10 px inside each edge.
        private int ValueAt(int x) { return min + (int)Math.Round((x - 10) * (double)(max - min) / Math.Max(1, Width - 20)); }

        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Value = ValueAt(e.X); base.OnMouseDown(e); }
        protected override void OnMouseMove(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Value = ValueAt(e.X); base.OnMouseMove(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int a = Enabled ? 255 : 110;
            float cy = Height / 2f, x = 10 + (Width - 20) * (value - min) / (float)Math.Max(1, max - min);
            RectangleF track = new RectangleF(10, cy - 2, Width - 20, 4);
            using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.ElectricSoft, Enabled ? 50 : 24))) g.FillRectangle(b, track);
            if (x > 10)
                using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(10, track.Y, x - 9, 4), Theme.Alpha(Theme.Maple, a), Theme.Alpha(Theme.Electric, a), 0f))
                    g.FillRectangle(b, 10, track.Y, x - 10, 4);
            // The knob is a small moon with a halo while the cursor is over the control.
            if (Enabled && Hover) Theme.Glow(g, new RectangleF(x - 16, cy - 16, 32, 32), Theme.Alpha(Theme.MoonLight, 90));
            using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.MoonLight, a))) g.FillEllipse(b, x - 8, cy - 8, 16, 16);
            using (Pen p = new Pen(Theme.Alpha(Theme.Electric, a), 1.5f)) g.DrawEllipse(p, x - 8, cy - 8, 16, 16);
        }
    }

    /// <summary>Square sidebar button with a line icon; its Text is the page name shown by NavTip.</summary>
    internal class NavButton : SpaceControl
    {
        private readonly string icon;
        private bool selected;
        public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; Invalidate(); } }

        public NavButton(string icon, string text) { this.icon = icon; Text = text; Size = new Size(56, 52); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (selected || Hover)
                using (SolidBrush b = new SolidBrush(selected ? Theme.Alpha(Theme.Maple, Pressed ? 90 : 52) : Theme.Alpha(Theme.Electric, Pressed ? 60 : 30)))
                    g.FillRectangle(b, r);
            if (selected)
                using (SolidBrush b = new SolidBrush(Theme.Maple)) g.FillRectangle(b, 0, 8, 3, Height - 16);
            Color c = selected ? Theme.MapleSoft : Hover ? Theme.Text : Theme.Soft;
            // Icons are drawn on a 24 × 24 grid centred in the button.
            GraphicsState st = g.Save();
            g.TranslateTransform(Width / 2f - 12, Height / 2f - 12);
            using (Pen p = new Pen(c, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush b = new SolidBrush(c))
                DrawIcon(g, p, b);
            g.Restore(st);
        }

        private void DrawIcon(Graphics g, Pen p, Brush b)
        {
            switch (icon)
            {
                case "plug":
                    g.DrawLine(p, 9, 2, 9, 7);
                    g.DrawLine(p, 15, 2, 15, 7);
                    g.DrawRectangle(p, 6, 7, 12, 7);
                    g.DrawLine(p, 12, 14, 12, 18);
                    g.DrawBezier(p, 12, 18, 12, 22, 7, 20, 5, 23);
                    break;
                case "wifi":
                    for (int r = 5; r <= 15; r += 5) g.DrawArc(p, 12 - r, 21 - r, 2 * r, 2 * r, 225, 90);
                    g.FillEllipse(b, 10, 18.5f, 4, 4);
                    break;
                case "sliders":
                    int[] knobs = { 8, 16, 11 };
                    for (int i = 0; i < 3; i++)
                    {
                        g.DrawLine(p, 3, 5 + i * 7, 21, 5 + i * 7);
                        g.FillEllipse(b, knobs[i] - 3, 2 + i * 7, 6, 6);
                    }
                    break;
                case "body":
                    g.DrawEllipse(p, 9.5f, 1, 5, 5);
                    g.DrawLine(p, 12, 8, 12, 15);
                    g.DrawLine(p, 5, 10, 19, 10);
                    g.DrawLine(p, 12, 15, 8, 22);
                    g.DrawLine(p, 12, 15, 16, 22);
                    break;
                case "gear":
                    using (Pen tooth = new Pen(p.Color, 4f))
                        for (int i = 0; i < 8; i++)
                        {
                            double t = i * Math.PI / 4;
                            float dx = (float)Math.Cos(t), dy = (float)Math.Sin(t);
                            g.DrawLine(tooth, 12 + dx * 7, 12 + dy * 7, 12 + dx * 10.5f, 12 + dy * 10.5f);
                        }
                    g.DrawEllipse(p, 5, 5, 14, 14);
                    g.DrawEllipse(p, 9.5f, 9.5f, 5, 5);
                    break;
                case "book":
                    g.DrawPolygon(p, new[] { new PointF(12, 6), new PointF(3, 4), new PointF(3, 19), new PointF(12, 21) });
                    g.DrawPolygon(p, new[] { new PointF(12, 6), new PointF(21, 4), new PointF(21, 19), new PointF(12, 21) });
                    break;
            }
        }
    }

    /// <summary>Name of the hovered sidebar button, shown in a small panel just right of it.</summary>
    internal class NavTip : SpaceControl
    {
        public NavTip() { Visible = false; Cursor = Cursors.Default; Font = Theme.BodyBold; }

        /// <summary>Sizes the panel to the current Text and shows it to the right of c, centred on its height.</summary>
        public void ShowNext(Control c)
        {
            Size s = TextRenderer.MeasureText(Text, Font);
            Size = new Size(s.Width + 24, s.Height + 14);
            Location = new Point(c.Right + 10, c.Top + (c.Height - Height) / 2);
            Visible = true;
            BringToFront();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            using (SolidBrush b = new SolidBrush(Theme.Field)) g.FillRectangle(b, 0, 0, Width, Height);
            using (SolidBrush b = new SolidBrush(Theme.Maple)) g.FillRectangle(b, 0, 0, 3, Height);
            using (Pen p = new Pen(Theme.Alpha(Theme.Electric, 150))) g.DrawRectangle(p, 0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush tb = new SolidBrush(Theme.Text))
                g.DrawString(Text, Font, tb, new RectangleF(3, 0, Width - 3, Height), sf);
        }
    }

    /// <summary>Theme tile: a miniature of the theme's sky, sun, card and text, with its name below.</summary>
    internal class ThemeSwatch : SpaceControl
    {
        // Taken once: Preview briefly re-points the whole palette, which must not happen during a paint.
        private readonly Color[] colors;
        private bool selected;
        public string ThemeName { get; private set; }
        public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; Invalidate(); } }

        public ThemeSwatch(string name, string label)
        {
            ThemeName = name;
            Text = label;
            colors = Theme.Preview(name);
            Size = new Size(222, 96);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // colors: sky top, sky bottom, Maple, Electric, Text, CardFill.
            RectangleF sky = new RectangleF(1, 1, Width - 2, 64);
            using (LinearGradientBrush b = new LinearGradientBrush(sky, colors[0], colors[1], 90f)) g.FillRectangle(b, sky);
            Theme.Glow(g, new RectangleF(Width - 62, 4, 48, 48), Theme.Alpha(colors[2], 150));
            using (SolidBrush b = new SolidBrush(colors[2])) g.FillEllipse(b, Width - 47, 19, 18, 18);
            using (SolidBrush b = new SolidBrush(colors[5])) g.FillRectangle(b, 14, 14, 110, 38);
            using (SolidBrush b = new SolidBrush(colors[4])) g.FillRectangle(b, 24, 24, 70, 4);
            using (SolidBrush b = new SolidBrush(colors[3])) g.FillRectangle(b, 24, 36, 40, 6);
            using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center })
            using (SolidBrush tb = new SolidBrush(selected ? Theme.MapleSoft : Theme.Text))
                g.DrawString(Text, selected ? Theme.BodyBold : Font, tb, new RectangleF(8, 66, Width - 16, Height - 66), sf);
            Color edge = selected ? Theme.Maple : Theme.Alpha(Theme.ElectricSoft, Hover ? 200 : 70);
            using (Pen p = new Pen(edge, selected ? 2f : 1f)) g.DrawRectangle(p, 1, 1, Width - 2, Height - 2);
        }
    }
}
