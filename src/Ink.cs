/*
 * Draws owner-painted WinForms controls: a button with several looks, a check box, a label with an
 * optional status dot, and a borderless dialog. Each control paints its background through
 * Backdrop.Under and draws everything else with the Ink helpers. The mouse and enable overrides
 * keep the hover and down flags current and call Invalidate, so the next OnPaint picks its colours
 * from those flags. InkDialog paints its own gradient, header band and border through
 * PaintBackdrop. Its WndProc turns clicks on that band into caption hits, so the borderless window
 * can be dragged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SydeVan;

// 먹-종이 테마의 손그림 위젯.
//
// 판은 하나(팔레트·서체·종이)이고, 위젯은 제 모습 하나씩을 그린다.
internal sealed class InkButton : Button
{
    /// <summary>
    /// Chooses which Paint method OnPaint runs. Caption, Close and any other value not listed fall
    /// through to PaintCaption.
    /// </summary>
    public Look Look;
    public string Glyph = "";
    /// <summary>
    /// The number of pixels reserved on every side of the button. Only the Primary look draws a
    /// halo into that margin, and only while enabled.
    /// </summary>
    public int Glow;
    public bool OnPaper;
    /// <summary>
    /// Only the mouse overrides below set these flags, and every paint method reads them.
    /// </summary>
    private bool hover, down;

    public InkButton() : this(Look.Ghost) { }
    public InkButton(Look look)
    {
        Look = look;
        UseMnemonic = false;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        // With user painting on and Opaque off, the whole face comes from OnPaintBackground plus
        // OnPaint, so the transparent BackColor shows whatever Backdrop.Under lays down.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Opaque, false);

        // Title-bar buttons never take focus or tab stops, which also keeps the focus cue in
        // OnPaint from ever applying to them.
        if (look is Look.Caption or Look.Close) { SetStyle(ControlStyles.Selectable, false); TabStop = false; Cursor = Cursors.Default; }
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears down as well, so dragging off a pressed button drops the pressed look even
    /// though the button is still held.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only a left press shows the pressed look, but the release clears it for any button.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    /// <summary>
    /// Disabling clears both flags, so a button disabled under the mouse does not stay lit.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) hover = down = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    // 바탕은 뒤에 놓인 판을 그대로 다시 칠한다.
    protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Under(this, e.Graphics); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Ink.Smooth(g);
        // The Glow margin is taken off before any look is drawn. For example, a 200×60 button with
        // Glow 6 paints into a 188×48 rectangle at (6,6).
        var r = Rectangle.Inflate(ClientRectangle, -Glow, -Glow);

        switch (Look)
        {
            case Look.Ghost: PaintGhost(g, r); break;
            case Look.Primary: PaintPrimary(g, r); break;
            case Look.Link: PaintLink(g, r); break;
            case Look.Seal: PaintSeal(g, r); break;
            case Look.Community: PaintCommunity(g, r); break;
            default: PaintCaption(g, r); break;
        }

        // The pattern binds as Look is (Primary or Ghost or Community or Seal or Link), so caption
        // and close buttons never get a dotted focus ring.
        if (Focused && ShowFocusCues && Look is Look.Primary or Look.Ghost or Look.Community or Look.Seal or Look.Link)
        {
            // 도장·링크에는 연두 대신 남색 점선을 쓴다.
            var cue = Look is Look.Seal or Look.Link ? Ink.A(Ink.Indigo, 230) : Ink.A(Ink.Jade, 220);
            using var pen = new Pen(cue) { DashStyle = DashStyle.Dot };
            // The ring sits 3 px inside the painted face.
            using var path = Ink.Round(Ink.Line(Rectangle.Inflate(r, -3, -3)), 2);
            g.DrawPath(pen, path);
        }
    }

    // 옥쇄는 인주빛 사각에 종이빛으로 글자를 얹는다.
    void PaintSeal(Graphics g, Rectangle r)
    {
        var box = Ink.Line(r);
        // 도장은 새긴 모서리라 버튼 기본(5px)보다 좁게.
        using var path = Ink.Round(box, Math.Max(2, r.Height / 18f));
        using (var fill = new SolidBrush(!Enabled ? Color.FromArgb(176, 163, 156)
            : down ? Color.FromArgb(118, 32, 28) : hover ? Ink.SealDark : Ink.Seal))
            g.FillPath(fill, path);
        // 누르면 글자가 1px 내려앉는다.
        var printed = box;
        if (down) printed.Offset(0, 1);
        // Disabled seals keep their text almost paper-coloured over the grey fill rather than
        // switching to a muted ink.
        Ink.Draw(g, Text, Font, Enabled ? Color.FromArgb(251, 244, 234) : Color.FromArgb(240, 234, 226),
            printed, StringAlignment.Center, StringAlignment.Center);
    }

    // 링크. 호버하면 글자 아래에 밑줄이 그어진다.
    void PaintLink(Graphics g, Rectangle r)
    {
        var color = !Enabled ? Ink.A(Ink.Ink3, 180) : hover ? Ink.PaperInk : Ink.Ink2;
        Ink.Draw(g, Text, Font, color, r, StringAlignment.Center, StringAlignment.Center);
        if (hover && Enabled)
        {
            // 밑줄은 글자 판(Font.Size)에 견주어 글자 아래로 내린다.
            var width = Ink.Measure(g, Text, Font);
            var x = r.X + (r.Width - width) / 2;
            // The underline sits 0.62 of the font size below the vertical centre, rounded to a
            // whole pixel. For a height of 30 at 12 pt: 15 + 7.44 = 22.44, so the line is at y 22.
            var y = (float)Math.Round(r.Y + r.Height / 2f + Font.Size * 0.62f);
            using var pen = new Pen(Ink.A(Ink.PaperInk, 200));
            g.DrawLine(pen, x, y, x + width, y);
        }
    }

    // 커뮤니티 버튼 — 노란 카드 모양.
    void PaintCommunity(Graphics g, Rectangle r)
    {
        var box = Ink.Line(r);
        using var path = Ink.Round(box, 5);
        using var fill = new SolidBrush(down ? Color.FromArgb(214, 188, 47)
                                       : hover ? Color.FromArgb(255, 231, 105) : Color.FromArgb(244, 215, 75));
        g.FillPath(fill, path);
        Ink.Draw(g, Text, Font, Color.FromArgb(41, 31, 16), box, StringAlignment.Center, StringAlignment.Center);
    }

    // 주 행동 — 금빛 면. 뒤로 번지는 빛, 윗변의 광택, 안쪽 테두리, 큰 버튼에는 양옆 마름모.
    void PaintPrimary(Graphics g, Rectangle r)
    {
        // Every size in the primary look scales from a 64 px reference height. A 48 px face gives
        // s = 0.75 and a corner radius of 3.75.
        float s = r.Height / 64f;
        float dia = 5 * s;
        var box = Ink.Line(r);

        if (Enabled && Glow > 0)
        {
            // The halo grows the face back out by Glow, filling exactly the margin OnPaint
            // reserved.
            var halo = RectangleF.Inflate(box, Glow, Glow);
            using var haloPath = Ink.Round(halo, dia + Glow);
            using var hb = new PathGradientBrush(haloPath)
            {
                CenterColor = Ink.A(Ink.GoldBright, hover ? 120 : 42),
                SurroundColors = new[] { Ink.A(Ink.GoldBright, 0) },
                FocusScales = new PointF(box.Width / halo.Width, box.Height / halo.Height),
            };
            g.FillPath(hb, haloPath);
        }

        // 금을 칠한 면. 눌리면 색이 식는다.
        var fill = !Enabled
            ? new[] { Color.FromArgb(96, 92, 80), Color.FromArgb(79, 76, 66), Color.FromArgb(62, 60, 53) }
            : down
                ? new[] { Color.FromArgb(201, 173, 112), Color.FromArgb(182, 152, 88), Color.FromArgb(141, 113, 62) }
                : hover
                    ? new[] { Color.FromArgb(247, 228, 180), Color.FromArgb(221, 193, 134), Color.FromArgb(178, 146, 87) }
                    : new[] { Color.FromArgb(237, 214, 160), Color.FromArgb(207, 178, 118), Color.FromArgb(158, 128, 72) };

        using var path = Ink.Round(box, dia);
        // The brush rectangle is one pixel taller at each end than the path, so neither end row of
        // the fill lands on the gradient boundary.
        using (var fb = new LinearGradientBrush(RectangleF.Inflate(box, 0, 1), fill[0], fill[2], 90f)
        {
            InterpolationColors = new ColorBlend { Colors = fill, Positions = new[] { 0f, 0.52f, 1f } },
        })
            g.FillPath(fb, path);

        // 칠한 면의 윗변. 위에서 아래로 옅은 빛이 사그라든다.
        var sheen = RectangleF.Inflate(box, -1, -1);
        // The sheen is a stroke, not a fill. The white fades from top to bottom, so mostly the top
        // edge lights up.
        using (var sp = Ink.Round(sheen, dia - 1))
        using (var sb = new LinearGradientBrush(RectangleF.Inflate(sheen, 0, 1),
                   Ink.A(Color.White, Enabled && !down ? 150 : 40), Ink.A(Color.White, 0), 90f))
        using (var np = new Pen(sb))
            g.DrawPath(np, sp);

        // 안쪽 테두리.
        var inner = RectangleF.Inflate(box, -5 * s, -5 * s);
        var innerColor = Ink.A(Ink.Umber, Enabled ? 90 : 50);
        using (var hp = Ink.Round(inner, Math.Max(1, dia - 3)))
        using (var hpen = new Pen(innerColor)) g.DrawPath(hpen, hp);

        // 양옆 마름모 — 충분히 큰 버튼에만.
        if (r.Height >= 48 && r.Width >= 200)
        {
            // The diamonds sit 16·s inside the inner border on the vertical centre line. At s =
            // 0.75 they are 12 px in, with a size of 2.55.
            Ink.Diamond(g, new PointF(inner.X + 16 * s, inner.Y + inner.Height / 2), 3.4f * s, Ink.A(Ink.Umber, Enabled ? 150 : 70), true);
            Ink.Diamond(g, new PointF(inner.Right - 16 * s, inner.Y + inner.Height / 2), 3.4f * s, Ink.A(Ink.Umber, Enabled ? 150 : 70), true);
        }

        using (var edge = new Pen(Enabled ? Color.FromArgb(122, 97, 52) : Color.FromArgb(72, 69, 60)))
            g.DrawPath(edge, path);

        // Text is kept 30·s clear of each side, which leaves room for the diamonds.
        var printed = RectangleF.Inflate(box, -30 * s, 0);
        if (down) printed.Offset(0, 1);
        // A pale copy drawn one pixel lower, under the dark text, gives an embossed edge. It is
        // skipped when the button is disabled.
        if (Enabled)
            Ink.Draw(g, Text, Font, Ink.A(Color.FromArgb(255, 244, 212), 120),
                new RectangleF(printed.X, printed.Y + 1, printed.Width, printed.Height), StringAlignment.Center, StringAlignment.Center);
        Ink.Draw(g, Text, Font, Enabled ? Color.FromArgb(34, 25, 11) : Color.FromArgb(160, 155, 140),
            printed, StringAlignment.Center, StringAlignment.Center);
    }

    // 보조 행동 — 옅게 채운 면에 금빛 테두리, 금빛 글자.
    void PaintGhost(Graphics g, Rectangle r)
    {
        var box = Ink.Line(r);
        // The radius is the height over 10, with a floor of 2, so a 40 px button gets 4.
        using var path = Ink.Round(box, Math.Max(2, r.Height / 10f));
        using (var fb = new SolidBrush(down ? Ink.A(Ink.Gold, 62) : hover ? Ink.A(Ink.Gold, 34) : Ink.A(Ink.Deep, 130)))
            g.FillPath(fb, path);
        using (var pen = new Pen(!Enabled ? Ink.A(Ink.Gold, 52)
            : hover ? Ink.A(Ink.GoldBright, 235) : Ink.A(Ink.Gold, 125)))
            g.DrawPath(pen, path);
        var printed = box;
        if (down) printed.Offset(0, 1);
        Ink.Draw(g, Text, Font, !Enabled ? Ink.A(Ink.Muted, 150) : hover ? Color.FromArgb(248, 232, 192) : Ink.GoldLight,
            printed, StringAlignment.Center, StringAlignment.Center);
    }

    // 창틀 — 배경 없이 글리프만. 호버할 때만 바탕을 깐다(닫기는 빨강).
    void PaintCaption(Graphics g, Rectangle r)
    {
        bool close = Look == Look.Close;
        // Color.Empty means no hover fill at all. Close buttons use red. Other caption buttons use
        // a light wash, picked by OnPaper to suit the surface.
        var hoverBg = !hover ? Color.Empty : close
            ? (down ? Color.FromArgb(150, 30, 22) : Color.FromArgb(196, 43, 28))
            : OnPaper ? Ink.A(Ink.PaperInk, down ? 22 : 14) : Ink.A(Color.White, down ? 14 : 26);
        if (!hoverBg.IsEmpty)
            using (var fb = new SolidBrush(hoverBg)) g.FillRectangle(fb, r);
        var stroke = close && hover ? Color.White
            : OnPaper ? (hover ? Ink.PaperInk : Ink.Ink2) : (hover ? Ink.Text : Ink.Muted);

        // 글리프 선굵기와 크기는 버튼 높이에 견준다.
        float u = Math.Max(1, r.Height / 34f);           // 높이에 견준 단위
        float half = (float)Math.Round(5 * u);            // 글리프 절반 크기
        // Snapping the centre to a half pixel makes 1 px strokes fall on whole pixel rows, so they
        // stay crisp under SmoothingMode.None.
        float cx = (float)Math.Floor(r.X + r.Width / 2f) + 0.5f;
        float cy = (float)Math.Floor(r.Y + r.Height / 2f) + 0.5f;
        // 최대화된 창에서는 최대화 글리프 대신 복원 글리프.
        var glyph = Glyph is "max" && FindForm()?.WindowState == FormWindowState.Maximized ? "restore" : Glyph;
        using var pen = new Pen(stroke, (float)Math.Round(u));
        // Only the diagonal X of the close glyph is anti-aliased. The axis-aligned glyphs are
        // drawn without smoothing to keep them sharp.
        g.SmoothingMode = glyph == "close" ? SmoothingMode.AntiAlias : SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.None;
        // An unrecognised Glyph value, including the empty default, draws no glyph. Only the hover
        // fill appears.
        if (glyph == "min") g.DrawLine(pen, cx - half, cy, cx + half, cy);
        else if (glyph == "max") g.DrawRectangle(pen, cx - half, cy - half, half * 2, half * 2);
        else if (glyph == "restore")
        {
            // The restore glyph is a front square shifted down by off, plus the visible part of a
            // back square's outline, offset up and to the right.
            float off = (float)Math.Round(2 * u);
            g.DrawRectangle(pen, cx - half, cy - half + off, half * 2 - off, half * 2 - off);
            g.DrawLines(pen, new[]
            {
                new PointF(cx - half + off, cy - half + off),
                new PointF(cx - half + off, cy - half),
                new PointF(cx + half, cy - half),
                new PointF(cx + half, cy + half - off),
                new PointF(cx + half - off, cy + half - off),
            });
        }
        else if (glyph == "close")
        {
            g.DrawLine(pen, cx - half, cy - half, cx + half, cy + half);
            g.DrawLine(pen, cx - half, cy + half, cx + half, cy - half);
        }
    }
}

// 먹 글씨 — 토글. 상자 크기는 글자 크기에 견준다.
internal sealed class InkCheck : CheckBox
{
    private bool hover;

    public InkCheck()
    {
        UseMnemonic = false;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Opaque, false);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Under(this, e.Graphics); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Ink.Smooth(g);
        // The box size is 1.15 times the font size, rounded. A 9 pt font gives a 10 px box with a
        // corner radius of 2, a check stroke of max(1.6, 1.25) = 1.6 and text starting at x 17.
        int box = (int)Math.Round(Font.Size * 1.15f);
        // The box is vertically centred and sits 1 px in from the left edge.
        var rect = new Rectangle(1, (Height - box) / 2, box, box);
        var line = Ink.Line(rect);

        using var path = Ink.Round(line, box / 5f);
        if (Checked)
        {
            using var bg = new LinearGradientBrush(RectangleF.Inflate(line, 0, 1),
                Color.FromArgb(240, 219, 166), Color.FromArgb(164, 134, 77), 90f);
            g.FillPath(bg, path);
        }
        else
        {
            using var bg = new SolidBrush(Ink.A(Ink.Deep, 160));
            g.FillPath(bg, path);
        }
        using (var pen = new Pen(Checked ? Ink.GoldBright : hover ? Ink.A(Ink.GoldBright, 230) : Ink.A(Ink.Gold, 140)))
            g.DrawPath(pen, path);
        // 표시의 굵기는 상자 크기에 견준다.
        if (Checked)
            using (var mark = new Pen(Color.FromArgb(34, 25, 11), Math.Max(1.6f, box / 8f))
                   { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(mark, new[]
                {
                    new PointF(line.X + line.Width * 0.25f, line.Y + line.Height * 0.52f),
                    new PointF(line.X + line.Width * 0.44f, line.Y + line.Height * 0.71f),
                    new PointF(line.X + line.Width * 0.77f, line.Y + line.Height * 0.32f),
                });

        if (Focused && ShowFocusCues)
        {
            using var pen = new Pen(Ink.A(Ink.Jade, 220)) { DashStyle = DashStyle.Dot };
            // The focus ring is drawn 2 px outside the box, not around the whole control.
            using var path2 = Ink.Round(RectangleF.Inflate(line, 2, 2), box / 4f);
            g.DrawPath(pen, path2);
        }

        float textX = rect.Right + box * 0.6f;
        // The text rectangle starts 0.6 box widths after the box and fills the rest of the
        // control.
        Ink.Draw(g, Text, Font, !Enabled ? Ink.Muted : hover ? Color.FromArgb(248, 232, 192) : ForeColor,
            new RectangleF(textX, 0, Width - textX, Height), StringAlignment.Near, StringAlignment.Center);
    }
}

internal sealed class InkLabel : Label
{
    /// <summary>
    /// The function is invoked on every paint, so the dot colour can change without reassigning the
    /// field, though a repaint is still needed to show it. A function that returns null also draws
    /// no dot.
    /// </summary>
    public System.Func<Color?>? Dot;   // 상태 점의 색 — null이면 점 없이
    /// <summary>
    /// Text is shifted right by this many pixels. Nothing shifts it automatically when a dot is
    /// shown, so callers must set it to clear the dot.
    /// </summary>
    public int Indent;
    /// <summary>
    /// When true, text wraps and is top-aligned. Otherwise it is a single line centred vertically.
    /// </summary>
    public bool Wrap;
    public StringAlignment Align = StringAlignment.Near;

    public InkLabel()
    {
        UseMnemonic = false;     // 글자 속 &가 강조 글자로 새지 않게
        BackColor = Color.Transparent;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Under(this, e.Graphics); }

    // 상태 점과 글자를 직접 그린다.
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (AutoEllipsis)
        {
            // 기본 그리기는 버리는 1×1 비트맵에 돌린다 — 말줄임 판정만 살리고 화면에는 그리지 않는다.
            using var scratch = new Bitmap(1, 1);
            using var gs = Graphics.FromImage(scratch);
            base.OnPaint(new PaintEventArgs(gs, ClientRectangle));
        }
        Ink.Smooth(g);
        var box = ClientRectangle;

        if (Dot?.Invoke() is { } dot)
        {
            // The dot's core diameter is d, with a floor of 6. The faint halo is twice that,
            // centred at x = d so it just touches the left edge.
            float d = Math.Max(6, Font.Size * 0.5f);
            float cx = d, cy = Height / 2f;
            using (var glow = new SolidBrush(Ink.A(dot, 60))) g.FillEllipse(glow, cx - d, cy - d, d * 2, d * 2);
            using (var fill = new SolidBrush(dot)) g.FillEllipse(fill, cx - d / 2, cy - d / 2, d, d);
        }

        var text = new RectangleF(box.X + Indent, box.Y, box.Width - Indent, box.Height);
        Ink.Draw(g, Text, Font, Enabled ? ForeColor : Ink.Muted, text, Align, Wrap ? StringAlignment.Near : StringAlignment.Center, Wrap);
    }

    protected override void WndProc(ref Message m)
    {
        // The base window procedure runs only when Backdrop.Yield returns false.
        if (!Backdrop.Yield(this, ref m)) base.WndProc(ref m);
    }
}

// 테두리 없는 대화상자. 제목 띠를 끌면 창이 움직인다.
internal sealed class InkDialog : Form, IBackdrop
{
    /// <summary>
    /// The height of the title band. It is used both for painting and for deciding which clicks
    /// drag the window.
    /// </summary>
    public readonly int Header;
    readonly float scale;

    public InkDialog(string title, Size client, float s)
    {
        scale = s;
        // The header is 46 px at scale 1. For s = 1.5 it is round(69.0) = 69.
        Header = (int)Math.Round(46 * s);
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = MaximizeBox = MinimizeBox = false;
        ClientSize = client;
        BackColor = Ink.Panel;
        DoubleBuffered = true;
    }

    protected override CreateParams CreateParams
    {
        // Adds one class-style bit on top of the base window class style.
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x0002_0000; return cp; }
    }

    protected override void OnPaintBackground(PaintEventArgs e) { PaintBackdrop(e.Graphics); }

    public void PaintBackdrop(Graphics g)
    {
        var box = ClientRectangle;
        // As with the button fills, the gradient rectangle overhangs the client area by one pixel
        // at top and bottom.
        using (var bg = new LinearGradientBrush(new Rectangle(0, -1, box.Width, box.Height + 2),
                   Ink.Raised, Color.FromArgb(19, 23, 21), 90f))
            g.FillRectangle(bg, box);

        using (var band = new SolidBrush(Ink.A(Ink.Deep, 150)))
            g.FillRectangle(band, 0, 0, box.Width, Header);
        // Smoothing is turned on only for the header details. Restoring afterwards means the outer
        // border is drawn with the graphics state that was in force before.
        var mark = g.Save();
        Ink.Smooth(g);
        // The hairline runs along the bottom row of the header band, just inside the side borders.
        Ink.Hairline(g, 1, box.Width - 1, Header - 1, Ink.A(Ink.Gold, 90));
        Ink.Diamond(g, new PointF(22 * scale, Header / 2f), 4.5f * scale, Ink.Gold, false);
        Ink.Diamond(g, new PointF(22 * scale, Header / 2f), 1.8f * scale, Ink.GoldBright, true);
        // The title text starts at 36·s, to the right of the two stacked diamonds, and stops 90·s
        // short of the right edge.
        Ink.Draw(g, Text, Ink.Font(14.5f * scale, FontStyle.Bold), Ink.GoldLight,
            new RectangleF(36 * scale, 0, box.Width - 90 * scale, Header), StringAlignment.Near, StringAlignment.Center);
        g.Restore(mark);

        using var pen = new Pen(Ink.A(Ink.Gold, 120));
        g.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
    }

    // 제목 띠 안의 클릭은 캡션(HTCAPTION)으로 돌려 창을 끌게 한다.
    protected override void WndProc(ref Message m)
    {
        // The base handler runs first, so the default hit-test result is already set. Only a
        // result of 1 for a point above Header is changed to 2, which the window treats as a
        // title-bar click.
        base.WndProc(ref m);
        if (m.Msg == 0x84 && m.Result == (IntPtr)1)
            if (PointToClient(Backdrop.ScreenPoint(m.LParam)).Y < Header) m.Result = (IntPtr)2;
    }
}
