/*
 * Picks the instruction image and its placement box for a form's back page.
 */
namespace ACAShared;

// Official instruction back pages (1095-C has two back pages).
internal static class AcaInstructionLayout
{
    /// <summary>
    /// Example: 1095-C page 2 in a mailing packet gives 1095-C_instructions2.png at y 212 with
    /// height 720. Forms other than 1095-C always get height 443.03278.
    /// </summary>
    internal static (string File, float X, float Y, float Width, float Height) Placement(string form, bool mailing, int templatePage)
    {
        bool page2 = form == "1095-C" && templatePage == 2;
        return (
            page2 ? "1095-C_instructions2.png" : $"{form}_instructions.png",
            24f,
            mailing ? 212f : 36f,
            564f,
            form == "1095-C" ? (page2 ? 720f : 550f) : 443.03278f);
    }
}
