/*
 * The app's push button. Its Text is kept in French, as the code assigns it, and is translated
 * only when painted, so later assignments ("Patiente…", "Déconnecter") show in the chosen
 * language. A primary button is filled with the Maple-to-Electric accent, the others are outlined;
 * Danger turns it red for the disconnect action, and a disabled button fades to opacity 110.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LunaQuest
{
    internal class MoonButton : SpaceControl
    {
        private readonly bool primary;
        private bool danger;

        public MoonButton(string text, bool primary)
        {
            this.primary = primary;
            Text = text;
            Font = Theme.Button;
        }

        /// <summary>Red styling, used while connected, when the button disconnects.</summary>
        public bool Danger
        {
            get { return danger; }
            set { if (danger != value) { danger = value; Invalidate(); } }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int opacity = Enabled ? 255 : 110;
            bool hot = Hover && Enabled;
            RectangleF face = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Color text;
            if (danger)
            {
                using (SolidBrush fill = new SolidBrush(Theme.Alpha(Theme.Red, hot ? 110 : 60)))
                {
                    g.FillRectangle(fill, face);
                }
                using (Pen pen = new Pen(Theme.Alpha(Theme.Red, opacity), 1.2f))
                {
                    g.DrawRectangle(pen, face.X, face.Y, face.Width, face.Height);
                }
                text = Theme.Alpha(Theme.Text, opacity);
            }
            else if (primary)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(0, 0, Width + 1, Height), Theme.Alpha(Theme.Maple, opacity), Theme.Alpha(Theme.Electric, opacity), 0f))
                {
                    g.FillRectangle(fill, face);
                }
                if (hot)
                {
                    using (SolidBrush shine = new SolidBrush(Color.FromArgb(40, Color.White)))
                    {
                        g.FillRectangle(shine, face);
                    }
                }
                text = Theme.Alpha(Theme.OnAccent, opacity);
            }
            else
            {
                using (SolidBrush fill = new SolidBrush(Theme.Alpha(Theme.Electric, hot ? 70 : 26)))
                {
                    g.FillRectangle(fill, face);
                }
                using (Pen pen = new Pen(Theme.Alpha(Theme.ElectricSoft, hot ? 255 : opacity * 3 / 5), 1.2f))
                {
                    g.DrawRectangle(pen, face.X, face.Y, face.Width, face.Height);
                }
                text = Theme.Alpha(Theme.Text, opacity);
            }
            using (SolidBrush brush = new SolidBrush(text))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                g.DrawString(Lang.T(Text), Font, brush, new RectangleF(6, 0, Width - 12, Height), format);
            }
        }
    }
}
