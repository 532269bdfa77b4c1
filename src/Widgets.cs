using Microsoft.Win32;

namespace SydeVan;

internal interface IChrome { int HitTest(Point screen); }

internal interface IBackdrop { void PaintBackdrop(Graphics g); }
