/*
 * Validates a JSON proof request, then uses libHaru to draw one of four health-coverage forms as a
 * landscape PDF and writes it to a new file. Run checks the contract, tax year, form type, output
 * path and record consistency. It then passes the shared document and two font handles to one Draw
 * method. Each Draw method creates Page objects, and each Page adds a page with a fixed proof
 * header and footer, then places text, boxes and rules in top-down coordinates. Duplex mode adds a
 * mailing-address sheet first and may append a blank page to even the count.
 */
using System.Text.Json;

internal static class FormLayoutProof
{
    internal const string Contract = "aca-form-layout-qa-v2";
    internal const string DuplexContract = "aca-duplex-proof-v1";
    /// <summary>
    /// Page size is in PDF points, and 792 by 612 is US Letter turned landscape. Layout code
    /// measures top from the upper edge, and the Page methods convert with H minus top because the
    /// PDF origin is bottom-left.
    /// </summary>
    private const float W = 792, H = 612, Margin = 26;
    private static readonly string[] Months = ["Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"];
    /// <summary>
    /// Every libHaru status return passes through here, and any nonzero code aborts the whole proof
    /// with the code shown in hex.
    /// </summary>
    private static void Check(uint code){ if(code!=0) throw new InvalidOperationException("LibHaru error 0x"+code.ToString("X")); }
    /// <summary>
    /// A missing key, or a parent that is not an object, yields a default element whose ValueKind
    /// is Undefined. Lookups can therefore be chained on absent sections, and the helpers below
    /// return empty or false.
    /// </summary>
    private static JsonElement Get(JsonElement el,string key) { JsonElement v; return el.ValueKind==JsonValueKind.Object && el.TryGetProperty(key,out v) ? v : default; }
    /// <summary>
    /// Non-string values, including numbers and null, read as an empty string. Longer strings are
    /// cut, so with max 160 a 200-character value keeps its first 160.
    /// </summary>
    private static string Str(JsonElement el,string key,int max=160) { var v=Get(el,key); var s=v.ValueKind==JsonValueKind.String?v.GetString() ?? "":""; return s.Length<=max?s:s[..max]; }
    private static bool Flag(JsonElement el,string key) => Get(el,key).ValueKind==JsonValueKind.True;
    /// <summary>
    /// Reads one string element of an array member. Out-of-range indexes and non-string elements
    /// give an empty string rather than throwing.
    /// </summary>
    private static string At(JsonElement el,string key,int index,int max=22) { var a=Get(el,key); if(a.ValueKind!=JsonValueKind.Array || index<0 || index>=a.GetArrayLength() || a[index].ValueKind!=JsonValueKind.String) return ""; var s=a[index].GetString() ?? ""; return s.Length<=max?s:s[..max]; }
    private static bool CoverageMonth(JsonElement el,int index) { var a=Get(el,"months"); return a.ValueKind==JsonValueKind.Array && index<a.GetArrayLength() && a[index].ValueKind==JsonValueKind.True; }
    /// <summary>
    /// Keeps only the digits and shows the last four, so "123-45-6789" becomes "***-**-6789". With
    /// fewer than four digits the field prints nothing. EINs get the same pattern.
    /// </summary>
    private static string Mask(string raw) { var d=new string(raw.Where(char.IsDigit).ToArray()); return d.Length<4?"":"***-**-"+d[^4..]; }
    private static string Name(JsonElement r) => string.Join(" ", new[]{Str(r,"first",60),Str(r,"last",60)}.Where(v=>v.Length>0));
    private static string CoverName(JsonElement r){var n=Name(r);return n.Length>0?n:Str(r,"name",70);}
    /// <summary>
    /// Tabs and line breaks become spaces, and printable ASCII and characters 160 to 255 pass
    /// through. Every other character prints as '?'.
    /// </summary>
    private static string Printable(string s){var b=new System.Text.StringBuilder(s.Length);foreach(var c in s) b.Append(c is '\t' or '\n' or '\r' ? ' ' : (c is >= ' ' and <= '~' || c is >= (char)160 and <= (char)255 ? c : '?'));return b.ToString();}

