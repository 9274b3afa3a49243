/*
 * Checks a project JSON document against size, tax year, array shape, employer references, the
 * developer code and the folder. It then groups recipients by form letter B or C and writes one
 * data XML and one manifest XML for each letter present. WritePairs finishes every check before
 * any directory or file is created, so a rejected project leaves the disk untouched.
 * WriteDraftPairForForm streams each group to a file name made unique by a timestamp, then hashes
 * that file and records the hash, size and counts in the manifest. The helper methods turn JSON
 * values into element text, and missing values become empty strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace ACALightweightHost;

public static class AcaDraftXmlExporter
{
    /// <summary>
    /// Month labels for indices 0 to 11. Every monthly array is cut to 12 entries before indexing,
    /// so lookups stay in range.
    /// </summary>
    private static readonly string[] Months = ["Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec"];
    private const string Ns = "urn:lanreria:aca:nonfiling-draft:v1";
    /// <summary>
    /// Returns a summary object and throws InvalidDataException when a rule fails. If taxYear,
    /// employers, recipients or transmittals is missing, GetProperty throws instead.
    /// </summary>
    public static object WritePairs(string projectJson, string folder, string aatsDeveloperTcc)
    {
        // The limit counts UTF-8 bytes, not characters, so non-ASCII text counts more than once
        // toward the 100,000,000 bytes.
        if (Encoding.UTF8.GetByteCount(projectJson) > 100000000) throw new InvalidDataException("Project exceeds 100 MB XML draft export limit.");
        // All JsonElement values come from this document and stop working when it is disposed, so
        // all writing must finish before this method returns.
        using var doc = JsonDocument.Parse(projectJson, new JsonDocumentOptions { MaxDepth = 64 });
        var root=doc.RootElement;
        // The allowed range is inclusive: 2017 and 2035 are both accepted.
        var year=root.GetProperty("taxYear").GetInt32(); if(year<2017||year>2035) throw new InvalidDataException("Unsupported tax year.");
        var employers=root.GetProperty("employers"); var recipients=root.GetProperty("recipients"); var transmittals=root.GetProperty("transmittals");
        if(employers.ValueKind!=JsonValueKind.Array||recipients.ValueKind!=JsonValueKind.Array||transmittals.ValueKind!=JsonValueKind.Array) throw new InvalidDataException("ACA project arrays missing.");
        if(recipients.GetArrayLength()==0) throw new InvalidDataException("Add at least one recipient first.");
        if(recipients.GetArrayLength()>300000) throw new InvalidDataException("Record limit exceeded.");
        var employerIds=new HashSet<string>(StringComparer.Ordinal);
        // The comparison is ordinal and case-sensitive. Field returns "" for a missing id, so two
        // employers without ids count as duplicates.
        foreach(var element in employers.EnumerateArray()) if(!employerIds.Add(Field(element,"id"))) throw new InvalidDataException("Duplicate employer IDs.");
        // A missing employerId reads as "" and only matches an employer whose id is also empty.
        foreach(var element in recipients.EnumerateArray()) if(!employerIds.Contains(Field(element,"employerId"))) throw new InvalidDataException("A recipient has no matching employer.");
        // A null code becomes "" and fails. The code must be exactly five characters: two capital
        // consonants (A, E, I, O and U are excluded), then three more that are capital consonants
        // or digits.
        if(!Regex.IsMatch(aatsDeveloperTcc ?? "", @"\A[B-DF-HJ-NP-TV-Z]{2}[B-DF-HJ-NP-TV-Z0-9]{3}\z")) throw new InvalidDataException("Enter an active AATS Software Developer TCC in Electronic Filing > IRS AIR credentials before exporting.");
        if(!Path.IsPathFullyQualified(folder)) throw new InvalidDataException("Select a local export folder.");
        var sets=new List<(char Letter,JsonElement[] Employers,JsonElement[] Transmittals,JsonElement[] Recipients)>();
        foreach(var letter in new[]{'B','C'}){
            // The form must equal "1095-B" or "1095-C" exactly. Other values join no group and are
            // caught by the total check after the loop.
            var formRecipients=recipients.EnumerateArray().Where(r=>Field(r, "form")==$"1095-{letter}").ToArray();
            if(formRecipients.Length==0) continue;
            var ids=formRecipients.Select(r=>Field(r, "employerId")).ToHashSet(StringComparer.Ordinal);
            var formEmployers=employers.EnumerateArray().Where(e=>ids.Contains(Field(e, "id"))).ToArray();
            // Transmittals for the other form, or for employers with no recipients of this form,
            // are left out of this group.
            var formTransmittals=transmittals.EnumerateArray().Where(t=>Field(t, "form")==$"1094-{letter}" && ids.Contains(Field(t, "employerId"))).ToArray();
            // Each employer with recipients needs at least one matching transmittal. Extra
            // transmittals for the same employer are allowed and all of them are written.
            foreach(var employerId in ids) if(!formTransmittals.Any(t=>Field(t, "employerId")==employerId)) throw new InvalidDataException($"A 1094-{letter} transmittal is required for every employer with 1095-{letter} records.");
            sets.Add((letter,formEmployers,formTransmittals,formRecipients));
        }
        // Each recipient fits at most one letter, so the sum equals the total only when every form
        // was B or C. For example, two 1095-B recipients and one 1095-A give 2 against 3, and the
        // method throws before creating the folder.
        if(sets.Sum(b=>b.Recipients.Length)!=recipients.GetArrayLength()) throw new InvalidDataException("Recipient form must be 1095-B or 1095-C; no records have been exported.");
        Directory.CreateDirectory(folder);
        foreach(var set in sets) WriteDraftPairForForm(year,folder,aatsDeveloperTcc,set.Letter,set.Employers,set.Transmittals,set.Recipients);
        // irsReady and irsSubmitted are always false.
        return new{pairCount=sets.Count,forms=string.Join(", ",sets.Select(b=>$"1094/1095-{b.Letter}")),recipientCount=recipients.GetArrayLength(),irsReady=false,irsSubmitted=false};
    }
    private static void WriteDraftPairForForm(int year,string folder,string tcc,char letter,JsonElement[] employers,JsonElement[] transmittals,JsonElement[] recipients){
        // Repeats until neither name in the pair exists yet.
        while(true){
            // The stamp has millisecond precision in UTC. The 2 ms pause below moves the next
            // attempt to a new stamp.
            var stamp=DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'",CultureInfo.InvariantCulture);
            var dataName=$"1094{letter}_Request_{tcc}_{stamp}.xml"; var manifestName="Manifest_"+dataName; var dataPath=Path.Combine(folder,dataName); var manifestPath=Path.Combine(folder,manifestName);
            // The data file and the manifest share a stamp, so both names are checked together.
            if(File.Exists(dataPath)||File.Exists(manifestPath)) {Thread.Sleep(2);continue;}
            // Writes UTF-8 without a byte-order mark. CloseOutput lets disposing the writer also
            // close the FileStream it owns.
            var settings=new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=true,CloseOutput=true};
            // If a step fails, both files are deleted where possible and the exception is thrown
            // again.
            try{
                // CreateNew makes the open fail rather than overwrite a file that exists.
                using(var writer=XmlWriter.Create(new FileStream(dataPath,FileMode.CreateNew,FileAccess.Write,FileShare.None),settings)){
                    writer.WriteStartDocument(); writer.WriteStartElement("ACADataDraft",Ns); writer.WriteAttributeString("purpose","NON_IRS_FILING_DRAFT");
                    writer.WriteElementString("TaxYear",Ns,year.ToString(CultureInfo.InvariantCulture)); writer.WriteElementString("Notice",Ns,"Not valid AIR XML; do not send to IRS. LANRERIA draft namespace.");
                    // Fields are written in a fixed order, and missing properties become empty
                    // elements, so every record has the same shape.
                    writer.WriteStartElement("Employers",Ns); foreach(var e in employers){writer.WriteStartElement("Employer",Ns);WriteFields(writer,e,"id","name","ein","address","city","state","zip","contact","phone");writer.WriteEndElement();} writer.WriteEndElement();
                    writer.WriteStartElement("Transmittals",Ns); foreach(var t in transmittals){writer.WriteStartElement("Transmittal",Ns);WriteFields(writer,t,"id","employerId","form","contactName","contactPhone","total1095","notes","corrected","authoritative","aggregateGroup");WriteMonthlyArrays(writer,t,"offeredMec","fullTimeCount","employeeCount","aggregateMember");writer.WriteEndElement();} writer.WriteEndElement();
                    // The Monthly block appears only when "monthly" is an object, but
                    // CoveredIndividuals is always written. In each person's months array only
                    // true entries are emitted, by index: [false,true,true] gives Feb and Mar, and
                    // entries past the twelfth are ignored.
                    writer.WriteStartElement("Recipients",Ns); foreach(var r in recipients){writer.WriteStartElement("Recipient",Ns);WriteFields(writer,r,"id","form","employerId","first","last","tin","dob","address","city","state","zip","offer","safeHarbor","contribution","months","corrected","planStartMonth","employeeAge","line17Zip","coverageProviderCode","notes");if(r.TryGetProperty("monthly",out var m)&&m.ValueKind==JsonValueKind.Object)WriteMonthlyArrays(writer,m,"offer","contribution","safeHarbor","line17Zip");writer.WriteStartElement("CoveredIndividuals",Ns);if(r.TryGetProperty("covered",out var c)&&c.ValueKind==JsonValueKind.Array) foreach(var person in c.EnumerateArray()){writer.WriteStartElement("Individual",Ns);WriteFields(writer,person,"first","last","name","tin","dob","allYear","legacyCoverageMonths");if(person.TryGetProperty("months",out var pm)&&pm.ValueKind==JsonValueKind.Array){writer.WriteStartElement("CoveredMonths",Ns);var coveredArray=pm.EnumerateArray().Take(12).ToArray();for(int i=0;i<coveredArray.Length;i++)if(coveredArray[i].ValueKind==JsonValueKind.True)writer.WriteElementString("Month",Ns,Months[i]);writer.WriteEndElement();}writer.WriteEndElement();} writer.WriteEndElement();writer.WriteEndElement();} writer.WriteEndElement();writer.WriteEndElement();writer.WriteEndDocument();
                }
                // Size and hash are read only after the data writer is disposed, so they describe
                // the complete, flushed file. The hex string is lowercase.
                var length=new FileInfo(dataPath).Length; string hash; using(var data=File.OpenRead(dataPath)) hash=Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                // The counts in the manifest describe this form's group only, not the whole
                // project.
                using(var writer=XmlWriter.Create(new FileStream(manifestPath,FileMode.CreateNew,FileAccess.Write,FileShare.None),settings)){
                    writer.WriteStartDocument();writer.WriteStartElement("ACAManifestDraft",Ns);writer.WriteAttributeString("purpose","NON_IRS_FILING_DRAFT");writer.WriteElementString("TaxYear",Ns,year.ToString(CultureInfo.InvariantCulture));writer.WriteElementString("DataFileName",Ns,dataName);writer.WriteElementString("DataFileSHA256",Ns,hash);writer.WriteElementString("DataFileBytes",Ns,length.ToString(CultureInfo.InvariantCulture));writer.WriteElementString("EmployerCount",Ns,employers.Length.ToString(CultureInfo.InvariantCulture));writer.WriteElementString("TransmittalCount",Ns,transmittals.Length.ToString(CultureInfo.InvariantCulture));writer.WriteElementString("RecipientCount",Ns,recipients.Length.ToString(CultureInfo.InvariantCulture));writer.WriteElementString("Purpose",Ns,"Review only. NOT IRS AIR XML. NOT to be transmitted.");writer.WriteEndElement();writer.WriteEndDocument();
                }
                return;
            } catch{try{File.Delete(dataPath);}catch{} try{File.Delete(manifestPath);}catch{} throw;}
        }
    }
    /// <summary>
    /// Strings are returned as they are and JSON null becomes "". Other value kinds use
    /// JsonElement.ToString. A non-object element or a missing property gives "".
    /// </summary>
    private static string Field(JsonElement obj,string field)=>obj.ValueKind==JsonValueKind.Object&&obj.TryGetProperty(field,out var value)?(value.ValueKind==JsonValueKind.String?value.GetString()??"":(value.ValueKind==JsonValueKind.Null?"":value.ToString())):"";
    private static void WriteFields(XmlWriter w,JsonElement obj,params string[] fields){foreach(var f in fields)w.WriteElementString(f,Ns,Field(obj,f));}
    /// <summary>
    /// Always writes twelve Month elements, each with one child per key. Short or missing arrays
    /// leave empty text: fullTimeCount [5,6] gives Jan 5, Feb 6, and empty values from Mar to Dec.
    /// </summary>
    private static void WriteMonthlyArrays(XmlWriter w,JsonElement obj,params string[] keys){w.WriteStartElement("Monthly",Ns); var arrays=keys.Select(k=>(k,obj.TryGetProperty(k,out var a)&&a.ValueKind==JsonValueKind.Array?a.EnumerateArray().Take(12).ToArray():Array.Empty<JsonElement>())).ToArray(); for(int i=0;i<12;i++){w.WriteStartElement("Month",Ns);w.WriteAttributeString("name",Months[i]);foreach(var(k,a)in arrays)w.WriteElementString(k,Ns,i<a.Length?a[i].ToString():"");w.WriteEndElement();}w.WriteEndElement();}
}
