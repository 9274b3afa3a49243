/*
 * Previews and prints a print job: one form type, a tax year, a duplex choice and its records.
 * Every record gets the page slots of AcaSheetPlan, each drawn by DuplexMailingPrint.DrawProofPage
 * on the 612 x 792 design page, scaled and centred into the printer's margins after the paper
 * offset of its face. Printing reserves the job's recipients in the annual usage first, so an
 * unregistered or exhausted licence stops it before a printer is chosen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ACAShared;

namespace ACALightweightHost;

internal static class FormProofPrinter
{
    internal const string Contract = "aca-print-job-v1";
    private const float DesignWidth = 612;
    private const float DesignHeight = 792;

    private static bool Duplex(JsonElement job) => AcaFormFields.Get(job, "duplex").ValueKind == JsonValueKind.True;

    /// <summary>
    /// Every record must be of the job's own form type: usage is reserved by that type, so a 1094
    /// job cannot carry 1095 recipients past it.
    /// </summary>
    private static (JsonElement Record, AcaPageSlot Slot, int Index)[] Pages(JsonElement job)
    {
        if (AcaFormFields.Str(job, "contract", 100) != Contract)
            throw new InvalidDataException("Incorrect print job version.");
        var type = AcaFormFields.Str(job, "recordType", 100);
        var records = AcaFormFields.Get(job, "records");
        if (records.ValueKind != JsonValueKind.Array || records.GetArrayLength() == 0 ||
            records.EnumerateArray().Any(record => AcaFormFields.Str(record, "recordType", 100) != type))
            throw new InvalidDataException("A print job needs one or more records of its own form type.");
        var duplex = Duplex(job);
        return records.EnumerateArray()
            .SelectMany(record => AcaSheetPlan.Build(record, duplex).Select((slot, index) => (record, slot, index)))
            .ToArray();
    }

    internal static PrintDocument CreateDocument(JsonElement job)
    {
        var pages = Pages(job);
        var duplex = Duplex(job);
        var document = new PrintDocument { DocumentName = "LANRERIA ACA " + AcaFormFields.Str(job, "recordType", 100) + " Print Job", OriginAtMargins = false };
        document.DefaultPageSettings.Landscape = false;
        document.DefaultPageSettings.Margins = new Margins(20, 20, 20, 20);
        foreach (PaperSize size in document.PrinterSettings.PaperSizes)
            if (size.Kind == PaperKind.Letter) { document.DefaultPageSettings.PaperSize = size; break; }
        var ordinal = 0;
        document.BeginPrint += (_, _) => ordinal = 0;
        document.PrintPage += (_, e) =>
        {
            var (record, slot, index) = pages[ordinal++];
            Graphics g = e.Graphics ?? throw new InvalidOperationException("No printer graphics context.");
            var state = g.Save();
            try
            {
                var scale = Math.Min(e.MarginBounds.Width / DesignWidth, e.MarginBounds.Height / DesignHeight);
                g.TranslateTransform(e.MarginBounds.Left + (e.MarginBounds.Width - DesignWidth * scale) / 2,
                    e.MarginBounds.Top + (e.MarginBounds.Height - DesignHeight * scale) / 2);
                g.ScaleTransform(scale, scale);
                PrintAlignment.Apply(g, slot.Kind);
                DuplexMailingPrint.DrawProofPage(g, record, index, duplex);
            }
            finally { g.Restore(state); }
            e.HasMorePages = ordinal < pages.Length;
        };
        return document;
    }

    internal static void Preview(IWin32Window owner, JsonElement job)
    {
        var count = Pages(job).Length;
        using var document = CreateDocument(job);
        using var window = new Form { Width = 1000, Height = 780, Text = "ACA PRINT PREVIEW - " + AcaFormFields.Str(job, "recordType", 100), StartPosition = FormStartPosition.CenterParent };
        using var control = new PrintPreviewControl { Document = document, Dock = DockStyle.Fill, AutoZoom = true, UseAntiAlias = true };
        var nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8) };
        var previous = new Button { Text = "Previous page", Width = 110 }; previous.Click += (_, _) => control.StartPage = Math.Max(0, control.StartPage - 1);
        var next = new Button { Text = "Next page", Width = 110 }; next.Click += (_, _) => control.StartPage = Math.Min(count - 1, control.StartPage + 1);
        var print = new Button { Text = "Print...", Width = 110 };
        print.Click += (_, _) =>
        {
            try { Print(window, job); }
            catch (OperationCanceledException) { }
            catch (Exception error) { MessageBox.Show(window, error.Message, "Print", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        nav.Controls.AddRange(new Control[] { previous, next, print });
        window.Controls.Add(control);
        window.Controls.Add(nav);
        window.ShowDialog(owner);
    }

    internal static void Print(IWin32Window owner, JsonElement job)
    {
        Pages(job);
        AnnualUsage.ReservePrint(job);
        using var document = CreateDocument(job);
        AcaPrinterSelection.Print(owner, document, Duplex(job));
    }
}
