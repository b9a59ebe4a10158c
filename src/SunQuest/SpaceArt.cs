/*
 * Paints the whole backdrop into a new bitmap that the caller owns and must dispose. Layers go sky
 * gradient, two coloured glows, a seeded star field and the sun, then the sidebar panel and its
 * seam on top. Colours are read from the current Theme fields at call time, so the bitmap must be
 * rendered again after a theme change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SunQuest
{
    /// <summary>The night sky behind everything: deep gradient, scattered stars and a sun, drawn once into a bitmap.</summary>
    internal static class SpaceArt
    {
        public static Bitmap Render(Size size, int sidebarWidth)
        {
            Bitmap bmp = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Theme.Smooth(g);
                Rectangle all = new Rectangle(Point.Empty, size);
                // An angle of 80° runs the gradient nearly top to bottom, with NightTop above.
                using (LinearGradientBrush sky = new LinearGradientBrush(all, Theme.NightTop, Theme.NightBottom, 80f))
                    g.FillRectangle(sky, all);

                // Warm maple wash low-left, electric cool pool top-right.
                Theme.Glow(g, new RectangleF(-260f, size.Height - 360f, 760f, 560f), Theme.Alpha(Theme.Maple, 34));
                Theme.Glow(g, new RectangleF(size.Width - 620f, -240f, 760f, 520f), Theme.Alpha(Theme.Electric, 38));

                // A few hundred faint stars in varied sizes and near-whites; a handful catch a maple or electric tint.
                Random rnd = new Random(7);
                for (int i = 0; i < 300; i++)
                {
                    float x = (float)rnd.NextDouble() * size.Width;
                    float y = (float)rnd.NextDouble() * size.Height;
                    // Cubing a uniform value skews diameters toward the 0.5 minimum. For example
                    // u=0.5 gives 0.5 + 0.125×2 = 0.75, and only u near 1 approaches 2.5.
                    float w = 0.5f + (float)Math.Pow(rnd.NextDouble(), 3) * 2f;
                    int a = 60 + rnd.Next(170);
                    double hue = rnd.NextDouble();
                    // About 10% of the stars take MapleSoft, 25% take ElectricSoft and the rest
                    // take Text, each with an alpha from 60 to 229.
                    Color c = hue < 0.10 ? Theme.Alpha(Theme.MapleSoft, a)
                        : (hue < 0.35 ? Theme.Alpha(Theme.ElectricSoft, a) : Theme.Alpha(Theme.Text, a));
                    using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, x - w / 2, y - w / 2, w, w);
                }

                // The sun's centre is 104 px in from the right edge and 74 px down, which places
                // it inside the electric glow drawn above.
                Sun(g, new PointF(size.Width - 104f, 74f), 40f);

                // Sidebar sits above the art; its seam gets a maple->electric gradient line and a maple haze.
                Rectangle side = new Rectangle(0, 0, sidebarWidth, size.Height);
                // The panel is drawn after the stars and sun, so its 235 alpha mostly hides them
                // under the sidebar.
                using (SolidBrush panel = new SolidBrush(Color.FromArgb(235, Theme.Sidebar)))
                    g.FillRectangle(panel, side);
                // The brush spans two pixels, but only the last sidebar column is filled. That
                // column is graded from maple at the top to electric at the bottom.
                using (LinearGradientBrush seam = new LinearGradientBrush(new Rectangle(sidebarWidth - 1, 0, 2, size.Height),
                    Theme.Maple, Theme.Electric, 90f))
                    g.FillRectangle(seam, sidebarWidth - 1, 0, 1, size.Height);
                Theme.Glow(g, new RectangleF(sidebarWidth / 2f - 34f, 8f, 68f, 68f), Theme.Alpha(Theme.Maple, 70));
            }
            return bmp;
        }

        /// <summary>12 rays alternating long (1.62 r) and short (1.45 r) around a glowing gradient disc.</summary>
        public static void Sun(Graphics g, PointF c, float r)
        {
            // The halo's radius is 2.8 r, so at r=40 it reaches 112 px from the centre.
            Theme.Glow(g, new RectangleF(c.X - r * 2.8f, c.Y - r * 2.8f, r * 5.6f, r * 5.6f), Color.FromArgb(80, 255, 170, 40));
            using (Pen rays = new Pen(Color.FromArgb(200, 255, 200, 70), Math.Max(1.5f, r * 0.12f)))
            {
                rays.StartCap = LineCap.Round;
                rays.EndCap = LineCap.Round;
                for (int i = 0; i < 12; i++)
                {
                    // The π/12 offset starts the rays at 15° and keeps any ray off the exact
                    // horizontal or vertical. Even i gets the long rays. At r=40 each ray starts
                    // at 48.8, outside the disc, and ends at 64.8 or 58. The pen is max(1.5, 4.8)
                    // = 4.8 wide.
                    double a = i * Math.PI / 6 + Math.PI / 12;
                    float ux = (float)Math.Cos(a), uy = (float)Math.Sin(a);
                    float inner = r * 1.22f, outer = r * (i % 2 == 0 ? 1.62f : 1.45f);
                    g.DrawLine(rays, c.X + ux * inner, c.Y + uy * inner, c.X + ux * outer, c.Y + uy * outer);
                }
            }
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(c.X - r, c.Y - r, 2 * r, 2 * r);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    // Moving the gradient centre up and left of the disc's centre puts the pale
                    // highlight off-centre.
                    b.CenterPoint = new PointF(c.X - r * 0.3f, c.Y - r * 0.35f);
                    b.CenterColor = Color.FromArgb(255, 252, 226);
                    b.SurroundColors = new[] { Color.FromArgb(255, 128, 20) };
                    g.FillPath(b, p);
                }
            }
        }
    }
}
