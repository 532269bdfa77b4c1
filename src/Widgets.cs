using Microsoft.Win32;

namespace SydeVan;

internal interface IChrome { int HitTest(Point screen); }

internal interface IBackdrop { void PaintBackdrop(Graphics g); }

// 투명한 위젯은 제 밑의 판을 다시 칠하고, 창틀이 아닌 곳의 클릭은 창에 넘긴다.
internal static class Backdrop
{
    private const int NcHitTest = 0x84, Client = 1, Transparent = -1;

    // Paints what lies under the control: the nearest IBackdrop parent, shifted to the control.
    public static void Under(Control control, Graphics g)
    {
        var offset = Point.Empty;
        for (Control? at = control; at is not null; at = at.Parent)
        {
            if (at != control && at is IBackdrop backdrop)
            {
                var state = g.Save();
                g.TranslateTransform(-offset.X, -offset.Y);
                backdrop.PaintBackdrop(g);
                g.Restore(state);
                return;
            }
            offset.Offset(at.Left, at.Top);
        }
        g.Clear(control.Parent?.BackColor ?? Ink.Panel);
    }

    // WM_NCHITTEST over a spot the window calls its frame goes to the window, so it can be dragged
    // or resized through the control.
    public static bool Yield(Control control, ref Message m)
    {
        if (m.Msg != NcHitTest || control.FindForm() is not IChrome chrome
            || chrome.HitTest(ScreenPoint(m.LParam)) == Client) return false;
        m.Result = (IntPtr)Transparent;
        return true;
    }

    // The low and high words of an LPARAM, each a signed 16-bit coordinate.
    public static Point ScreenPoint(IntPtr lParam)
    {
        long value = lParam.ToInt64();
        return new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
    }
}
