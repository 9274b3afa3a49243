/*
 * Declares native libhpdf calls for drawing lines and rectangles on a page.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Rectangle, MoveTo and LineTo only build a path. Nothing appears until Stroke paints it, using
/// the width last set by SetLineWidth.
/// </summary>
internal static class LayoutNative
{
    [DllImport("libhpdf.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_Rectangle(nint p, float x, float y, float width, float height);

    [DllImport("libhpdf.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_Stroke(nint p);

    [DllImport("libhpdf.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_SetLineWidth(nint p, float width);

    [DllImport("libhpdf.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_MoveTo(nint p, float x, float y);

    [DllImport("libhpdf.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_LineTo(nint p, float x, float y);
}