    /// <summary>
    /// Wraps one page of the shared document. It does not own doc or the font handles, which Run
    /// creates and frees.
    /// </summary>
    private sealed class Page
    {
        private readonly nint doc, regular, bold;
        internal readonly nint pointer;
        /// <summary>
        /// Adding the page, sizing it and drawing the header and footer all happen here, so every
        /// sheet carries the not-for-filing marks whichever Draw method creates it.
        /// </summary>
        internal Page(nint doc,nint regular,nint bold,string form,int year,int number,string detail)
        { this.doc=doc; this.regular=regular; this.bold=bold; pointer=PdfNative.HPDF_AddPage(doc); if(pointer==0) throw new InvalidOperationException("Cannot add LibHaru page"); Check(PdfNative.HPDF_Page_SetWidth(pointer,W)); Check(PdfNative.HPDF_Page_SetHeight(pointer,H));
          Text("FORM LAYOUT PROOF - NOT FOR FILING OR MAILING",Margin,10,13,true,620);Text($"{form} / TAX YEAR {year}  |  {detail}  |  SHEET {number}",Margin,29,10,true,700);Rule(49);Rule(575);
          Text("UNVERIFIED ALIGNMENT - MASKED TAX IDS - NOT AN OFFICIAL IRS DOCUMENT",Margin,582,9,true,730); }
        /// <summary>
        /// The raw string is cut to limit before characters are replaced, and an empty result draws
        /// nothing. Coordinates beyond the page throw instead of being clipped. The baseline sits
        /// at H minus top minus size, so top 10 with size 13 gives baseline 589.
        /// </summary>
        internal void Text(string raw,float x,float top,float size=9,bool heavy=false,int limit=110)
        { var s=Printable(raw.Length>limit?raw[..limit]:raw); if(s.Length==0) return; if(x<0||top<0||x>=W||top>=H||size<=0) throw new InvalidDataException("Layout coordinates outside landscape page"); Check(PdfNative.HPDF_Page_BeginText(pointer));Check(PdfNative.HPDF_Page_SetFontAndSize(pointer,heavy?bold:regular,size));Check(PdfNative.HPDF_Page_TextOut(pointer,x,H-top-size,s));Check(PdfNative.HPDF_Page_EndText(pointer)); }
        internal void Rule(float top,float x1=Margin,float x2=W-Margin){Check(LayoutNative.HPDF_Page_SetLineWidth(pointer,.75f));Check(LayoutNative.HPDF_Page_MoveTo(pointer,x1,H-top));Check(LayoutNative.HPDF_Page_LineTo(pointer,x2,H-top));Check(LayoutNative.HPDF_Page_Stroke(pointer));}
        /// <summary>
        /// Rejects any box that would extend past a page edge, so row counts and heights elsewhere
        /// must keep boxes within the page.
        /// </summary>
        internal void Box(float x,float top,float width,float height){if(width<=0||height<=0||x<0||top<0||x+width>W||top+height>H)throw new InvalidDataException("Invalid layout box");Check(LayoutNative.HPDF_Page_Rectangle(pointer,x,H-top-height,width,height));Check(LayoutNative.HPDF_Page_Stroke(pointer));}
        /// <summary>
        /// A field is a box with a small label near its top and the value 15 points lower. The
        /// value is cut to max characters.
        /// </summary>
        internal void Field(string label,string value,float x,float top,float width,float height=38,int max=40){Box(x,top,width,height);Text(label,x+5,top+3,6.3f,false,90);var v=value.Length>max?value[..max]:value;Text(v,x+6,top+15,9,false,max);}
        internal void Band(string s,float top){Text(s,Margin,top,10,true,110);Rule(top+17);}
        /// <summary>
        /// The X is drawn one point above the box top so its glyph lands inside the 10-point
        /// square.
        /// </summary>
        internal void CheckBox(bool on,float x,float top){Box(x,top,10,10);if(on)Text("X",x+2,top-1,10,true);}
    }

