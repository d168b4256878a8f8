/*
 * Plays a timed launch intro over the main form, then runs a step-by-step tour of it; both
 * overlays are painted entirely by hand and raise Finished only once. The intro draws a rendered
 * logo cover, sweeps a blade across it with sparks, flashes white, then splits the cover along the
 * diagonal to reveal a snapshot of the app. The tour asks the form to show each step's page and
 * snapshots it. It crossfades from the previous snapshot, dims everything but an animated
 * spotlight and places an explanation card beside it. In both overlays a 15 ms timer drives the
 * animation and auto-advance, and nothing moves until Start is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LunaQuest {
/// Un bref intro façon trailer : le coup de sabre coupe l'écran en deux et l'app se révèle.
internal class IntroOverlay : Control {
    /// <summary>
    /// Timeline in seconds since Start: from 0 to 0.55 the cover fades in from a dark veil, from
    /// 0.55 to 0.95 the blade crosses, and from 0.95 to 1.15 it fades under a white flash. From
    /// 1.15 to 1.95 the halves split apart, and then Finish runs.
    /// </summary>
    private const double LogoIn = 0.55, SlashEnd = 0.95, FlashEnd = 1.15, SplitEnd = 1.95;
    private readonly MainForm form;
    private readonly Timer timer = new Timer { Interval = 15 };
    private readonly Stopwatch clock = new Stopwatch();
    private readonly Random rnd = new Random();
    /// <summary>
    /// cover is the logo screen from RenderCover, and app is the form snapshot revealed under the
    /// split; both are owned here and released in Dispose.
    /// </summary>
    private Bitmap cover;
    private Bitmap app;
    private bool done;
    private readonly List<Spark> sparks = new List<Spark>();
    public event EventHandler Finished;

    public IntroOverlay(MainForm form) {
        this.form = form;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        timer.Tick += delegate { Step(); };
    }

    /// <summary>
    /// Renders the cover at the form's current client size and starts the clock that every phase is
    /// measured from.
    /// </summary>
    public void Start() {
        cover = RenderCover(form.ClientSize);
        clock.Start();
        timer.Start();
    }

    /// <summary>
    /// A click anywhere skips the rest of the intro.
    /// </summary>
    protected override void OnClick(EventArgs e) { Finish(); base.OnClick(e); }

    /// <summary>
    /// done makes Finish run only once, whether a click or the timer passing SplitEnd reaches it.
    /// </summary>
    private void Finish() {
        if (done) return;
        done = true;
        timer.Stop();
        if (Finished != null) Finished(this, EventArgs.Empty);
    }

    private double T { get { return clock.Elapsed.TotalSeconds; } }

    private void Step() {
        double t = T;
        // The app snapshot is taken once, at 1.05 s, 0.1 s before the split begins, so it exists
        // when OnPaint first needs it; until then OnPaint stays on the cover branch.
        if (app == null && t >= FlashEnd - 0.1) app = form.SnapshotClient();
        // While the blade moves, each tick releases six sparks from its head at random angles,
        // with speeds from 2 to 11 px per tick.
        if (t >= LogoIn && t < SlashEnd) {
            PointF p = Along((t - LogoIn) / (SlashEnd - LogoIn));
            for (int i = 0; i < 6; i++) {
                double a = rnd.NextDouble() * Math.PI * 2;
                float sp = 2f + (float)rnd.NextDouble() * 9f;
                sparks.Add(new Spark { P = p, V = new PointF((float)Math.Cos(a) * sp, (float)Math.Sin(a) * sp), Life = 1f });
            }
        }
        // Walks backwards so RemoveAt does not skip the next spark; Spark is a class, so changing
        // s updates the list entry.
        for (int i = sparks.Count - 1; i >= 0; i--) {
            Spark s = sparks[i];
            s.P = new PointF(s.P.X + s.V.X, s.P.Y + s.V.Y);
            // Each tick keeps 93% of the speed and adds 0.25 px of downward pull; life drops by
            // 0.045 per tick, so a spark lasts 23 ticks.
            s.V = new PointF(s.V.X * 0.93f, s.V.Y * 0.93f + 0.25f);
            s.Life -= 0.045f;
            if (s.Life <= 0) sparks.RemoveAt(i);
        }
        if (t >= SplitEnd) { Finish(); return; }
        Invalidate();
    }

    // Le coup de sabre part du coin haut-gauche et file en diagonale.
    private PointF Along(double t) {
        // t from 0 to 1 runs from 8% beyond one corner to 8% beyond the other: with w=1000, t=0
        // gives x=-80, t=0.5 gives 500 and t=1 gives 1080, so the cut starts and ends off screen.
        float w = Width, h = Height;
        return new PointF((float)(-0.08 * w + t * 1.16 * w), (float)(-0.08 * h + t * 1.16 * h));
    }

    /// <summary>
    /// Cubic ease-in clamped to 0..1: halfway through the split, the halves have moved only 12.5%
    /// of their final distance.
    /// </summary>
    private static double Ease(double t) {
        t = Math.Max(0, Math.Min(1, t));
        return t * t * t;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Theme.Smooth(g);
        double t = T;
        float W = Width, H = Height;
        Color blade = Theme.Maple;

        if (t < FlashEnd || app == null) {
            g.DrawImage(cover, 0, 0);
            // The veil alpha falls linearly from 255 at t=0 to 0 at LogoIn; at t=0.275 it is 127.
            if (t < LogoIn) {
                using (SolidBrush veil = new SolidBrush(Color.FromArgb((int)(255 * (1 - t / LogoIn)), Theme.NightTop)))
                    g.FillRectangle(veil, 0, 0, W, H);
            }
            if (t >= LogoIn && t < FlashEnd) {
                // The trail covers 45% of the path, with its tail clamped at the start; pt stays
                // at 1 while the blade fades.
                double pt = Math.Min(1, (t - LogoIn) / (SlashEnd - LogoIn));
                PointF head = Along(pt), tail = Along(Math.Max(0, pt - 0.45));
                if (t >= SlashEnd) tail = Along(0); // le trait reste déployé en s'évanouissant
                // The fade multiplier is 1 while the blade cuts, then falls to 0 over the 0.2 s
                // before FlashEnd.
                float fade = t < SlashEnd ? 1f : (float)(1 - (t - SlashEnd) / (FlashEnd - SlashEnd));
                DrawBlade(g, tail, head, blade, fade);
            }
            foreach (Spark s in sparks) {
                using (SolidBrush b = new SolidBrush(Color.FromArgb((int)(255 * Math.Max(0, s.Life)), Color.White)))
                    g.FillEllipse(b, s.P.X - 1.6f, s.P.Y - 1.6f, 3.2f, 3.2f);
            }
            // The white flash starts at alpha 110 when the cut completes and is gone by FlashEnd.
            if (t >= SlashEnd && t < FlashEnd) {
                int a = (int)(110 * (1 - (t - SlashEnd) / (FlashEnd - SlashEnd)));
                using (SolidBrush b = new SolidBrush(Color.FromArgb(a, Color.White))) g.FillRectangle(b, 0, 0, W, H);
            }
            return;
        }

        // La révélation : les deux moitiés se décollent dans des sens opposés.
        g.DrawImage(app, 0, 0);
        // (H, -W) divided by the diagonal length is the unit normal to the cut from (0,0) to
        // (W,H); the upper half moves along it and the lower half against it, up to 75% of the
        // diagonal. For W=1000, H=750 the diagonal is 1250 and the normal (0.6, -0.8), so the
        // final offset is 937.5 and the upper half ends shifted by (+562.5, -750).
        double sep = Ease((t - FlashEnd) / (SplitEnd - FlashEnd));
        float diagonal = (float)(Math.Sqrt(W * W + H * H));
        float nx = H / diagonal, ny = -W / diagonal;
        float off = (float)(sep * diagonal * 0.75);
        // The two triangles lie on either side of the diagonal and share it as an edge.
        PointF[] upper = { new PointF(0, 0), new PointF(W, 0), new PointF(W, H) };
        PointF[] lower = { new PointF(0, 0), new PointF(0, H), new PointF(W, H) };
        DrawHalf(g, upper, nx * off, ny * off, blade);
        DrawHalf(g, lower, -nx * off, -ny * off, blade);
    }

    /// <summary>
    /// The clip and the edge line are set after TranslateTransform, so each cover piece and its
    /// glowing edge move together; Restore undoes both the transform and the clip before the other
    /// half is drawn.
    /// </summary>
    private void DrawHalf(Graphics g, PointF[] tri, float dx, float dy, Color blade) {
        GraphicsState s = g.Save();
        g.TranslateTransform(dx, dy);
        using (GraphicsPath clip = new GraphicsPath()) {
            clip.AddPolygon(tri);
            g.SetClip(clip);
            g.DrawImage(cover, 0, 0);
            g.ResetClip();
        }
        using (Pen glow = new Pen(Color.FromArgb(110, blade), 9f))
            g.DrawLine(glow, 0, 0, Width, Height);
        using (Pen core = new Pen(Color.FromArgb(230, Color.White), 2f))
            g.DrawLine(core, 0, 0, Width, Height);
        g.Restore(s);
    }

    /// <summary>
    /// Three wide translucent strokes build the glow, a 4.5 px white core goes on top, and a glow
    /// marks the head at b; every alpha is scaled by fade.
    /// </summary>
    private static void DrawBlade(Graphics g, PointF a, PointF b, Color color, float fade) {
        foreach (var layer in new[] { new { W = 46f, A = 40 }, new { W = 26f, A = 80 }, new { W = 13f, A = 170 } }) {
            using (Pen p = new Pen(Color.FromArgb((int)(layer.A * fade), color), layer.W) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(p, a, b);
        }
        using (Pen core = new Pen(Color.FromArgb((int)(255 * fade), Color.White), 4.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(core, a, b);
        Theme.Glow(g, new RectangleF(b.X - 40, b.Y - 40, 80, 80), Color.FromArgb((int)(200 * fade), Color.White));
    }

    private static Bitmap RenderCover(Size size) {
        // Max(1, ...) keeps the Bitmap constructor and the background brush valid when the client
        // area has zero size.
        Bitmap bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using (Graphics g = Graphics.FromImage(bmp)) {
            Theme.Smooth(g);
            Rectangle rect = new Rectangle(Point.Empty, bmp.Size);
            using (LinearGradientBrush bg = new LinearGradientBrush(rect, Theme.NightTop, Theme.NightBottom, 80f))
                g.FillRectangle(bg, rect);
            Theme.Glow(g, new RectangleF(-200, size.Height - 380, 700, 560), Theme.Alpha(Theme.Maple, 40));
            Theme.Glow(g, new RectangleF(size.Width - 560, -220, 720, 520), Theme.Alpha(Theme.Electric, 46));
            // The fixed seed puts the 220 stars in the same places on every run; cubing the random
            // value makes small dots common, with diameters from 0.6 to 2.8 px.
            Random r = new Random(11);
            for (int i = 0; i < 220; i++) {
                float x = (float)r.NextDouble() * size.Width, y = (float)r.NextDouble() * size.Height;
                float d = (float)(0.6 + Math.Pow(r.NextDouble(), 3) * 2.2);
                using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.IsLight ? Theme.Soft : Theme.Text, 60 + r.Next(150))))
                    g.FillEllipse(b, x, y, d, d);
            }
            using (Font big = new Font("Impact", 76, GraphicsUnit.Pixel))
            using (Font sign = new Font("Segoe Print", 20, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat fmt = StringFormat.GenericTypographic) {
                SizeF s1 = g.MeasureString("LUNA", big, PointF.Empty, fmt);
                SizeF s2 = g.MeasureString("QUEST", big, PointF.Empty, fmt);
                // Both words are measured and set side by side; the pair is centered horizontally
                // and raised 10 px above the vertical middle.
                float x = (size.Width - s1.Width - s2.Width) / 2f, y = size.Height / 2f - s1.Height / 2f - 10;
                Theme.Glow(g, new RectangleF(x - 60, y - 50, s1.Width + s2.Width + 120, s1.Height + 100), Theme.Alpha(Theme.Maple, 50));
                using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString("LUNA", big, b, x, y, fmt);
                using (SolidBrush b = new SolidBrush(Theme.Maple)) g.DrawString("QUEST", big, b, x + s1.Width, y, fmt);
                // The signature goes just after the words, rotated 12 degrees; Save and Restore
                // keep the rotation from affecting later drawing.
                GraphicsState st = g.Save();
                g.TranslateTransform(x + s1.Width + s2.Width + 8, y - 10);
                g.RotateTransform(12);
                using (SolidBrush b = new SolidBrush(Theme.Maple)) g.DrawString("by QM", sign, b, 0, 0);
                g.Restore(st);
            }
        }
        return bmp;
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            timer.Dispose();
            if (cover != null) cover.Dispose();
            if (app != null) app.Dispose();
        }
        base.Dispose(disposing);
    }

    private class Spark { public PointF P, V; public float Life; }
}

/// Une cible + ce qu'on doit montrer pour l'atteindre.
internal class TourStep {
    public int Page;          // -1 : rester sur la page courante
    public Rectangle Area;    // empty → le guide se centre sur la fenêtre
    public string Title, Text;
    public TourStep(int page, Rectangle area, string title, string text) { Page = page; Area = area; Title = title; Text = text; }
}

/// Le guide : une vraie capture de la fenêtre sert d'arrière-plan, un voile noir laisse
/// la cible découpée dans le verre, et une aquabox glisse jusqu'à côté.
internal class TutorialOverlay : Control {
    /// <summary>
    /// Each step advances on its own after 6.5 s unless the user moves on first.
    /// </summary>
    private const double StepSeconds = 6.5;
    private readonly MainForm form;
    private readonly List<TourStep> steps;
    private readonly Timer timer = new Timer { Interval = 15 };
    private readonly Stopwatch stepClock = new Stopwatch();
    /// <summary>
    /// shot is the current step's snapshot and previous is the one it crossfades from, while fade
    /// goes from 0 to 1 over that crossfade.
    /// </summary>
    private Bitmap shot, previous;
    /// <summary>
    /// Stays at -1 until Start; Tick and OnPaint do nothing while it is negative.
    /// </summary>
    private int index = -1;
    /// <summary>
    /// spot is the highlight drawn now, sliding from spotFrom toward the step's target; bubble and
    /// the button rectangles are recomputed on every paint and used for hit testing.
    /// </summary>
    private RectangleF spot, spotFrom, bubble;
    private RectangleF skipButton, nextButton;
    private float fade = 1f;
    private bool done;
    public event EventHandler Finished;

    public TutorialOverlay(MainForm form, List<TourStep> steps) {
        this.form = form;
        this.steps = steps;
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        timer.Tick += delegate { Tick(); };
    }

    /// <summary>
    /// Focus is needed for Escape, Space, Return and the arrow keys to reach OnKeyDown.
    /// </summary>
    public void Start() { Go(0); timer.Start(); Focus(); }

    private void Go(int i) {
        // Moving past the last step ends the tour.
        if (i >= steps.Count) { Finish(); return; }
        index = i;
        form.ShowPageForTour(steps[i].Page);
        // Only two snapshots are kept: the one from two steps back is released, and the current
        // one becomes previous.
        if (previous != null) previous.Dispose();
        previous = shot;
        shot = form.SnapshotClient();
        // The first step has nothing to fade from, so it appears at full opacity.
        fade = previous == null ? 1f : 0f;
        // Before any step, spot is empty, so the first step starts on its target instead of
        // sliding in.
        spotFrom = spot.IsEmpty ? Target(steps[i]) : spot;
        stepClock.Restart();
        Invalidate();
    }

    private RectangleF Target(TourStep s) {
        // An empty Area becomes a zero-size point at the center, which OnPaint reads as centered
        // mode.
        if (s.Area.IsEmpty) return new RectangleF(Width / 2f, Height / 2f, 0, 0);
        // Adds a 6 px margin on every side: an area of (50, 60, 100, 40) gives a spot of (44, 54,
        // 112, 52).
        return new RectangleF(s.Area.X - 6, s.Area.Y - 6, s.Area.Width + 12, s.Area.Height + 12);
    }

    private void Finish() {
        if (done) return;
        done = true;
        timer.Stop();
        if (Finished != null) Finished(this, EventArgs.Empty);
    }

    private void Tick() {
        if (done || index < 0) return;
        RectangleF target = Target(steps[index]);
        // Cubic ease-out over 0.45 s: at 0.225 s the raw 0.5 becomes 0.875, so the spot covers
        // most of the distance early and then settles.
        float t = (float)Math.Min(1, stepClock.Elapsed.TotalSeconds / 0.45);
        t = 1 - (1 - t) * (1 - t) * (1 - t);
        spot = new RectangleF(spotFrom.X + (target.X - spotFrom.X) * t,
            spotFrom.Y + (target.Y - spotFrom.Y) * t,
            spotFrom.Width + (target.Width - spotFrom.Width) * t,
            spotFrom.Height + (target.Height - spotFrom.Height) * t);
        // At 0.08 per tick, the crossfade completes in 13 ticks.
        fade = Math.Min(1, fade + 0.08f);
        if (stepClock.Elapsed.TotalSeconds >= StepSeconds) { Go(index + 1); return; }
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        // Any click outside Skip advances, not only a click on the Next button; Skip is located
        // from the last paint.
        if (skipButton.Contains(e.Location)) Finish();
        else Go(index + 1);
        base.OnMouseClick(e);
    }

    /// <summary>
    /// Claiming every key as input stops the arrows and Return from being used for focus navigation
    /// before OnKeyDown sees them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) { return true; }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) Finish();
        else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) Go(index + 1);
        else if (e.KeyCode == Keys.Left && index > 0) Go(index - 1);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        Theme.Smooth(g);
        if (index < 0 || shot == null) return;
        TourStep step = steps[index];

        // For the crossfade, previous is drawn opaque, then shot goes on top with its alpha
        // multiplied by fade through Matrix33.
        if (previous != null && fade < 1f) g.DrawImage(previous, 0, 0);
        if (fade >= 1f || previous == null) {
            g.DrawImage(shot, 0, 0);
        } else {
            using (ImageAttributes ia = new ImageAttributes()) {
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = fade });
                g.DrawImage(shot, new Rectangle(0, 0, shot.Width, shot.Height), 0, 0, shot.Width, shot.Height, GraphicsUnit.Pixel, ia);
            }
        }

        // A spot under 2 px wide is the centered case: no hole, no ring and a darker veil.
        bool centered = spot.Width < 2;
        // The veil covers the whole client area except the rounded spot, which leaves the target
        // at full brightness.
        using (Region veil = new Region(ClientRectangle)) {
            if (!centered) using (GraphicsPath hole = Theme.Round(spot, 10)) veil.Exclude(hole);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(centered ? 200 : 178, 0, 0, 0))) g.FillRegion(b, veil);
        }
        if (!centered) {
            Theme.Glow(g, RectangleF.Inflate(spot, 30, 30), Theme.Alpha(Theme.Maple, 30));
            using (GraphicsPath ring = Theme.Round(spot, 10))
            using (LinearGradientBrush b = new LinearGradientBrush(RectangleF.Inflate(spot, 2, 2), Theme.Maple, Theme.Electric, 45f))
            using (Pen p = new Pen(b, 3)) g.DrawPath(p, ring);
        }
        PaintBubble(g, step, centered);
    }

    private void PaintBubble(Graphics g, TourStep step, bool centered) {
        string title = Lang.T(step.Title);
        string text = Lang.T(step.Text);
        // The card is 420 px wide with its text wrapped at 380 px; its height is 98 px of header,
        // then the text, then 52 px for the buttons.
        float textHeight = g.MeasureString(text, Theme.Body, 380).Height;
        float h = 98f + textHeight + 52;

        float x, y;
        if (centered) {
            x = (Width - 420f) / 2f; y = (Height - h) / 2f;
        } else {
            // The card is tried to the right of the spot, then to the left, then below, else
            // above. The result is clamped to stay 10 px inside the edges and at least 90 px from
            // the left.
            if (spot.Right + 20 + 420 <= Width - 10) { x = spot.Right + 20; y = spot.Y; }
            else if (spot.X - 20 - 420 >= 90) { x = spot.X - 20 - 420; y = spot.Y; }
            else if (spot.Bottom + 20 + h <= Height - 10) { x = spot.X; y = spot.Bottom + 20; }
            else { x = spot.X; y = spot.Y - 20 - h; }
            x = Math.Max(90, Math.Min(Width - 420f - 10, x));
            y = Math.Max(10, Math.Min(Height - h - 10, y));
        }
        bubble = new RectangleF(x, y, 420, h);
        using (GraphicsPath card = Theme.Round(bubble, 12)) {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(245, Theme.NightBottom))) g.FillPath(b, card);
            using (Pen p = new Pen(Theme.Alpha(Theme.ElectricSoft, 160), 1.5f)) g.DrawPath(p, card);
        }

        Theme.DrawSpaced(g, (index + 1) + " / " + steps.Count, Theme.CardTitle, Theme.MapleSoft, x + 20, y + 18, 2f);
        using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(x + 20, y + 38, 47, 2), Theme.Maple, Theme.Electric, 0f))
            g.FillRectangle(b, x + 20, y + 38, 46, 2);
        using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString(title, Theme.StepTitle, b, x + 20, y + 50);
        using (SolidBrush b = new SolidBrush(Theme.Soft)) g.DrawString(text, Theme.Body, b, new RectangleF(x + 20, y + 84, 380, textHeight + 4));

        // Stored for OnMouseClick, which tests against the last painted position.
        skipButton = new RectangleF(x + 20, y + h - 50, 120, 34);
        nextButton = new RectangleF(x + 420 - 160, y + h - 50, 140, 34);
        using (SolidBrush b = new SolidBrush(Theme.Alpha(Theme.Electric, 56))) g.FillRectangle(b, skipButton);
        using (Pen p = new Pen(Theme.Alpha(Theme.ElectricSoft, 105))) g.DrawRectangle(p, skipButton.X, skipButton.Y, skipButton.Width, skipButton.Height);
        using (SolidBrush b = new SolidBrush(Theme.Maple)) g.FillRectangle(b, nextButton);
        using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (SolidBrush b = new SolidBrush(Theme.Text)) g.DrawString(Lang.T("Passer").ToUpperInvariant(), Theme.Button, b, skipButton, fmt);
        // The last step's button gets its own label, because advancing from it ends the tour.
        string next = index == steps.Count - 1 ? Lang.T("C'est parti !") : Lang.T("Suivant") + " ›";
        using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (SolidBrush b = new SolidBrush(Theme.OnAccent)) g.DrawString(next.ToUpperInvariant(), Theme.Button, b, nextButton, fmt);

        // la progression de la carte
        float progress = (float)Math.Min(1.0, stepClock.Elapsed.TotalSeconds / StepSeconds);
        // The bar fills its 396 px track in proportion to the time elapsed toward the 6.5 s
        // auto-advance.
        using (SolidBrush track = new SolidBrush(Theme.Alpha(Theme.Electric, 60))) g.FillRectangle(track, x + 12, y + h - 6, 396, 3);
        using (SolidBrush b = new SolidBrush(Theme.Maple)) g.FillRectangle(b, x + 12, y + h - 6, 396 * progress, 3);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            timer.Dispose();
            if (shot != null) shot.Dispose();
            if (previous != null) previous.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
