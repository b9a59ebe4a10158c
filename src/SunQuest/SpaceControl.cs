/*
 * A shared base tracks hover and press from mouse events and repaints on every state, enabled or
 * text change. MoonButton and ToggleSwitch paint themselves entirely from the current Theme
 * colours, so a theme change only shows after they are invalidated. Text on the base and on TLabel
 * is stored as the value Lang.T returns, so the getter gives back that value and not the string
 * that was assigned.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SunQuest
{
    /// <summary>Owner-drawn base. Default WinForms paint ignores hover/press entirely, and the design lives and dies on those states.</summary>
    internal class SpaceControl : Control
    {
        protected bool Hover, Pressed;

        public SpaceControl()
        {
            // Double-buffered user painting with a transparent BackColor lets the parent's
            // backdrop show through wherever a subclass paints nothing.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            // Font and ForeColor are copied from Theme at construction, so a later ApplyFonts call
            // doesn't reach an existing control.
            Font = Theme.Body;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears Pressed, so a press dragged off the control isn't still drawn as
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button gives the pressed look, but a release of any button clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Pressed = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        public override string Text { get { return base.Text; } set { base.Text = Lang.T(value); } }
    }

    /// <summary>Label that passes Text through the translator on assignment, so every existing UI-thread assignment becomes a translation point with no other edit.</summary>
    internal class TLabel : Label
    {
        public override string Text { get { return base.Text; } set { base.Text = Lang.T(value); } }
    }

    /// <summary>Sci-fi call-to-action: maple-red primary or electric secondary, flat corners.</summary>
    internal class MoonButton : SpaceControl
    {
        private readonly bool primary;
        private bool danger;
        public bool Danger { get { return danger; } set { if (danger == value) return; danger = value; Invalidate(); } }

        public MoonButton(string text, bool primary)
        {
            Text = text;
            this.primary = primary;
            Font = primary ? Theme.ButtonBig : Theme.Button;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // The rectangle is inset by half a pixel and shrunk by 1.5, so the 1 px and 1.5 px
            // outlines land inside the control's edges.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color bg, fg = Theme.Text;
            if (primary && !danger)
            {
                // Disabled wins over pressed, and pressed wins over hover. On hover the fill
                // becomes the Text colour and the label switches to NightTop so it stays readable.
                bg = !Enabled ? Color.FromArgb(70, Theme.Maple)
                    : Pressed ? Theme.MapleDark
                    : Hover ? Theme.Text : Theme.Maple;
                fg = (Hover && Enabled && !Pressed) ? Theme.NightTop : Theme.OnAccent;
                // The sun's aura extends outside the button and is only drawn while the cursor is away.
                if (Enabled && !Hover)
                    Theme.Glow(g, new RectangleF(-20f, -16f, Width + 40f, Height + 32f), Theme.Alpha(Theme.Maple, 40));
                using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, r);
            }
            else if (primary)
            {
                // Confirm-when-already-working / destructive replacement - maple toned outline.
                int a = !Enabled ? 20 : Pressed ? 120 : Hover ? 80 : 40;
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Maple, a))) g.FillRectangle(b, r);
                using (Pen p = new Pen(Color.FromArgb(Enabled ? 220 : 80, Theme.MapleSoft), 1.5f))
                    g.DrawRectangle(p, r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
            }
            else
            {
                // Secondary buttons use translucent Electric when idle, solid Electric on hover
                // and AccentDark when pressed. The label switches to OnAccent on those two solid
                // fills.
                bg = !Enabled ? Theme.Alpha(Theme.Electric, 18)
                    : Pressed ? Theme.AccentDark
                    : Hover ? Theme.Electric : Theme.Alpha(Theme.Electric, 56);
                if (Enabled && (Hover || Pressed)) fg = Theme.OnAccent;
                using (SolidBrush b = new SolidBrush(bg)) g.FillRectangle(b, r);
                using (Pen p = new Pen(Color.FromArgb(Enabled ? 105 : 40, Theme.ElectricSoft), 1f))
                    g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush tb = new SolidBrush(Enabled ? fg : Theme.Alpha(Theme.Text, 110)))
                g.DrawString(Text.ToUpperInvariant(), Font, tb, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    /// <summary>Maple/electric iOS toggle with the label after it.</summary>
    internal class ToggleSwitch : SpaceControl
    {
        private bool on;
        public event EventHandler CheckedChanged;

        public ToggleSwitch(string text) { Text = text; Height = 28; }

        /// <summary>
        /// Setting the same value does nothing and raises no event. A change repaints first and
        /// then raises CheckedChanged, even when the value is set from code.
        /// </summary>
        public bool Checked { get { return on; } set { if (on == value) return; on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); } }

        /// <summary>
        /// Clicks while disabled leave the state unchanged but are still passed on to the base
        /// Click handling.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // The 44×22 track is centred vertically, so at the default height of 28 it starts at y
            // 3.
            RectangleF track = new RectangleF(0.5f, (Height - 22) / 2f, 44f, 22f);
            int a = Enabled ? 255 : 110;
            if (on)
                using (LinearGradientBrush b = new LinearGradientBrush(track, Theme.Alpha(Theme.Maple, a), Theme.Alpha(Theme.Electric, a), 0f))
                    g.FillRectangle(b, track);
            else
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.ElectricSoft, Hover ? 70 : 42))) g.FillRectangle(b, track);
            using (Pen p = new Pen(Theme.Alpha(Theme.ElectricSoft, on ? 120 : 80))) g.DrawRectangle(p, track.X, track.Y, track.Width, track.Height);
            using (SolidBrush knob = new SolidBrush(Theme.Alpha(Theme.Text, a)))
                g.FillRectangle(knob, on ? track.Right - 19 : track.X + 3, track.Y + 3, 16f, 16f);
            using (StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center })
            using (SolidBrush tb = new SolidBrush(Theme.Alpha(Theme.Text, a)))
                g.DrawString(Text, Font, tb, new RectangleF(56, 0, Width - 56, Height), sf);
        }
    }
}