    /// <summary>
    /// Draws count boxed rows taken from people, beginning at index start. Callers must keep start
    /// plus count within the array, because people[start+n] is indexed directly.
    /// </summary>
    private static void CoverageRows(Page page,JsonElement people,int start,int count,int top,bool heading,float rowHeight=29)
    {
        // Left edges of the columns: the name first, then index 2 for TIN, 3 for DOB, 4 for
        // all-year, and 5 through 16 for January to December.
        var cols = new[]{26f,198,270,328,372,398,427,456,485,514,543,572,601,630,659,688,717,746,766};
        if(heading)
        {
            page.Text("Covered person",29,top,8,true,110); page.Text("TIN masked",cols[2]+2,top,7,true,110); page.Text("DOB",cols[3]+2,top,7,true,110); page.Text("ALL",cols[4]+4,top,7,true,110);
            for(var i=0;i<12;i++) page.Text(Months[i],cols[5+i]+1,top,6.5f,false,110);
        }
        // Rows start 16 points below the heading. With top 403 and height 24, six rows end at 563,
        // above the footer rule at 575.
        var first=top+16;
        for(var n=0;n<count;n++)
        {
            var r=people[start+n]; var y=first+n*rowHeight;
            // The DOB column stays empty whenever a TIN string is present, even one with too few
            // digits to mask.
            page.Box(26,y,740,rowHeight); page.Text(CoverName(r),31,y+7,8,false,30); page.Text(Mask(Str(r,"tin")),cols[2]+3,y+7,7.5f,false,17); page.Text(Str(r,"tin").Length>0?"":Str(r,"dob",14),cols[3]+2,y+7,7,false,12);
            // When allYear is true only that box is drawn. Otherwise the twelve month boxes are
            // drawn from the months array.
            page.CheckBox(Flag(r,"allYear"),cols[4]+8,y+8); if(!Flag(r,"allYear")) for(var m=0;m<12;m++)page.CheckBox(CoverageMonth(r,m),cols[5+m]+6,y+8);
        }
    }

    /// <summary>
    /// Drawn as sheet 1 before the form page, so the form prints on the reverse when duplexed. Run
    /// has already required every address part used here to be nonblank.
    /// </summary>
    private static void DrawMailerFront(nint pdf,nint normal,nint bold,JsonElement recipient,JsonElement employer,int year,string form)
    {
        var p=new Page(pdf,normal,bold,form,year,1,"FRONT: Mailing addresses");
        p.Band("FIRST SIDE - RETURN / RECIPIENT MAILING ADDRESSES",62);
        p.Text("FROM - EMPLOYER / ISSUER",47,90,10,true,110);
        p.Text(Str(employer,"name"),47,113,13,true,110);
        p.Text(Str(employer,"address"),47,137,11,false,110);
        p.Text(Str(employer,"city")+", "+Str(employer,"state")+" "+Str(employer,"zip"),47,160,11,false,110);
        p.Text("TO - EMPLOYEE / RESPONSIBLE INDIVIDUAL",347,286,10,true,110);
        p.Text(Name(recipient),347,310,14,true,110);
        p.Text(Str(recipient,"address"),347,342,12,false,110);
        p.Text(Str(recipient,"city")+", "+Str(recipient,"state")+" "+Str(recipient,"zip"),347,369,12,false,110);
        p.Text("US Letter, landscape.  SIDE 2 contains the "+form+" layout proof.",47,511,10,false,110);
        p.Text("SAMPLE PRINT TEST ONLY - DO NOT SEND THIS DOCUMENT TO AN EMPLOYEE",47,538,10,true,110);
    }

