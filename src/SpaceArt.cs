/*
 * The painted scenery: the window background, rendered once into a bitmap that MainForm copies
 * clip by clip, and the moon drawn on the desktop viewer's dashboard thumbnail. Stars come from a
 * fixed seed, so the sky is the same at every start and for every theme.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LunaQuest
{
    static class SpaceArt
    {
        /// <summary>
        /// Night gradient, two soft glows, stars, then a darker sidebar strip of sidebarWidth with
        /// a thin Maple-to-Electric edge line on its right.
        /// </summary>
        public static Bitmap Render(Size size, int sidebarWidth)
        {
            Bitmap bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Theme.Smooth(g);
                Rectangle rect = new Rectangle(Point.Empty, bmp.Size);
                using (LinearGradientBrush sky = new LinearGradientBrush(rect, Theme.NightTop, Theme.NightBottom, 80f))
                {
                    g.FillRectangle(sky, rect);
                }
                // A warm glow low on the left and a cold one high on the right.
                Theme.Glow(g, new RectangleF(sidebarWidth - 220, size.Height - 360, 720, 560), Theme.Alpha(Theme.Maple, 38));
                Theme.Glow(g, new RectangleF(size.Width - 560, -240, 760, 540), Theme.Alpha(Theme.Electric, 44));

                Random random = new Random(20240);
                Color star = Theme.IsLight ? Theme.Soft : Theme.Text;
                for (int i = 0; i < 190; i++)
                {
                    float x = (float)random.NextDouble() * size.Width, y = (float)random.NextDouble() * size.Height;
                    float r = 0.5f + (float)random.NextDouble() * 1.1f;
                    int alpha = (Theme.IsLight ? 30 : 50) + random.Next(Theme.IsLight ? 70 : 160);
                    // About one star in twelve gets a small halo.
                    if (random.Next(12) == 0) Theme.Glow(g, new RectangleF(x - 7, y - 7, 14, 14), Theme.Alpha(Theme.ElectricSoft, alpha / 2));
                    using (SolidBrush brush = new SolidBrush(Theme.Alpha(star, alpha)))
                    {
                        g.FillEllipse(brush, x - r, y - r, r * 2, r * 2);
                    }
                }

                using (SolidBrush strip = new SolidBrush(Color.FromArgb(Theme.IsLight ? 18 : 90, Color.Black)))
                {
                    g.FillRectangle(strip, 0, 0, sidebarWidth, size.Height);
                }
                RectangleF edge = new RectangleF(sidebarWidth - 1, 0, 1, size.Height);
                using (LinearGradientBrush line = new LinearGradientBrush(new RectangleF(edge.X, 0, 1, size.Height + 1),
                    Theme.Alpha(Theme.Maple, 110), Theme.Alpha(Theme.Electric, 110), 90f))
                {
                    g.FillRectangle(line, edge);
                }
            }
            return bmp;
        }

        /// <summary>
        /// A moon disc of the given radius with a glow reaching 1.8 radii and three craters. On a
        /// light theme the pale MoonLight would vanish, so the disc takes Electric.
        /// </summary>
        public static void Moon(Graphics g, PointF centre, float radius)
        {
            Color moon = Theme.IsLight ? Theme.Electric : Theme.MoonLight;
            float glow = radius * 1.8f;
            Theme.Glow(g, new RectangleF(centre.X - glow, centre.Y - glow, glow * 2, glow * 2), Theme.Alpha(moon, 90));
            using (SolidBrush disc = new SolidBrush(moon))
            {
                g.FillEllipse(disc, centre.X - radius, centre.Y - radius, radius * 2, radius * 2);
            }
            // Crater centres and radii as fractions of the moon radius.
            float[] craters = { -0.35f, -0.2f, 0.22f, 0.3f, 0.28f, 0.16f, 0.28f, -0.4f, 0.1f };
            using (SolidBrush crater = new SolidBrush(Color.FromArgb(40, Color.Black)))
            {
                for (int i = 0; i < craters.Length; i += 3)
                {
                    float cr = craters[i + 2] * radius;
                    g.FillEllipse(crater, centre.X + craters[i] * radius - cr, centre.Y + craters[i + 1] * radius - cr, cr * 2, cr * 2);
                }
            }
        }
    }
}
