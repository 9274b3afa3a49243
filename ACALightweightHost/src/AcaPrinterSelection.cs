/*
 * Shows the standard print dialog for a prepared document, then forces all pages, portrait Letter
 * paper and small margins before printing. Canceling the dialog or picking an unavailable printer
 * throws instead of returning quietly.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
namespace ACALightweightHost;
internal static class AcaPrinterSelection
{
    internal static void Print(IWin32Window owner,PrintDocument doc,bool duplex)
    {
        using PrintDialog dialog=new PrintDialog{Document=doc,UseEXDialog=false,AllowSomePages=false,AllowSelection=false,AllowCurrentPage=false,AllowPrintToFile=false};
        if(dialog.ShowDialog(owner)!=DialogResult.OK)throw new OperationCanceledException("Print dialog canceled.");
        PrinterSettings printer=doc.PrinterSettings;
        if(!printer.IsValid)throw new InvalidOperationException("The selected printer is not available.");
        printer.PrintRange=PrintRange.AllPages;
        // Vertical duplex flips on the long edge of a portrait page; printers that cannot duplex
        // keep their own setting.
        if(printer.CanDuplex)printer.Duplex=duplex?Duplex.Vertical:Duplex.Simplex;
        if(duplex)printer.Collate=true;
        PageSettings page=new PageSettings(printer){Landscape=false,Margins=new Margins(20,20,20,20)};
        foreach(PaperSize paper in printer.PaperSizes)if(paper.Kind==PaperKind.Letter){page.PaperSize=paper;break;}
        doc.DefaultPageSettings=page;
        doc.Print();
    }
}