    /// <summary>
    /// The first page holds the recipient, employer and issuer fields, with the employer's data
    /// filling both the employer and issuer parts. It also lists up to six covered people.
    /// </summary>
    private static void Draw1095B(nint pdf,nint normal,nint bold,JsonElement recipient,JsonElement employer,int year)
    {
        var p=new Page(pdf,normal,bold,"1095-B",year,1,"Recipient coverage data");
        p.Band("PART I - RESPONSIBLE INDIVIDUAL",56);
        p.Field("1 Name",Name(recipient),26,78,370,38,40);
        p.Field("2 SSN/TIN (masked)",Mask(Str(recipient,"tin")),396,78,220);
        p.Field("3 DOB if no TIN",Str(recipient,"tin").Length>0?"":Str(recipient,"dob"),616,78,150);
        p.Field("4 Street address",Str(recipient,"address"),26,116,360);
        p.Field("5 City",Str(recipient,"city"),386,116,200);
        p.Field("6 State",Str(recipient,"state"),586,116,65);
        p.Field("7 ZIP",Str(recipient,"zip"),651,116,115);
        p.Field("8 Origin coverage code",Str(recipient,"coverageProviderCode"),26,154,230,29);
        p.Band("PART II - EMPLOYER SPONSORED COVERAGE (INCOMPLETE MAPPING)",188);
        p.Field("10 Employer",Str(employer,"name"),26,209,385);
        p.Field("11 EIN (masked)",Mask(Str(employer,"ein")),411,209,195);
        p.Field("12-15 Employer address",string.Join(" ",[Str(employer,"address"),Str(employer,"city"),Str(employer,"state"),Str(employer,"zip")]),26,247,740,32,98);
        p.Band("PART III - ISSUER / PROVIDER",285);
        p.Field("16 Issuer name",Str(employer,"name"),26,306,385);
        p.Field("17 EIN (masked)",Mask(Str(employer,"ein")),411,306,195);
        p.Field("18 Phone",Str(employer,"phone"),606,306,160);
        p.Field("19-22 Issuer address",string.Join(" ",[Str(employer,"address"),Str(employer,"city"),Str(employer,"state"),Str(employer,"zip")]),26,344,740,32,98);
        p.Band("PART IV - COVERED INDIVIDUALS (FIRST 6)",382);
        // A missing or non-array covered member counts as zero people.
        var coveredAll=Get(recipient,"covered"); var totalCovered=coveredAll.ValueKind==JsonValueKind.Array?coveredAll.GetArrayLength():0;
        if(totalCovered>0) CoverageRows(p,coveredAll,0,Math.Min(6,totalCovered),403,true,24); else p.Text("No covered individuals were entered.",28,421,9,false,110);
        // Continuation pages hold twelve people each, starting after the first six. With 20
        // people, sheet 2 shows people 7 to 18 and sheet 3 shows 19 and 20. Run's blank-page count
        // mirrors this split.
        var sheet=2; for(var start=6;start<totalCovered;start+=12) { var cp=new Page(pdf,normal,bold,"1095-B",year,sheet++,"Covered-individual continuation"); cp.Band("PART IV - CONTINUATION (DRAFT; VERIFY OFFICIAL CONTINUATION FORMAT)",58); cp.Text($"Recipient: {Name(recipient)}  |  TIN: {Mask(Str(recipient,"tin"))}",26,84,9,false,110); CoverageRows(cp,coveredAll,start,Math.Min(12,totalCovered-start),107,true,29); }
    }

    /// <summary>
    /// The monthly grid has a YEAR column taken from the recipient's own offer, contribution,
    /// safeHarbor and line17Zip values. Twelve month columns follow, taken from the matching arrays
    /// under monthly.
    /// </summary>
    private static void Draw1095C(nint pdf,nint normal,nint bold,JsonElement recipient,JsonElement employer,int year)
    {
        var p=new Page(pdf,normal,bold,"1095-C",year,1,"Employee offer-of-coverage");
        p.Band("PART I - EMPLOYEE / ALE MEMBER",56);
        p.Field("1 Employee",Name(recipient),26,79,370);
        p.Field("2 SSN (masked)",Mask(Str(recipient,"tin")),396,79,370);
        p.Field("3 Street address",Str(recipient,"address"),26,117,400);
        p.Field("4 City",Str(recipient,"city"),426,117,180);
        p.Field("5 State",Str(recipient,"state"),606,117,55);
        p.Field("6 ZIP",Str(recipient,"zip"),661,117,105);
        p.Field("7 Employer",Str(employer,"name"),26,155,370);
        p.Field("8 EIN (masked)",Mask(Str(employer,"ein")),396,155,180);
        p.Field("10 Phone",Str(employer,"phone"),576,155,190);
        p.Field("9 / 11-13 Employer address",string.Join(" ",[Str(employer,"address"),Str(employer,"city"),Str(employer,"state"),Str(employer,"zip")]),26,193,740,34,102);
        p.Band("PART II - MONTHLY OFFER / CONTRIBUTION / SAFE HARBOR / ZIP",238);
        p.Text("Plan start month: "+Str(recipient,"planStartMonth")+"    Age on January 1: "+Str(recipient,"employeeAge"),26,258,8,false,110);
        var monthly=Get(recipient,"monthly"); float labelWidth=178,cw=44;
        var headers=new[]{"YEAR","JAN","FEB","MAR","APR","MAY","JUN","JUL","AUG","SEP","OCT","NOV","DEC"};
        for(var i=0;i<13;i++){var x=labelWidth+cw*i;p.Box(x,276,cw,29);p.Text(headers[i],x+5,283,7,true,110);}
        string[] offerLabels={"14 Offer code","15 Employee contribution","16 Safe harbor/relief","17 ZIP"};
        string[] offerKeys={"offer","contribution","safeHarbor","line17Zip"};
        // Column 0 reads the recipient-level value, and column i reads element i-1, so JAN comes
        // from index 0. Each cell prints at most eight characters.
        for(var r=0;r<4;r++){var y=305+r*55;p.Text(offerLabels[r],28,y+12,8,true,24);for(var i=0;i<13;i++){var x=labelWidth+cw*i;p.Box(x,y,cw,55);var value=i==0?Str(recipient,offerKeys[r]):At(monthly,offerKeys[r],i-1);p.Text(value,x+3,y+15,7,false,8);}}
        var coveredAll=Get(recipient,"covered"); var totalCovered=coveredAll.ValueKind==JsonValueKind.Array?coveredAll.GetArrayLength():0;
        // Covered people go on separate pages, thirteen per sheet from sheet 2, and thirteen rows
        // from top 112 end at 505. With no covered people only the first page is produced.
        var sheet=2; for(var start=0;start<totalCovered;start+=13){var pg=new Page(pdf,normal,bold,"1095-C",year,sheet++,"PART III - Covered persons"); pg.Band("PART III - COVERED INDIVIDUALS (CHECK SELF-INSURED APPLICABILITY)",57); pg.Text($"Employee: {Name(recipient)}  |  SSN: {Mask(Str(recipient,"tin"))}",26,84,9,false,110); CoverageRows(pg,coveredAll,start,Math.Min(13,totalCovered-start),112,true,29);}
    }

