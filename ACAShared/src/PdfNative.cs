/*
 * All calls work on one document handle, from HPDF_New until HPDF_Free. Pages, fonts and text
 * belong to that handle, and the finished PDF is read back as bytes instead of being written to a
 * file.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Minimal libhpdf P/Invoke over the vendored native build (app-local DLL beside the host):
/// just page create, one stock-font text show, and in-memory save/read.
/// </summary>
internal static class PdfNative
{
    private const string Lib = "libhpdf.dll";

    /// <summary>
    /// The returned handle must be released with HPDF_Free; page and font handles taken from it are
    /// invalid after that.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern nint HPDF_New(nint errorFunc, nint userData);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern void HPDF_Free(nint doc);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern nint HPDF_AddPage(nint doc);

    /// <summary>
    /// Strings are marshalled as single-byte ANSI, here and in TextOut, so characters outside that
    /// code page do not pass through unchanged.
    /// </summary>
    [DllImport(Lib, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern nint HPDF_GetFont(nint doc, string name, string encoding);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_SetWidth(nint page, float width);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_SetHeight(nint page, float height);

    /// <summary>
    /// Text output must sit between BeginText and EndText, and SetFontAndSize must be called before
    /// TextOut.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_BeginText(nint page);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_EndText(nint page);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_SetFontAndSize(nint page, nint font, float size);

    [DllImport(Lib, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_Page_TextOut(nint page, float x, float y, string text);

    /// <summary>
    /// Saving writes the whole PDF into the document's internal memory stream; GetStreamSize then
    /// gives its byte count for sizing the read buffer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_SaveToStream(nint doc);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_ResetStream(nint doc);

    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_GetStreamSize(nint doc);

    /// <summary>
    /// size carries the buffer length in and the number of bytes copied back out.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.StdCall)]
    public static extern uint HPDF_ReadFromStream(nint doc, [Out] byte[] buffer, ref uint size);
}
