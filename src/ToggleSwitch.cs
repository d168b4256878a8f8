/*
 * An on/off switch followed by its label: a pill track with a round knob, filled with the accent
 * gradient when on. A click toggles it when enabled; CheckedChanged fires only when the value
 * really changes, whether by click or by assignment.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LunaQuest
{
    internal class ToggleSwitch : SpaceControl
    {
        public event EventHandler CheckedChanged;
        /// <summary>Already translated.</summary>
        private readonly string label;
        private bool isChecked;

        public ToggleSwitch(string label)
        {
            this.label = Lang.T(label);
            Font = Theme.Body;
            Height = 28;
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    Invalidate();
                    if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
                }
            }
        }

        protected override void OnClick(EventArgs e)
        {
            if (Enabled) Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int opacity = Enabled ? 255 : 110;
            float cy = Height / 2f;
            // A 40x20 track at the left edge, the 14px knob 3px inside either end.
            RectangleF track = new RectangleF(1, cy - 10, 40, 20);
            using (GraphicsPath pill = Theme.Round(track, 10))
            {
                if (isChecked)
                {
                    using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(track.X, track.Y, track.Width + 1, track.Height), Theme.Alpha(Theme.Maple, opacity), Theme.Alpha(Theme.Electric, opacity), 0f))
                    {
                        g.FillPath(fill, pill);
                    }
                }
                else
                {
                    using (SolidBrush fill = new SolidBrush(Theme.Alpha(Theme.Electric, Hover && Enabled ? 70 : 34)))
                    {
                        g.FillPath(fill, pill);
                    }
                    using (Pen pen = new Pen(Theme.Alpha(Theme.ElectricSoft, opacity / 2), 1f))
                    {
                        g.DrawPath(pen, pill);
                    }
                }
            }
            float knobX = isChecked ? track.Right - 17 : track.X + 3;
            using (SolidBrush knob = new SolidBrush(Theme.Alpha(Theme.Text, opacity)))
            {
                g.FillEllipse(knob, knobX, cy - 7, 14, 14);
            }
            using (SolidBrush text = new SolidBrush(Theme.Alpha(isChecked || Hover ? Theme.Text : Theme.Soft, opacity)))
            using (StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(label, Font, text, new RectangleF(52, 0, Width - 52, Height), format);
            }
        }
    }
}