    /// <summary>
    /// A single page. linked is the count Run read from linkedRecipientCount, printed as given.
    /// </summary>
    private static void Draw1094B(nint pdf,nint normal,nint bold,JsonElement transmittal,JsonElement employer,int year,int linked)
    {
        var p=new Page(pdf,normal,bold,"1094-B",year,1,"Transmittal fields");
        p.Band("TRANSMITTAL OF HEALTH COVERAGE INFORMATION RETURNS",58);
        p.Field("1 Filer's name",Str(employer,"name"),26,92,490);
        p.Field("2 EIN (masked)",Mask(Str(employer,"ein")),516,92,250);
        p.Field("3 Contact",Str(transmittal,"contactName"),26,130,490);
        p.Field("4 Contact phone",Str(transmittal,"contactPhone"),516,130,250);
        p.Field("5 Street address",Str(employer,"address"),26,168,415);
        p.Field("6 City",Str(employer,"city"),441,168,325);
        p.Field("7 State",Str(employer,"state"),26,206,140);
        p.Field("8 ZIP",Str(employer,"zip"),166,206,270);
        p.Field("9 Total 1095-B in this transmittal",Str(transmittal,"total1095"),26,244,380);
        p.Text("Linked 1095-B records in project: "+linked,28,298,10,true,110);
        p.Band("SIGNATURE / TITLE / DATE - NOT POPULATED OR VERIFIED",342);
        p.Text("Official submission must use verified IRS form and signature workflow.",27,370,10,false,110);
    }

