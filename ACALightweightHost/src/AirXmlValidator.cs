/*
 * Checks a manifest and form-data XML pair locally before a test submission. Each file is streamed
 * once through a reader with DTDs and resolution off. When a schema folder is given, that read
 * also validates against every XSD found there. The same pass picks out tax year, test code,
 * declared attachment size and checksum. The pair is then compared on size, SHA-256, roots and
 * namespaces, and the report always states that no business-rule check, acceptance check or
 * transmission took place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
namespace ACALightweightHost;
internal static class AirXmlValidator
{
    private static readonly XmlReaderSettings SafeXml=new()
    {DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=115_343_360,IgnoreComments=true,IgnoreProcessingInstructions=true,Async=false};
    /// <summary>
    /// 104,857,600 bytes is 100 × 1024 × 1024; the reader's character limit above is set higher
    /// than this file cap.
    /// </summary>
    private const long MaxXmlBytes=104_857_600;
    private static (string root,string ns,string? taxYear,long? formDataSize,string? testCode,string? checksum) Inspect(string path,XmlSchemaSet? schema,List<string> issues)
    {
        if(!File.Exists(path)||new FileInfo(path).Length>MaxXmlBytes)throw new InvalidDataException("XML must exist and be 100 MB or smaller.");
        XmlReaderSettings settings=SafeXml.Clone();
        if(schema!=null)
        {
            settings.Schemas=schema;settings.ValidationType=ValidationType.Schema;settings.ValidationFlags=XmlSchemaValidationFlags.ReportValidationWarnings;
            // Messages keep only severity and position so report text never repeats document
            // content; the cap of 25 applies per file because each call gets its own list.
            settings.ValidationEventHandler+=(_,e)=>{if(issues.Count<25)issues.Add(e.Severity+" at line "+e.Exception.LineNumber+", position "+e.Exception.LinePosition+" (detail suppressed to avoid disclosing taxpayer data)");};
        }
        using FileStream stream=File.OpenRead(path);
        using XmlReader reader=XmlReader.Create(stream,settings);
        reader.MoveToContent();
        string root=reader.LocalName,ns=reader.NamespaceURI;
        // A root that no supplied XSD declares is recorded as an error, which keeps the pair from
        // passing.
        if(schema!=null&&!schema.GlobalElements.Contains(new XmlQualifiedName(root,ns)))issues.Add("ERROR: No supplied XSD defines the document root ("+root+").");
        string? year=null;long? fileBytes=null;string? testCode=null,checksum=null;
        // Reading an element's content leaves the reader on the node after it, so the loop moves
        // on by itself only where nothing was read.
        while(!reader.EOF)
        {
            if(reader.NodeType!=XmlNodeType.Element){reader.Read();continue;}
            string name=reader.LocalName;
            // PaymentYr and TaxYr feed the same slot, and the last one read wins; a value longer
            // than 10 characters resets it to null.
            if(name=="PaymentYr"||name=="TaxYr"){year=reader.ReadElementContentAsString();if(year.Length>10)year=null;}
            else if(name=="TestFileCd")testCode=reader.ReadElementContentAsString();
            else if(name=="ChecksumAugmentationNum")checksum=reader.ReadElementContentAsString();
            else if(name=="AttachmentByteSizeNum"){if(long.TryParse(reader.ReadElementContentAsString(),out long byteCount))fileBytes=byteCount;}
            else reader.Read();
        }
        return (root,ns,year,fileBytes,testCode,checksum);
    }
    private static byte[] HashFile(string path){using FileStream f=File.OpenRead(path);return SHA256.HashData(f);}
    internal static object InspectPair(string manifestPath,string formDataPath,string? schemaFolder)
    {
        // Full paths are compared ignoring case, so the same file given two ways is still
        // rejected.
        if(Path.GetFullPath(manifestPath).Equals(Path.GetFullPath(formDataPath),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Manifest and form-data files must be different files.");
        XmlSchemaSet? schema=null;string validationStatus="NOT_SCHEMA_VALIDATED";
        if(!string.IsNullOrEmpty(schemaFolder))
        {
            // Every XSD under the folder is added directly because the set has no resolver to
            // fetch included or imported schemas; a schema that fails to load or compile throws.
            string[] schemaFiles=Directory.GetFiles(schemaFolder,"*.xsd",SearchOption.AllDirectories);
            if(schemaFiles.Length is<1 or>120)throw new InvalidDataException("Schema folder must contain 1–120 XSD files.");
            schema=new XmlSchemaSet{XmlResolver=null};foreach(var file in schemaFiles)schema.Add(null,file);schema.Compile();validationStatus="CHECKED_AGAINST_SELECTED_XSD";
        }
        List<string> manifestIssues=new(),dataIssues=new();
        var manifest=Inspect(manifestPath,schema,manifestIssues);var data=Inspect(formDataPath,schema,dataIssues);
        long actualBytes=new FileInfo(formDataPath).Length;
        bool byteMatch=manifest.formDataSize.HasValue&&manifest.formDataSize.Value==actualBytes;
        string actualHash=Convert.ToHexString(HashFile(formDataPath)).ToLowerInvariant();
        // The declared checksum must be present and equal the lowercase hex SHA-256 of the data
        // file, compared without regard to case.
        bool hashMatch=manifest.checksum!=null&&string.Equals(manifest.checksum,actualHash,StringComparison.OrdinalIgnoreCase);
        bool manifestNamespace=manifest.root=="ACAUIBusinessHeader"&&manifest.ns=="urn:us:gov:treasury:irs:msg:acauibusinessheader";
        bool dataNamespace=data.ns is "urn:us:gov:treasury:irs:msg:form1094-1095Btransmitterupstreammessage"or "urn:us:gov:treasury:irs:msg:form1094-1095Ctransmitterupstreammessage";
        // Passing needs a supplied schema set with zero issues in both files, test code T, year
        // 2026 in both files, matching size and hash, and the expected namespaces.
        bool readyForPortal=manifestNamespace&&dataNamespace&&manifest.testCode=="T"&&manifest.taxYear=="2026"&&data.taxYear=="2026"&&byteMatch&&hashMatch&&manifestIssues.Count==0&&dataIssues.Count==0&&schema!=null;
        return new{
            kind="aca-xml-pair-inspection-v1",manifestFile=Path.GetFileName(manifestPath),payloadFile=Path.GetFileName(formDataPath),
            manifestRoot=manifest.root,payloadRoot=data.root,manifestNamespace=manifest.ns,payloadNamespace=data.ns,manifestTaxYear=manifest.taxYear,payloadTaxYear=data.taxYear,
            declaredAttachmentSize=manifest.formDataSize,actualAttachmentSize=actualBytes,attachmentSizeMatches=byteMatch,payloadChecksumMatches=hashMatch,
            aatsIndicatorCorrect=manifest.testCode=="T",ty2026NamespacesCorrect=manifestNamespace&&dataNamespace,localAatsStructuralChecksPass=readyForPortal,localAatsStructuralChecksPassIsNotIrsAcceptance=true,
            schemaStatus=validationStatus,manifestSchemaIssues=manifestIssues,payloadSchemaIssues=dataIssues,schemaIssueCount=manifestIssues.Count+dataIssues.Count,manifestSha256=Convert.ToHexString(HashFile(manifestPath)).ToLowerInvariant(),
            payloadSha256=actualHash,irsBusinessRulesValidated=false,irsAcceptanceChecked=false,submitted=false,
            warning="Local structural checks only. XSD validation, byte size and SHA-256 checks do not establish IRS business-rule compliance or AATS acceptance. No transmission performed."};
    }
}
