/*
 * Five custom-painted controls: an option picker, a stepped slider, a theme preview card, a status
 * diamond and a navigation icon button. Each keeps a little private state, such as a selected
 * index, value, hover index, drag flag or colour. Each repaints itself completely in OnPaint using
 * Theme colours and its Smooth, Alpha and Glow helpers. Mouse handlers turn the pointer position
 * into an index or a value and assign it through the public property setters. Those setters
 * invalidate and raise change events only when the stored value actually differs. When a control
 * is disabled, most of its drawing drops to opacity 110.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LunaQuest
{
    /// <summary>
    /// Horizontal row of equal segments, at most one selected, with hover highlighting and a
    /// SelectionChanged event.
    /// </summary>
    internal class Segmented : SpaceControl
    {
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Labels are stored after passing through Lang.T. The array length drives both hit-testing
        /// and layout.
        /// </summary>
        public string[] Items;
        /// <summary>
        /// -1 means nothing is selected, so no segment is drawn as selected until a click or an
        /// assignment.
        /// </summary>
        private int selected = -1;
        private int hoverIndex = -1;

        public Segmented(params string[] items)
        {
            Items = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                Items[i] = Lang.T(items[i]);
            }
            Height = 38;
            Font = Theme.Button;
        }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // Reassigning the current index does nothing, so clicking the already-selected
                // segment raises no event.
                if (selected != value)
                {
                    selected = value;
                    Invalidate();
                    if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Maps x to a segment as if the segments had no gaps. Multiplying before dividing avoids
        /// integer truncation. For example, with Width 300 and 3 items, x=150 gives 450/300 = 1.
        /// Clamping keeps x below 0 or beyond Width inside 0..Length-1.
        /// </summary>
        private int IndexAt(int x)
        {
            int index = (x * Items.Length) / Math.Max(1, Width);
            return Math.Max(0, Math.Min(Items.Length - 1, index));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int index = IndexAt(e.X);
            if (index != hoverIndex)
            {
                hoverIndex = index;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hoverIndex = -1;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only left clicks on an enabled control change the selection.
            if (Enabled && e.Button == MouseButtons.Left)
            {
                SelectedIndex = IndexAt(e.X);
            }
            base.OnMouseClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int opacity = Enabled ? 255 : 110;

            float gap = 4f;
            // Subtracts the 4px gaps, then splits the rest evenly. For example, Width 300 with 3
            // items gives (300-8)/3 = 97.33, so the segments start at 0, 101.33 and 202.67.
            float segmentWidth = (Width - gap * (Items.Length - 1)) / Items.Length;

            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int i = 0; i < Items.Length; i++)
                {
                    RectangleF segment = new RectangleF(i * (segmentWidth + gap), 0, segmentWidth, Height - 1);
                    // The selected segment is MoonLight, faded only when disabled. Other segments
                    // are Electric at alpha 80 when hovered on an enabled control, and 32
                    // otherwise.
                    Color fill = i == selected ? Theme.Alpha(Theme.MoonLight, opacity)
                        : Theme.Alpha(Theme.Electric, i == hoverIndex && Enabled ? 80 : 32);
                    using (SolidBrush brush = new SolidBrush(fill))
                    {
                        g.FillRectangle(brush, segment);
                    }
                    // Selected text uses SelectedText unfaded. Other text uses Text when hovered
                    // and Soft otherwise, both faded when disabled.
                    using (SolidBrush brush = new SolidBrush(i == selected ? Theme.SelectedText : Theme.Alpha(i == hoverIndex ? Theme.Text : Theme.Soft, opacity)))
                    {
                        g.DrawString(Items[i], Font, brush, segment, format);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Horizontal slider whose value snaps to a step grid anchored at min, with dragging and a
    /// ValueChanged event.
    /// </summary>
    internal class MoonSlider : SpaceControl
    {
        /// <summary>
        /// Width reserved for the knob. The track is inset 8px (half of this) on each side, so the
        /// knob centre stays inside the control at both ends.
        /// </summary>
        private const int Thumb = 16;

        public event EventHandler ValueChanged;
        /// <summary>
        /// These defaults are always replaced by the only constructor.
        /// </summary>
        private int min, max = 100, step = 1;
        private int val;
        private bool dragging;

        public MoonSlider(int min, int max, int step)
        {
            this.min = min;
            this.max = max;
            this.step = step;
            // Starts at min directly through the field, so no ValueChanged is raised during
            // construction.
            this.val = min;
            Height = 30;
        }

        public int Value
        {
            get { return val; }
            set
            {
                // Snaps relative to min, so the grid is min, min+step, and so on. For example, min
                // 10, step 5 and value 23 give 13/5 = 2.6, which rounds to 3, giving 25.
                // Math.Round sends exact halves to the even neighbour. Clamping happens after
                // snapping, so max is reachable even when it is off the grid.
                int quantized = (int)Math.Round((double)(value - min) / step) * step + min;
                int clamped = Math.Max(min, Math.Min(max, quantized));
                if (clamped != val)
                {
                    val = clamped;
                    Invalidate();
                    if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
                }
            }
        }

        private void SetFromX(int x)
        {
            // Inverse of the paint layout: subtracts the 8px track start and divides by the track
            // width. For example, Width 216 and x=108 give 100/200 = 0.5, which is 50 for a 0..100
            // range. The Value setter then snaps the result.
            float ratio = (x - 8f) / Math.Max(1f, Width - Thumb);
            ratio = Math.Max(0f, Math.Min(1f, ratio));
            Value = (int)Math.Round(min + ratio * (max - min));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Enabled && e.Button == MouseButtons.Left)
            {
                // Marks a drag so that OnMouseMove keeps updating the value. WinForms captures the
                // mouse on button down, so the ratio clamp handles positions outside the control.
                dragging = true;
                SetFromX(e.X);
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging) SetFromX(e.X);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Any button release ends the drag.
            dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            int opacity = Enabled ? 255 : 110;
            float cy = Height / 2f;
            // An 8px-high track centred vertically, starting at x=8 and Width-Thumb wide.
            RectangleF track = new RectangleF(8, cy - 4, Width - Thumb, 8);

            using (SolidBrush shadow = new SolidBrush(Theme.Alpha(Theme.ElectricSoft, 32)))
            {
                g.FillRectangle(shadow, track);
            }
            // The guard avoids dividing by zero when min equals max.
            float ratio = max > min ? (float)(val - min) / (max - min) : 0f;
            float tx = track.X + ratio * track.Width;
            // Skips the filled portion when it would be one pixel wide or less, such as at min.
            // The gradient is still laid out over the full track, so the colour depends on
            // position, not on fill length.
            if (tx - track.X > 1f)
            {
                using (LinearGradientBrush fill = new LinearGradientBrush(track, Theme.Alpha(Theme.Maple, opacity), Theme.Alpha(Theme.Electric, opacity), 0f))
                {
                    g.FillRectangle(fill, track.X, track.Y, tx - track.X, track.Height);
                }
            }
            if (Hover || dragging)
            {
                // A 32x32 glow centred on the knob, shown while hovered or dragging.
                Theme.Glow(g, new RectangleF(tx - Thumb, cy - Thumb, Thumb * 2, Thumb * 2), Theme.Alpha(Theme.Maple, 90));
            }
            using (SolidBrush knob = new SolidBrush(Theme.Alpha(Theme.Text, opacity)))
            {
                // A 14x18 knob centred on tx and the vertical midpoint.
                g.FillRectangle(knob, tx - 7, cy - 9, 14, 18);
            }
        }
    }

    /// <summary>
    /// Fixed-size card previewing a named theme with sample surfaces, a label, and a selection
    /// border with a tick mark.
    /// </summary>
    internal class ThemeSwatch : SpaceControl
    {
        public readonly string ThemeName;
        /// <summary>
        /// Indexes used when painting: 0 and 1 for the background gradient, 2 for the chip and
        /// accent start, 3 for the accent end, glow and moon, 4 for the label and 5 for the panel.
        /// At least six entries are needed.
        /// </summary>
        private readonly Color[] colors;
        private readonly string label;
        private bool selected;

        public ThemeSwatch(string name, string label)
        {
            ThemeName = name;
            this.label = Lang.T(label);
            this.colors = Theme.Preview(name);
            // All drawing offsets below are fixed pixel positions laid out for this 220x96 size.
            Size = new Size(220, 96);
        }

        public bool Selected
        {
            get { return selected; }
            set { if (selected != value) { selected = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // Inset by 2px and shrunk by 5 so that a 3px border stays inside the client area.
            Rectangle rect = new Rectangle(2, 2, Width - 5, Height - 5);

            using (LinearGradientBrush background = new LinearGradientBrush(rect, colors[0], colors[1], 80f))
            {
                g.FillRectangle(background, rect);
            }

            Rectangle panel = new Rectangle(rect.X + 12, rect.Y + 34, 120, 44);
            using (SolidBrush panelFill = new SolidBrush(colors[5]))
            {
                g.FillRectangle(panelFill, panel);
            }
            using (SolidBrush chip = new SolidBrush(colors[2]))
            {
                g.FillRectangle(chip, panel.X + 10, panel.Y + 12, 56, 18);
            }
            using (LinearGradientBrush accent = new LinearGradientBrush(new Rectangle(panel.X + 10, panel.Y + 36, 61, 3), colors[2], colors[3], 0f))
            {
                g.FillRectangle(accent, panel.X + 10, panel.Y + 36, 60, 3);
            }

            Theme.Glow(g, new RectangleF(rect.Right - 74, rect.Y + 18, 64, 64), Color.FromArgb(120, colors[3]));
            using (SolidBrush moon = new SolidBrush(colors[3]))
            {
                g.FillEllipse(moon, rect.Right - 52, rect.Y + 40, 20, 20);
            }
            using (SolidBrush text = new SolidBrush(colors[4]))
            {
                g.DrawString(label, Theme.BodyBold, text, rect.X + 10, rect.Y + 7);
            }

            // Precedence for the border: selected is Maple at 3px, otherwise hovered is
            // ElectricSoft, otherwise ElectricSoft at alpha 70. Non-selected borders are 1.2px.
            Color border = selected ? Theme.Maple : Hover ? Theme.ElectricSoft : Theme.Alpha(Theme.ElectricSoft, 70);
            using (Pen pen = new Pen(border, selected ? 3f : 1.2f))
            {
                g.DrawRectangle(pen, rect);
            }
            // Draws a three-point tick in the top-right corner, only when selected.
            if (selected)
            {
                using (Pen pen = new Pen(Theme.Maple, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLines(pen, new[]
                    {
                        new PointF(rect.Right - 30, rect.Y + 14),
                        new PointF(rect.Right - 23, rect.Y + 21),
                        new PointF(rect.Right - 11, rect.Y + 8)
                    });
                }
            }
        }
    }

    internal class StatusDot : SpaceControl
    {
        /// <summary>
        /// Starts with Theme.Dim until DotColor is assigned.
        /// </summary>
        private Color dot = Theme.Dim;

        public StatusDot()
        {
            Size = new Size(20, 20);
            Cursor = Cursors.Default;
        }

        public Color DotColor
        {
            get { return dot; }
            set { if (dot != value) { dot = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // A glow spanning the whole control in the dot colour at alpha 110, with a solid
            // diamond of half-diagonal 5 at the centre.
            Theme.Glow(g, new RectangleF(0, 0, Width, Height), Theme.Alpha(dot, 110));
            float cx = Width / 2f, cy = Height / 2f, r = 5f;
            using (SolidBrush brush = new SolidBrush(dot))
            {
                g.FillPolygon(brush, new[]
                {
                    new PointF(cx, cy - r),
                    new PointF(cx + r, cy),
                    new PointF(cx, cy + r),
                    new PointF(cx - r, cy)
                });
            }
        }
    }

    /// <summary>
    /// Square side-navigation button drawing a line icon chosen by key, with selected and hover
    /// states.
    /// </summary>
    internal class NavButton : SpaceControl
    {
        /// <summary>
        /// Matched against the keys in DrawIcon. Any other key draws only the background.
        /// </summary>
        public readonly string Icon;
        private bool selected;

        public NavButton(string icon, string label)
        {
            Icon = icon;
            // Stored in Text. OnPaint never draws it.
            Text = label;
            Size = new Size(52, 52);
        }

        public bool Selected
        {
            get { return selected; }
            set { if (selected != value) { selected = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            RectangleF face = new RectangleF(0, 0, Width - 1, Height - 1);
            if (selected)
            {
                using (LinearGradientBrush brush = new LinearGradientBrush(face, Theme.Maple, Theme.Electric, 45f))
                {
                    g.FillRectangle(brush, face);
                }
            }
            else if (Hover)
            {
                using (SolidBrush brush = new SolidBrush(Theme.Alpha(Theme.Electric, 70)))
                {
                    g.FillRectangle(brush, face);
                }
                using (Pen pen = new Pen(Color.FromArgb(110, Theme.ElectricSoft), 1f))
                {
                    g.DrawRectangle(pen, face.X, face.Y, face.Width, face.Height);
                }
            }

            // Icon colour is OnAccent on the selected gradient, otherwise Text when hovered and
            // Soft when idle.
            Color icon = selected ? Theme.OnAccent : (Hover ? Theme.Text : Theme.Soft);
            // Saving and restoring the state keeps the translate and scale from affecting anything
            // drawn later with this Graphics.
            GraphicsState state = g.Save();
            // Icons are drawn on a 24-unit grid and scaled to 26px. On the 52px button the offset
            // is (52-26)/2 = 13.
            float scale = 26f / 24f;
            g.TranslateTransform((Width - 26) / 2f, (Height - 26) / 2f);
            g.ScaleTransform(scale, scale);
            // The pen width is also scaled, so 1.9 units becomes about 2.06px.
            using (Pen pen = new Pen(icon, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                DrawIcon(g, pen);
            }
            g.Restore(state);
        }

        private void DrawIcon(Graphics g, Pen pen)
        {
            switch (Icon)
            {
                case "plug":
                    g.DrawLine(pen, 9, 7, 9, 3); g.DrawLine(pen, 15, 7, 15, 3);
                    using (GraphicsPath plug = new GraphicsPath())
                    {
                        // Builds the plug body: a top edge, the right side down to y=12, then a
                        // half circle of radius 5 centred at (12,12). CloseFigure joins it back to
                        // the start.
                        plug.AddLine(7, 7, 17, 7); plug.AddLine(17, 7, 17, 12); plug.AddArc(7, 7, 10, 10, 0, 180); plug.CloseFigure();
                        g.DrawPath(pen, plug);
                    }
                    g.DrawLine(pen, 12, 17, 12, 21);
                    break;
                case "sliders":
                    g.DrawLine(pen, 4, 6, 20, 6); g.DrawLine(pen, 4, 12, 14, 12); g.DrawLine(pen, 4, 18, 11, 18);
                    g.DrawEllipse(pen, 15, 12, 6, 6);
                    break;
                case "body":
                    g.DrawEllipse(pen, 9.5f, 2.5f, 5f, 5f);
                    g.DrawLine(pen, 12, 8, 12, 15);
                    g.DrawLine(pen, 6, 10.5f, 18, 10.5f);
                    g.DrawLine(pen, 12, 15, 8, 21); g.DrawLine(pen, 12, 15, 16, 21);
                    break;
                case "gear":
                {
                    g.DrawEllipse(pen, 8.5f, 8.5f, 7f, 7f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Places eight teeth at 45° steps, each running from radius 6.2 to radius
                        // 9 around the grid centre (12,12).
                        double angle = i * Math.PI / 4d;
                        float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
                        g.DrawLine(pen, 12 + dx * 6.2f, 12 + dy * 6.2f, 12 + dx * 9f, 12 + dy * 9f);
                    }
                    // The outer ring has radius 6.2, exactly where each tooth begins.
                    g.DrawEllipse(pen, 5.8f, 5.8f, 12.4f, 12.4f);
                    break;
                }
                case "book":
                    g.DrawLine(pen, 12, 7, 12, 20);
                    // The two pages mirror each other around the spine at x=12, meeting at y=7 and
                    // y=20.
                    g.DrawLines(pen, new[] { new PointF(12, 7), new PointF(9, 5), new PointF(3, 5), new PointF(3, 18), new PointF(9, 18), new PointF(12, 20) });
                    g.DrawLines(pen, new[] { new PointF(12, 7), new PointF(15, 5), new PointF(21, 5), new PointF(21, 18), new PointF(15, 18), new PointF(12, 20) });
                    break;
            }
        }
    }
}