    /// <summary>
    /// Always produces two pages: the member and totals page, then a monthly count grid.
    /// </summary>
    private static void Draw1094C(nint pdf,nint normal,nint bold,JsonElement transmittal,JsonElement employer,int year,int linked)
    {
        var p=new Page(pdf,normal,bold,"1094-C",year,1,"ALE transmittal");
        p.Band("PART I - ALE MEMBER",57);
        p.Field("1 ALE name",Str(employer,"name"),26,84,480);
        p.Field("2 EIN (masked)",Mask(Str(employer,"ein")),506,84,260);
        p.Field("3 Address",Str(employer,"address"),26,122,480);
        p.Field("4 City",Str(employer,"city"),506,122,260);
        p.Field("5 State",Str(employer,"state"),26,160,140);
        p.Field("6 ZIP",Str(employer,"zip"),166,160,180);
        p.Field("7 Contact",Str(transmittal,"contactName"),346,160,250);
        p.Field("8 Phone",Str(transmittal,"contactPhone"),596,160,170);
        p.Band("DESIGNATED GOVERNMENT FIELDS (9-16) NOT YET REPRESENTED IN MODEL",215);
        p.Field("18 Total 1095-C accompanying transmittal",Str(transmittal,"total1095"),26,240,435);
        p.Text("19 Authoritative transmittal:",475,250,8);p.CheckBox(Flag(transmittal,"authoritative"),695,249);
        p.Band("PART II - ALE MEMBER INFORMATION",298);
        p.Text("20 Total 1095-C filed by ALE: linked records = "+linked,28,325,9);
        p.Text("21 Member of aggregated ALE group:",28,355,9);p.CheckBox(Flag(transmittal,"aggregateGroup"),290,355);
        p.Text("22 Eligibility certifications not yet mapped - see original software.",28,391,9);
        p.Band("SIGNATURE / TITLE / DATE - NOT POPULATED OR VERIFIED",445);p.Text("This layout proof lacks complete 1094-C fields and is NOT acceptable for filing.",28,472,10);
        var p3=new Page(pdf,normal,bold,"1094-C",year,2,"Part III monthly ALE data");
        p3.Band("PART III - MONTHLY ALE COUNTS (DATA MODEL PREVIEW)",60);
        string[] labels={"MEC offered","Full-time employees","All employees","Aggregate ALE member"};
        string[] keys={"offeredMec","fullTimeCount","employeeCount","aggregateMember"};
        float mx=166,cw=46;
        for(var i=0;i<12;i++){var x=mx+i*cw;p3.Box(x,108,cw,35);p3.Text(Months[i],x+9,118,8,true,110);}
        // Each cell prints up to nine characters from element i of the matching transmittal array.
        // Missing entries leave the cell empty.
        for(var r=0;r<4;r++){var y=143+r*65;p3.Text(labels[r],28,y+15,8,true,25);for(var i=0;i<12;i++){var x=mx+i*cw;p3.Box(x,y,cw,65);p3.Text(At(transmittal,keys[r],i,10),x+4,y+20,8,false,9);}}
        p3.Text("PART IV - OTHER ALE MEMBERS: Not yet mapped or printed",28,446,10,true,110);
    }

