using System.Drawing.Drawing2D;

namespace SydeVan;

// 접속기 창 — 테두리 없이 위 띠를 끌어 옮기고 가장자리를 끌어 크기를 바꾼다.
internal sealed class LauncherWindow : Form, IChrome, IBackdrop
{
    private const int Band = 52, Edge = 6;
    private const int Client = 1, Caption = 2, Left_ = 10, Right_ = 11, Top_ = 12, TopLeft = 13, TopRight = 14,
        Bottom_ = 15, BottomLeft = 16, BottomRight = 17;

    private readonly bool captureHome;
    private readonly InkButton minimize = new(Look.Caption) { Glyph = "min" };
    private readonly InkButton maximize = new(Look.Caption) { Glyph = "max" };
    private readonly InkButton close = new(Look.Close) { Glyph = "close" };
    private string? capturePath;

    public LauncherWindow(bool captureHome)
    {
        this.captureHome = captureHome;
        Text = "calvotra";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1060, 660);
        MinimumSize = new Size(860, 560);
        BackColor = Ink.Panel;
        ForeColor = Ink.Text;
        Font = Ink.Font(10.5f);
        DoubleBuffered = true;
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        maximize.Click += (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        close.Click += (_, _) => Close();
        Controls.AddRange([minimize, maximize, close]);
    }

    /// <summary>--capture-home FILE.png: the path the home is drawn into once shown.</summary>
    public void CaptureOptions(string[] args)
    {
        var index = Array.IndexOf(args, "--capture-home");
        capturePath = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int width = 46, height = 34;
        close.SetBounds(ClientSize.Width - width, 0, width, height);
        maximize.SetBounds(close.Left - width, 0, width, height);
        minimize.SetBounds(maximize.Left - width, 0, width, height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        maximize.Invalidate();
        Invalidate();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (captureHome) Capture();
    }

    // 창을 제 크기 그대로 그림 파일에 그리고 닫는다. 못 쓰면 알리고 0이 아닌 값으로 끝낸다.
    private void Capture()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(capturePath)) throw new IOException("--capture-home 뒤에 저장할 파일 경로가 필요합니다.");
            using var picture = new Bitmap(ClientSize.Width, ClientSize.Height);
            DrawToBitmap(picture, new Rectangle(Point.Empty, ClientSize));
            picture.Save(capturePath, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or System.Runtime.InteropServices.ExternalException or NotSupportedException)
        {
            Console.Error.WriteLine("화면을 저장하지 못했습니다: " + e.Message);
            Environment.ExitCode = 1;
        }
        Close();
    }

    public int HitTest(Point screen)
    {
        var at = PointToClient(screen);
        if (WindowState != FormWindowState.Maximized)
        {
            bool left = at.X < Edge, right = at.X >= ClientSize.Width - Edge;
            bool top = at.Y < Edge, bottom = at.Y >= ClientSize.Height - Edge;
            if (top) return left ? TopLeft : right ? TopRight : Top_;
            if (bottom) return left ? BottomLeft : right ? BottomRight : Bottom_;
            if (left) return Left_;
            if (right) return Right_;
        }
        return at.Y < Band ? Caption : Client;
    }

    protected override void WndProc(ref Message m)
    {
        // WM_NCHITTEST: the band drags the window and the edges resize it.
        if (m.Msg == 0x84) { m.Result = (IntPtr)HitTest(Backdrop.ScreenPoint(m.LParam)); return; }
        base.WndProc(ref m);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => PaintBackdrop(e.Graphics);

    public void PaintBackdrop(Graphics g)
    {
        var box = ClientRectangle;
        if (box.Width <= 0 || box.Height <= 0) return;
        using (var bg = new LinearGradientBrush(new Rectangle(0, -1, box.Width, box.Height + 2), Ink.Raised, Ink.Panel, 90f))
            g.FillRectangle(bg, box);
        using (var band = new SolidBrush(Ink.A(Ink.Deep, 170)))
            g.FillRectangle(band, 0, 0, box.Width, Band);
        var mark = g.Save();
        Ink.Smooth(g);
        Ink.Hairline(g, 1, box.Width - 1, Band - 1, Ink.A(Ink.Gold, 90));
        Ink.Diamond(g, new PointF(26, Band / 2f), 5.5f, Ink.Gold, false);
        Ink.Diamond(g, new PointF(26, Band / 2f), 2.2f, Ink.GoldBright, true);
        Ink.Draw(g, "calvotra 접속기", Ink.Font(13f, FontStyle.Bold), Ink.GoldLight,
            new RectangleF(44, 0, 400, Band), StringAlignment.Near, StringAlignment.Center);
        g.Restore(mark);
        using var pen = new Pen(Ink.A(Ink.Gold, 120));
        g.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
    }
}
