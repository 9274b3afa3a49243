/*
 * Parses one tax-agency acknowledgment XML file into an anonymous summary of receipt, transmission
 * status, per-submission status codes and error rows. The file is capped at 20 MB and read with
 * DTDs and external resolution turned off, and both the expected root and its submission-detail
 * element are required. Error rows come from each group's message details plus any schema-error
 * text. The receipt is reconciled between the XML content and the file name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace ACALightweightHost;
internal static class AirAcknowledgment
{
    private static readonly XNamespace Air="urn:us:gov:treasury:irs:ext:aca:air:ty26",Irs="urn:us:gov:treasury:irs:common",Msg="urn:us:gov:treasury:irs:msg:form1094-1095BCtransmittermessage";
    internal static object Read(string path)
    {
        const long maxBytes=20_000_000L;
        if(new FileInfo(path).Length>maxBytes)throw new InvalidDataException("Acknowledgment exceeds 20 MB.");
        XmlReaderSettings settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=maxBytes};
        using XmlReader reader=XmlReader.Create(path,settings);
        XDocument doc=XDocument.Load(reader);
        if(doc.Root?.Name!=Msg+"FormBCTransmitterSubmissionDtl")throw new InvalidDataException("Expected an IRS TY2026 FormBCTransmitterSubmissionDtl acknowledgment.");
        XElement detail=doc.Root.Element(Air+"ACATransmitterSubmissionDetail")??throw new InvalidDataException("Acknowledgment submission detail is missing.");
        var groups=detail.Elements(Air+"TransmitterErrorDetailGrp").ToArray();
        var submissions=groups.Where(g=>g.Element(Air+"SubmissionLevelStatusCd")!=null).Select(g=>new{id=(string?)g.Element(Air+"UniqueSubmissionId")??"",status=(string?)g.Element(Air+"SubmissionLevelStatusCd")??""}).ToArray();
        // Each error row takes its group's record id, falling back to the submission id, so
        // several errors in one group share an id.
        var errors=groups.SelectMany(g=>g.Elements(Irs+"ErrorMessageDetail").Select(e=>new{id=(string?)g.Element(Air+"UniqueRecordId")??(string?)g.Element(Air+"UniqueSubmissionId")??"",code=(string?)e.Element(Irs+"ErrorMessageCd")??"",message=(string?)e.Element(Irs+"ErrorMessageTxt")??"",xpath=(string?)e.Element(Irs+"XpathContent")??""})).ToArray();
        var schemaErrors=groups.Where(g=>g.Element(Air+"SchemaErrorInfo")!=null).Select(g=>new{id="",code="SCHEMA",message=(string?)g.Element(Air+"SchemaErrorInfo")??"",xpath=""}).ToArray();
        errors=errors.Concat(schemaErrors).ToArray();
        // Ids are cut at the first '|', so 'R|7' and 'R' count as one receipt; ReceiptId elements
        // anywhere in the document are added before duplicates are dropped.
        string[] receiptIds=submissions.Select(s=>s.id).Concat(errors.Select(e=>e.id)).Where(s=>s.Length>0).Select(s=>s.Split('|')[0]).Concat(doc.Descendants(Irs+"ReceiptId").Select(e=>e.Value)).Distinct().ToArray();
        if(receiptIds.Length>1)throw new InvalidDataException("Acknowledgment identifies multiple receipts.");
        // For 'Ack_1094C-12-12345678_x.xml', group 1 is '1094C-12-12345678'; the AATS prefix is
        // optional and case is ignored.
        Match filename=Regex.Match(Path.GetFileName(path),@"^Ack_((?:AATS)?1094[BC]-[0-9]{2}-[0-9]{8})(?:_|\.)",RegexOptions.IgnoreCase);
        string receipt=receiptIds.FirstOrDefault()??(filename.Success?filename.Groups[1].Value:"");
        if(filename.Success&&receiptIds.Length==1&&!string.Equals(receipt,filename.Groups[1].Value,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Receipt in filename disagrees with acknowledgment content.");
        // The source is XML when the content gave exactly one receipt, Filename only when it gave
        // none but the name matched, and otherwise Unknown with an empty receipt.
        string source=receiptIds.Length==1?"XML":filename.Success?"Filename only":"Unknown";
        return new{receipt,receiptSource=source,status=doc.Descendants(Air+"TransmissionStatusCd").Select(e=>e.Value).FirstOrDefault()??"",submissions,errors};
    }
}