    /// <summary>
    /// All checks below run before any PDF object is created, so a rejected request writes no file.
    /// </summary>
    internal static void Run(JsonElement request)
    {
        var duplex=Str(request,"contract")==DuplexContract;
        if(Str(request,"contract")!=Contract && !duplex) throw new InvalidDataException("Unsupported layout proof contract");
        // The tax year must be a JSON number that fits an int and lies within 2020 to 2035. A
        // quoted string or a fraction is rejected.
        int year; var raw=Get(request,"taxYear"); if(raw.ValueKind!=JsonValueKind.Number || !raw.TryGetInt32(out year) || year is<2020 or >2035) throw new InvalidDataException("Invalid tax year");
        var form=Str(request,"recordType");var output=Str(request,"outputPath",1024);
        if(form is not("1094-B" or "1094-C" or "1095-B" or "1095-C")) throw new InvalidDataException("Invalid form type");
        // Only absolute paths ending in .pdf are accepted. Str cuts the path at 1024 characters
        // before this test.
        if(!Path.IsPathFullyQualified(output) || !output.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid PDF destination");
        var employer=Get(request,"employer"); if(Str(employer,"name").Length==0) throw new InvalidDataException("Employer/issuer is required");
        var recipient=Get(request,"recipient");var transmittal=Get(request,"transmittal");var single=form.StartsWith("1095",StringComparison.Ordinal);
        // The nested record must declare the same form: recipient for 1095 forms, transmittal for
        // 1094 forms.
        if((single && Str(recipient,"form")!=form)||(!single&&Str(transmittal,"form")!=form)) throw new InvalidDataException("Form type and record mismatch");
        // linkedRecipientCount is optional and stays 0 when absent or not a number. A number that
        // does not fit an int, such as 1.5, is rejected.
        var linked=0;var sc=Get(request,"linkedRecipientCount");if(sc.ValueKind==JsonValueKind.Number && !sc.TryGetInt32(out linked)) throw new InvalidDataException("Invalid count");
        if(linked<0 || linked>300000)throw new InvalidDataException("Invalid linked form count");
        // Caps covered people at 100 for any form, which bounds the number of continuation pages.
        var covered=Get(recipient,"covered");if(covered.ValueKind==JsonValueKind.Array && covered.GetArrayLength()>100)throw new InvalidDataException("Covered individuals exceed proof limit");
        // Duplex proofs need a complete mailing address on both sides, because the front sheet
        // prints them.
        if(duplex){
            if(!single)throw new InvalidDataException("Duplex printing supports only 1095-B/C recipients");
            foreach(var k in new[]{"first","last","address","city","state","zip"}) if(string.IsNullOrWhiteSpace(Str(recipient,k)))throw new InvalidDataException("Recipient mailing address incomplete");
            foreach(var k in new[]{"name","address","city","state","zip"}) if(string.IsNullOrWhiteSpace(Str(employer,k)))throw new InvalidDataException("Employer mailing address incomplete");
        }
        // The document handle is freed in the finally block whether drawing and writing succeed or
        // throw.
        var doc=PdfNative.HPDF_New(0,0);if(doc==0)throw new InvalidOperationException("LibHaru cannot initialize");
        try{
            var normal=PdfNative.HPDF_GetFont(doc,"Helvetica",null);var heavy=PdfNative.HPDF_GetFont(doc,"Helvetica-Bold",null);if(normal==0||heavy==0)throw new InvalidOperationException("LibHaru fonts unavailable");
            // The mailer front must be added before the form so that it becomes page 1.
            if(duplex)DrawMailerFront(doc,normal,heavy,recipient,employer,year,form);
            if(form=="1095-B")Draw1095B(doc,normal,heavy,recipient,employer,year);if(form=="1095-C")Draw1095C(doc,normal,heavy,recipient,employer,year);if(form=="1094-B")Draw1094B(doc,normal,heavy,transmittal,employer,year,linked);if(form=="1094-C")Draw1094C(doc,normal,heavy,transmittal,employer,year,linked);
            // Counts continuation pages exactly as the Draw methods create them. For 1095-B this
            // is the ceiling of (total minus 6) over 12, or zero with six or fewer; for 1095-C it
            // is the ceiling of total over 13. The front and form pages make two, so an odd count
            // is evened by a blank page numbered by its position, 3 plus contPages. For example,
            // 1095-B with 7 people gives one continuation and a blank fourth page.
            if(duplex){var total=covered.ValueKind==JsonValueKind.Array?covered.GetArrayLength():0;var contPages=form=="1095-B"?Math.Max(0,(total-6+11)/12):(total+12)/13;if(contPages%2!=0){var blank=new Page(doc,normal,heavy,form,year,3+contPages,"INTENTIONALLY BLANK BACK");blank.Text("BLANK REVERSE OF COVERED-INDIVIDUAL CONTINUATION",60,260,15,true);blank.Text("SAMPLE LAYOUT PROOF ONLY - DO NOT MAIL",60,300,10,true);}}
            // The PDF is rendered into libHaru's memory stream, which is then rewound for reading.
            // Sizes under 150 bytes or over 10 MiB are treated as failures.
            Check(PdfNative.HPDF_SaveToStream(doc));Check(PdfNative.HPDF_ResetStream(doc));var size=PdfNative.HPDF_GetStreamSize(doc);if(size<150||size>10*1024*1024)throw new InvalidOperationException("Unexpected PDF size");
            // CreateNew throws if the file already exists, so an earlier proof is never
            // overwritten. Each read copies up to 32768 bytes, and copy is updated to the count
            // actually read. A zero read stops the loop instead of spinning, and Flush(true)
            // pushes the data to disk before closing.
            var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None);try{var chunk=new byte[32768];var remaining=size;while(remaining>0){var copy=Math.Min(remaining,(uint)chunk.Length); Check(PdfNative.HPDF_ReadFromStream(doc,chunk,ref copy)); if(copy==0)throw new InvalidDataException("Truncated PDF stream"); stream.Write(chunk,0,(int)copy); remaining-=copy;} stream.Flush(true);} finally{stream.Dispose();}
        } finally { PdfNative.HPDF_Free(doc); }
    }
}
