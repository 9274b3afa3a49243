/*
 * Renders form packets into one PDF as full-page PNG form artwork with field values drawn on top,
 * plus optional mailing and instruction pages. Run accepts either a single request that is itself
 * the record, or a bulk request whose records array holds 1 to 5000 records of one form type. Each
 * record is checked for contract, form type, tax year and employer. AcaSheetPlan then supplies its
 * page slots, and one new page is filled per slot. Artwork images are loaded once per document and
 * cached, and every field mark is shifted by operator offsets read once per run. The PDF is
 * streamed from LibHaru memory into a newly created file, and the native document is always freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Runtime.InteropServices;
using ACAShared;
internal static class ReferencePdfProof{private const string Lib="libhpdf.dll";internal const string BatchContract="aca-bulk-pdf-v1";
 [DllImport(Lib, EntryPoint="HPDF_SetCompressionMode", CallingConvention=CallingConvention.StdCall)] private static extern uint HPDF_SetCompressionMode(IntPtr doc,uint mode);
 [DllImport(Lib, EntryPoint="HPDF_LoadPngImageFromFile", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall)] private static extern IntPtr HPDF_LoadPngImageFromFile(IntPtr doc,string path);
 [DllImport(Lib, EntryPoint="HPDF_Page_DrawImage", CallingConvention=CallingConvention.StdCall)] private static extern uint HPDF_Page_DrawImage(IntPtr page,IntPtr image,float x,float y,float width,float height);
 [DllImport(Lib, EntryPoint="HPDF_Page_SetTextMatrix", CallingConvention=CallingConvention.StdCall)] private static extern uint HPDF_Page_SetTextMatrix(IntPtr page,float a,float b,float c,float d,float x,float y);
 [DllImport(Lib, EntryPoint="HPDF_Page_ShowText", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.StdCall)] private static extern uint HPDF_Page_ShowText(IntPtr page,string text);
 /// <summary>
 /// Any non-zero engine status throws InvalidOperationException, which Program reports as
 /// RENDER_FAILED.
 /// </summary>
 private static void Check(uint c){if(c!=0)throw new InvalidOperationException("PDF engine status "+c.ToString("X"));}
 // The operator's offsets are a manual print alignment, read from the per-operator
 // file at render time and clamped to +/-24 pt; a missing or unreadable file means no shift.
 private static (float X,float Y) ReadFieldOffsets(){try{var file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANRERIA","ACA1094_1095","print-alignment.json");if(!File.Exists(file))return (0f,0f);using var doc=JsonDocument.Parse(File.ReadAllText(file));static float Read(JsonDocument doc,string field)=>doc.RootElement.TryGetProperty(field,out var element)&&element.ValueKind==JsonValueKind.Number&&element.TryGetSingle(out var value)&&float.IsFinite(value)?Math.Clamp(value,-24f,24f):0f;return (Read(doc,"DataX"),Read(doc,"DataY"));}catch{return (0f,0f);}}
 /// <summary>
 /// Mark coordinates are in a rotated frame: page x is mark.Y plus dataX and page y is mark.X minus
 /// dataY. The text matrix (0,1,-1,0) turns the text a quarter turn. Check marks draw an X whose
 /// half-width equals mark.Font. For example, Font 4 at page point (100,200) strokes
 /// (96,196)–(104,204) and (96,204)–(104,196). Blank values draw nothing, even for checks.
 /// </summary>
 private static void RotatedField(IntPtr page,IntPtr font,AcaMark mark,float dataX,float dataY){if(string.IsNullOrWhiteSpace(mark.Value))return;var t=new string(mark.Value.Select(ch=>ch is '\t' or '\n' or '\r'?' ':(ch<32||ch>255?'?':ch)).ToArray());if(mark.Check){float radius=mark.Font;float px=mark.Y+dataX,py=mark.X-dataY;Check(LayoutNative.HPDF_Page_SetLineWidth(page,.9f));Check(LayoutNative.HPDF_Page_MoveTo(page,px-radius,py-radius));Check(LayoutNative.HPDF_Page_LineTo(page,px+radius,py+radius));Check(LayoutNative.HPDF_Page_MoveTo(page,px-radius,py+radius));Check(LayoutNative.HPDF_Page_LineTo(page,px+radius,py-radius));Check(LayoutNative.HPDF_Page_Stroke(page));return;}Check(PdfNative.HPDF_Page_BeginText(page));Check(PdfNative.HPDF_Page_SetFontAndSize(page,font,mark.Font));Check(HPDF_Page_SetTextMatrix(page,0,1,-1,0,mark.Y+dataX,mark.X-dataY));Check(HPDF_Page_ShowText(page,t));Check(PdfNative.HPDF_Page_EndText(page));}
 /// <summary>
 /// baselineY is measured from the top of the page, so 792 - baselineY converts it to LibHaru's
 /// bottom-up y. Characters outside 32–255 become '?'.
 /// </summary>
 private static void Text(IntPtr page,IntPtr font,string raw,float x,float baselineY,float size){if(string.IsNullOrWhiteSpace(raw))return;var t=new string(raw.Select(c=>c is '\t' or '\n' or '\r'?' ':(c<32||c>255?'?':c)).ToArray());Check(PdfNative.HPDF_Page_BeginText(page));Check(PdfNative.HPDF_Page_SetFontAndSize(page,font,size));Check(PdfNative.HPDF_Page_TextOut(page,x,792-baselineY,t));Check(PdfNative.HPDF_Page_EndText(page));}
 /// <summary>
 /// Batch mode is chosen only by the bulk contract. A single request is validated as its own record
 /// in the loop below.
 /// </summary>
 internal static void Run(JsonElement request){bool batch=AcaFormFields.Str(request,"contract",100)==BatchContract;string output=AcaFormFields.Str(request,"outputPath",1024);if(!Path.IsPathFullyQualified(output)||!output.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid output path.");JsonElement records=batch?AcaFormFields.Get(request,"records"):default;if(batch&&(records.ValueKind!=JsonValueKind.Array||records.GetArrayLength() is < 1 or > 5000))throw new InvalidDataException("Invalid PDF batch size.");
 // Duplex is read from the request only in batch mode; single records take it from their own
 // contract below.
 IEnumerable<JsonElement> items=batch?records.EnumerateArray().ToArray():new[]{request};bool requestedDuplex=batch&&AcaFormFields.Get(request,"duplex").ValueKind==JsonValueKind.True;
 // Page closes over doc, so it is valid only after the zero check that follows.
 IntPtr doc=PdfNative.HPDF_New(IntPtr.Zero,IntPtr.Zero);
 IntPtr Page() { IntPtr p = PdfNative.HPDF_AddPage(doc); if(p==IntPtr.Zero)throw new InvalidOperationException("New page failed."); Check(PdfNative.HPDF_Page_SetWidth(p,612)); Check(PdfNative.HPDF_Page_SetHeight(p,792)); return p; }
 if(doc==IntPtr.Zero)throw new InvalidOperationException("PDF engine initialization failed.");try{
   // Compression is turned on only for batch output.
   if(batch)Check(HPDF_SetCompressionMode(doc,15));
  // The cache is keyed by file name, so each artwork PNG is loaded once and reused on every page
  // that needs it. A missing file throws InvalidDataException, which reports BAD_REQUEST.
  var images=new Dictionary<string,IntPtr>(StringComparer.Ordinal);IntPtr Image(string name){if(images.TryGetValue(name,out IntPtr existing))return existing;
    IntPtr loaded=HPDF_LoadPngImageFromFile(doc,Path.Combine(AppContext.BaseDirectory,"FormTemplates",name));if(loaded==IntPtr.Zero)throw new InvalidDataException("Missing form artwork.");images.Add(name,loaded);return loaded;}
  // Placement gives x and y from the top-left with a size, so the bottom edge is 792 - y - height.
  // The mailing page passes template page -1.
  void Instruction(IntPtr page,string form,bool mailing,int templatePage){var (name,x,y,width,height)=AcaInstructionLayout.Placement(form,mailing,templatePage);Check(HPDF_Page_DrawImage(page,Image(name),x,792-y-height,width,height));}
  IntPtr font=PdfNative.HPDF_GetFont(doc,"Helvetica",null);if(font==IntPtr.Zero)throw new InvalidOperationException("Fonts unavailable.");
  // Per-operator print alignment, read once and clamped to ±24 pt. Every RotatedField shifts by this.
  var (dataX,dataY)=ReadFieldOffsets();
  foreach(var record in items){
   // A batch uses one duplex choice for every record. A single record gets duplex only from the
   // duplex-proof contract.
   string contract=AcaFormFields.Str(record,"contract",100); string type=AcaFormFields.Str(record,"recordType",100); bool duplex=batch?requestedDuplex:contract==FormLayoutProof.DuplexContract;
   if(contract is not(FormLayoutProof.Contract or FormLayoutProof.DuplexContract))throw new InvalidDataException("Invalid form packet.");
   // In a batch every record must match the request's recordType, so one PDF never mixes form
   // types.
   if(type is not("1094-B" or "1094-C" or "1095-B" or "1095-C")||(batch&&type!=AcaFormFields.Str(request,"recordType",100)))throw new InvalidDataException("Unknown or mixed form.");
   var year=AcaFormFields.Get(record,"taxYear");if(year.ValueKind!=JsonValueKind.Number||!year.TryGetInt32(out int ty)||ty!=2026)throw new InvalidDataException("TY2026 only.");
   // 1095 records check the form inside recipient; 1094 records check it inside transmittal.
   var e=AcaFormFields.Get(record,"employer");if(string.IsNullOrWhiteSpace(AcaFormFields.Str(e,"name",100)))throw new InvalidDataException("Employer required.");var r=AcaFormFields.Get(record,"recipient");var tt=AcaFormFields.Get(record,"transmittal");if(AcaFormFields.Str(type.StartsWith("1095")?r:tt,"form",100)!=type)throw new InvalidDataException("Mismatched form data.");
   var plan=AcaSheetPlan.Build(record,duplex);
   // Every slot adds a page, including Blank ones, which stay empty. Mailing pages draw their text
   // lines first and then the mailing artwork. Form pages draw the template at full 612 × 792 and
   // then that page's marks.
   foreach(var slot in plan){var pageHandle=Page();if(slot.Kind==AcaPageKind.Mailing){foreach(var line in AcaMailingLayout.Lines(record))Text(pageHandle,font,line.Value,line.X,line.BaselineY,line.FontSize);Instruction(pageHandle,type,true,-1);}else if(slot.Kind==AcaPageKind.Instructions){Instruction(pageHandle,type,false,slot.TemplatePage);}else if(slot.Kind!=AcaPageKind.Blank){int page=slot.TemplatePage;var back=Image(AcaFormFields.FileName(record,page));Check(HPDF_Page_DrawImage(pageHandle,back,0,0,612,792));foreach(var mark in AcaFormFields.Marks(record,page))RotatedField(pageHandle,font,mark,dataX,dataY);}}}
  // The size limit is 512,000,000 bytes for a batch and 40,000,000 otherwise. A violation throws
  // InvalidDataException, reported as BAD_REQUEST.
  Check(PdfNative.HPDF_SaveToStream(doc));Check(PdfNative.HPDF_ResetStream(doc));uint size=PdfNative.HPDF_GetStreamSize(doc);if(size<150||size>(batch?512_000_000:40_000_000))throw new InvalidDataException("PDF size limit exceeded.");
  // n goes in as the chunk size and comes back as the bytes read; zero means the stream ended
  // early.
  using var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None);uint total=size;while(total>0){uint n=Math.Min(total,32768);byte[] buffer=new byte[n];Check(PdfNative.HPDF_ReadFromStream(doc,buffer,ref n));if(n==0)throw new IOException("Truncated PDF.");stream.Write(buffer,0,(int)n);total-=n;}stream.Flush(true);}
 finally{PdfNative.HPDF_Free(doc);}}
}
