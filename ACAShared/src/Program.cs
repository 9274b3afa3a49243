/*
 * Reads one line of JSON from standard input, routes it by its contract field and prints a
 * one-line JSON result. Form-layout, duplex-proof and bulk contracts go to ReferencePdfProof.Run.
 * Any other request must match the calibration contract and goes to Draw, which writes recipient
 * data as labelled text lines on letter-size LibHaru pages. Draw and its local helpers share one
 * native document handle, freed in a finally block, and the saved PDF is copied out of LibHaru's
 * memory stream into a new file. Any exception becomes ok:false with a coarse error code and exit
 * status 1.
 */
using System; using System.Linq; using System.Text.Json; using System.IO;
internal static class Program{
private const string Contract="aca-pdf-calibration-v1"; private static readonly string[] Months={"Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"};
private static int Main(){
// Only the first input line is read, so the request must be single-line JSON of 10 to 125,829,120
// (120 × 1024 × 1024) characters. The echoed contract is the request's own for the three routed
// contracts and the calibration constant otherwise. Errors map as follows: a missing native DLL
// gives NATIVE_DLL_MISSING, a wrong-bitness image gives ARCHITECTURE_MISMATCH,
// InvalidDataException or JsonException gives BAD_REQUEST, and anything else gives RENDER_FAILED,
// including the IOException from an output file that already exists.
try{var text=Console.In.ReadLine(); if(text is null || text.Length<10 || text.Length>125829120) throw new InvalidDataException("Invalid bounded IPC input."); using var doc=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=25}); bool formPdf=doc.RootElement.TryGetProperty("contract",out var c)&&c.ValueKind==JsonValueKind.String&&(c.GetString()==FormLayoutProof.Contract||c.GetString()==FormLayoutProof.DuplexContract||c.GetString()==ReferencePdfProof.BatchContract); if(formPdf)ReferencePdfProof.Run(doc.RootElement);else Draw(doc.RootElement); Console.Out.WriteLine(JsonSerializer.Serialize(new{ok=true,engine="LibHaru-x86",contract=formPdf?doc.RootElement.GetProperty("contract").GetString()??FormLayoutProof.Contract:Contract,official=false})); return 0;}
catch(Exception ex){string code=ex is DllNotFoundException?"NATIVE_DLL_MISSING":ex is BadImageFormatException?"ARCHITECTURE_MISMATCH":(ex is InvalidDataException or JsonException)?"BAD_REQUEST":"RENDER_FAILED";Console.Out.WriteLine("{\"ok\":false,\"code\":\""+code+"\"}");return 1;}}
/// <summary>
/// All validation runs before any native call. Field yields "" for anything missing or non-string,
/// so a missing contract or form fails here as BAD_REQUEST. A missing or non-numeric taxYear makes
/// GetInt32 throw InvalidOperationException, which reports RENDER_FAILED instead.
/// </summary>
static void Draw(JsonElement request){if(Field(request,"contract")!=Contract)throw new InvalidDataException("Unexpected calibration contract version.");var r=Element(request,"recipient");var emp=Element(request,"employer");string form=Field(r,"form");string output=Field(request,"outputPath",900);int year=Element(request,"taxYear").GetInt32();if(form is not ("1095-B" or "1095-C") || year<2020 || year>2035 || output.Length<10 || !Path.IsPathFullyQualified(output) || !output.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unsupported PDF calibration parameters.");
var pdf=PdfNative.HPDF_New(IntPtr.Zero,IntPtr.Zero); if(pdf==IntPtr.Zero)throw new InvalidOperationException("Could not initialize LibHaru.");
// Every page is forced to 612 × 792 points. The two font handles are fetched once and reused on
// every page, including pages added later by Line.
try{var regular=PdfNative.HPDF_GetFont(pdf,"Helvetica",null); var bold=PdfNative.HPDF_GetFont(pdf,"Helvetica-Bold",null); if(regular==IntPtr.Zero||bold==IntPtr.Zero)throw new InvalidOperationException("Missing LibHaru fonts."); var page=PdfNative.HPDF_AddPage(pdf); if(page==IntPtr.Zero)throw new InvalidOperationException("Could not add PDF page."); Check(PdfNative.HPDF_Page_SetWidth(page,612)); Check(PdfNative.HPDF_Page_SetHeight(page,792));
Text(page,bold,40,754,15,$"ACA {form} DATA CALIBRATION / TY {year}"); Text(page,bold,40,730,11,"UNVERIFIED DRAFT - NOT AN IRS FORM - DO NOT FILE OR MAIL"); Text(page,regular,40,703,10,"LibHaru x86 rendering bridge: verify against official tax-year layouts.");
// Line captures page and y, replacing page when y drops below 52. From 671 in steps of 19, the
// first page holds 33 lines (671 down to 63); the 34th would land at 44, so it starts a page with
// a header at 748 and continues from 717. Values are cut to 75 characters.
float y=671f; void Line(string title,string value){if(y<52){page=PdfNative.HPDF_AddPage(pdf);if(page==IntPtr.Zero)throw new InvalidOperationException("New page failed.");Check(PdfNative.HPDF_Page_SetWidth(page,612));Check(PdfNative.HPDF_Page_SetHeight(page,792));y=748;Text(page,bold,40,y,11,"UNVERIFIED DRAFT - NOT AN IRS FORM");y-=31;}Text(page,bold,40,y,9,title);Text(page,regular,220,y,9,value.Length>75?value[..75]:value);y-=19;}
Line("Recipient",Field(r,"first")+" "+Field(r,"last")); Line("TIN (masked diagnostic)",MaskTin(Field(r,"tin"))); Line("Street / City / State / ZIP",string.Join(" ",Field(r,"address"),Field(r,"city"),Field(r,"state"),Field(r,"zip"))); Line("Employer / issuer",Field(emp,"name")); Line("EIN (masked diagnostic)",MaskTin(Field(emp,"ein"))); Line("Corrected",Flag(r,"corrected")?"Yes":"No");
// TextArray always returns 12 entries, padding short or missing monthly arrays with "", so the Jan
// to Dec loop cannot index out of range.
if(form=="1095-B") {Line("Coverage provider code",Field(r,"coverageProviderCode")); Line("Annual coverage months",Field(r,"months"));} else {Line("Plan start month",Field(r,"planStartMonth")); Line("Annual offer / contribution / safe harbor",Field(r,"offer")+" / "+Field(r,"contribution")+" / "+Field(r,"safeHarbor")); var monthly=Element(r,"monthly"); var offers=TextArray(monthly,"offer"); var contrib=TextArray(monthly,"contribution"); var safe=TextArray(monthly,"safeHarbor"); for(int i=0;i<12;i++)Line(Months[i]+" lines 14 / 15 / 16",offers[i]+" / "+contrib[i]+" / "+safe[i]);}
// The reported count is the full array length, but at most 100 covered individuals are listed.
var covered=Element(r,"covered"); if(covered.ValueKind==JsonValueKind.Array){Line("Covered individuals",covered.GetArrayLength().ToString()); for(int i=0;i<Math.Min(covered.GetArrayLength(),100);i++){var p=covered[i];Line("Covered "+(i+1),Field(p,"first")+" "+Field(p,"last")+"; "+Coverage(p));}}
// The footer goes only on whichever page is current at the end, which is the last one. ResetStream
// rewinds the memory stream before reading. The output must be 150 bytes to 10 MiB. Copying runs
// in 32 KiB chunks, and copy is in/out, holding the bytes actually read. A zero-byte read throws
// instead of looping forever.
Text(page,bold,40,25,10,"CALIBRATION ONLY - UNVERIFIED DRAFT - DO NOT FILE OR MAIL"); Check(PdfNative.HPDF_SaveToStream(pdf)); Check(PdfNative.HPDF_ResetStream(pdf)); uint size=PdfNative.HPDF_GetStreamSize(pdf); if(size<150||size>10*1024*1024)throw new InvalidOperationException("PDF byte size outside expected bounds."); using var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None); uint remaining=size; while(remaining>0){uint requested=Math.Min(32768u,remaining);byte[] chunk=new byte[requested];uint copy=requested;Check(PdfNative.HPDF_ReadFromStream(pdf,chunk,ref copy));if(copy==0)throw new InvalidOperationException("Truncated native PDF stream.");file.Write(chunk,0,checked((int)copy));remaining-=copy;} file.Flush(true);}
finally{PdfNative.HPDF_Free(pdf);}}
/// <summary>
/// Returns "" unless d is an object whose property n is a string. Otherwise the string is cut to
/// max characters, 100 by default.
/// </summary>
static string Field(JsonElement d,string n,int max=100)=>d.ValueKind==JsonValueKind.Object&&d.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?(v.GetString()??"")[..Math.Min((v.GetString()??"").Length,max)]:"";
static JsonElement Element(JsonElement d,string n)=>d.ValueKind==JsonValueKind.Object&&d.TryGetProperty(n,out var v)?v:default;
/// <summary>
/// Each entry must be a string and is cut to 28 characters; non-string entries and positions past
/// the array end become "".
/// </summary>
static string[] TextArray(JsonElement d,string n){var array=Element(d,n);var values=new string[12];for(int i=0;i<12;i++)values[i]=array.ValueKind==JsonValueKind.Array&&i<array.GetArrayLength()&&array[i].ValueKind==JsonValueKind.String?(array[i].GetString()??"")[..Math.Min((array[i].GetString()??"").Length,28)]:"";return values;}
/// <summary>
/// Keeps only the last four digits. For example, "12-3456789" gives digits "123456789" and then
/// "XXX-XX-6789". Fewer than four digits gives "Not entered".
/// </summary>
static string MaskTin(string value){var digits=new string(value.Where(char.IsDigit).ToArray());return digits.Length<4?"Not entered":"XXX-XX-"+digits[^4..];}
static bool Flag(JsonElement d,string n)=>Element(d,n).ValueKind==JsonValueKind.True;
/// <summary>
/// allYear true wins over months. For example, months [true,false,true] gives "Jan Mar". Only the
/// first 12 entries count, and an empty array gives "".
/// </summary>
static string Coverage(JsonElement d)=>Flag(d,"allYear")?"All year":Element(d,"months") is not {ValueKind:JsonValueKind.Array} m?"Not entered":string.Join(" ",Enumerable.Range(0,Math.Min(12,m.GetArrayLength())).Where(i=>m[i].ValueKind==JsonValueKind.True).Select(i=>Months[i]));
/// <summary>
/// LibHaru returns 0 for success; any other status aborts the render as RENDER_FAILED.
/// </summary>
static void Check(uint status){if(status!=0)throw new InvalidOperationException("LibHaru returned error 0x"+status.ToString("X"));}
/// <summary>
/// Keeps printable ASCII and the 160–255 range. Tabs and line breaks become spaces, and everything
/// else becomes '?', so "é" (233) stays and "€" becomes '?'.
/// </summary>
static string Printable(string input){var value=new System.Text.StringBuilder(input.Length);foreach(char ch in input){if(ch is '\t' or '\n' or '\r')value.Append(' ');else if(ch>=32 && ch<=126)value.Append(ch);else if(ch>=160 && ch<=255)value.Append(ch);else value.Append('?');}return value.ToString();}
/// <summary>
/// Each string gets its own BeginText/EndText pair, so no text state carries between calls.
/// </summary>
static void Text(IntPtr page,IntPtr font,float x,float y,float size,string data){Check(PdfNative.HPDF_Page_BeginText(page));Check(PdfNative.HPDF_Page_SetFontAndSize(page,font,size));Check(PdfNative.HPDF_Page_TextOut(page,x,y,Printable(data)));Check(PdfNative.HPDF_Page_EndText(page));}
}
