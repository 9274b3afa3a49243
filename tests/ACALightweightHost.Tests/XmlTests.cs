/*
 * Exercises the XML export and inspection paths against the TY2026 schema folder. It covers the
 * draft exporter, which writes one data file and manifest per form; the AIR exporter for
 * 1094-C/1095-C pairs, with its role, replacement, correction, test-data and registration rules;
 * the pair check, which recomputes size and SHA-256 from a manifest; and the acknowledgment
 * reader. FormData builds the XML payload and Request wraps it in the JSON envelope. Exports go to
 * an export folder under the per-test profile, and refusal tests also assert that the folder was
 * never created.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ACALightweightHost.Tests;

public sealed class XmlTests : ProfileTest
{
    private static readonly XNamespace Air = "urn:us:gov:treasury:irs:ext:aca:air:ty26";
    private static readonly XNamespace Irs = "urn:us:gov:treasury:irs:common";
    /// <summary>
    /// Schemas are read from a folder beside the test binaries; passing null instead skips schema
    /// validation, as the last pair-check test shows.
    /// </summary>
    private static readonly string Schemas = Path.Combine(AppContext.BaseDirectory, "irs-schemas", "TY2026");
    /// <summary>
    /// The folder is not created here, so after a refused export Directory.Exists shows whether the
    /// exporter wrote anything.
    /// </summary>
    private string Folder => Path.Combine(Profile, "export");

    /// <summary>
    /// Produces lower-case hex with no separators, the form compared against the manifest's
    /// DataFileSHA256.
    /// </summary>
    private static string Sha256(string path) => BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Exporter results are anonymous objects, so fields are read by reflection, and a misspelt
    /// name fails with NullReferenceException.
    /// </summary>
    private static T Property<T>(object result, string name) => (T)result.GetType().GetProperty(name)!.GetValue(result)!;

    // Draft export

    private static string Project(Action<Dictionary<string, object[]>>? change = null)
    {
        // The baseline has two employers, each with one transmittal (1094-C for E1, 1094-B for
        // E2), and three recipients: two 1095-C under E1 and one 1095-B under E2.
        var project = new Dictionary<string, object[]>
        {
            ["employers"] = [new { id = "E1", name = "Acme Tools", ein = "12-3456789" }, new { id = "E2", name = "Birch Clinic", ein = "98-7654321" }],
            ["transmittals"] = [new { id = "T1", employerId = "E1", form = "1094-C" }, new { id = "T2", employerId = "E2", form = "1094-B" }],
            ["recipients"] = [new { id = "R1", form = "1095-C", employerId = "E1", first = "Ann" }, new { id = "R2", form = "1095-C", employerId = "E1", first = "Bo" }, new { id = "R3", form = "1095-B", employerId = "E2", first = "Cy" }],
        };
        // The callback edits the lists before serialisation, so each failure case differs from the
        // baseline in one respect.
        change?.Invoke(project);
        return JsonSerializer.Serialize(new { taxYear = 2026, employers = project["employers"], transmittals = project["transmittals"], recipients = project["recipients"] });
    }

    [Fact]
    public void DraftExportWritesOnePairPerFormWithMatchingManifest()
    {
        // Two pairs result, one per transmittal form, and each manifest's recorded SHA-256 and
        // byte length are recomputed from the data file it names.
        var result = AcaDraftXmlExporter.WritePairs(Project(), Folder, "BBC12");
        Assert.Equal(2, Property<int>(result, "pairCount"));
        var manifests = Directory.GetFiles(Folder, "Manifest_*.xml");
        Assert.Equal(2, manifests.Length);
        foreach (var manifest in manifests)
        {
            var doc = XDocument.Load(manifest);
            // Single throws if the element is missing or repeated, so each name must appear
            // exactly once; matching by local name ignores namespaces.
            string Value(string name) => doc.Descendants().Single(e => e.Name.LocalName == name).Value;
            var data = Path.Combine(Folder, Value("DataFileName"));
            Assert.Equal(Sha256(data), Value("DataFileSHA256"));
            Assert.Equal(new FileInfo(data).Length.ToString(), Value("DataFileBytes"));
        }
    }

    [Fact]
    public void DraftExportRuleFailuresLeaveTheFolderUntouched()
    {
        // The cases drop E2's 1094-B transmittal, leaving its 1095-B recipient without one; add an
        // unsupported 1095-A recipient; and use TCC ABC12. Each must throw before anything is
        // written.
        var projects = new[]
        {
            (Project(p => p["transmittals"] = p["transmittals"].Take(1).ToArray()), "BBC12"),
            (Project(p => p["recipients"] = [.. p["recipients"], new { id = "R4", form = "1095-A", employerId = "E1" }]), "BBC12"),
            (Project(), "ABC12"),
        };
        foreach (var (project, tcc) in projects)
        {
            Assert.Throws<InvalidDataException>(() => AcaDraftXmlExporter.WritePairs(project, Folder, tcc));
            // The folder is still absent after each refusal, so validation finished before the
            // exporter created it.
            Assert.False(Directory.Exists(Folder));
        }
    }

    // AIR export

    private static XDocument FormData(int recipients, string tin = "000456780")
    {
        // Builds one uncorrected, authoritative 1094-C with the given number of 1095-C records.
        // Each SSN is the first five characters of tin plus 1000 + n, so the default gives
        // 000451001, 000451002 and so on.
        XNamespace c = "urn:us:gov:treasury:irs:msg:form1094-1095Ctransmitterupstreammessage";
        return new XDocument(new XElement(c + "Form109495CTransmittalUpstream",
            new XAttribute(XNamespace.Xmlns + "air", Air), new XAttribute(XNamespace.Xmlns + "irs", Irs),
            new XElement(Air + "Form1094CUpstreamDetail",
                new XElement(Air + "TaxYr", "2026"), new XElement(Air + "CorrectedInd", "0"),
                new XElement(Air + "EmployerInformationGrp", new XElement(Irs + "EmployerEIN", "123456789")),
                new XElement(Air + "AuthoritativeTransmittalInd", "1"),
                Enumerable.Range(1, recipients).Select(n => new XElement(Air + "Form1095CUpstreamDetail",
                    new XElement(Air + "RecordId", n), new XElement(Air + "CorrectedInd", "0"), new XElement(Air + "TaxYr", "2026"),
                    new XElement(Air + "EmployeeInfoGrp",
                        new XElement(Air + "OtherCompletePersonName", new XElement(Air + "PersonFirstNm", "Emp" + n), new XElement(Air + "PersonLastNm", "Lee")),
                        new XElement(Irs + "SSN", tin.Substring(0, 5) + (1000 + n))))))));
    }

    /// <summary>
    /// recipientCount defaults to the number of 1095-C records in the payload, and passing
    /// recipients overrides it to make the declared count disagree. type O, R or C marks an
    /// original, a replacement or a correction.
    /// </summary>
    private static string Request(XDocument data, bool testFile = true, string type = "O", string? receipt = null, int? recipients = null) => JsonSerializer.Serialize(new
    {
        transmitterProfile = new { businessNameLine1 = "Acme Tools", ein = "12-3456789", address = "9 Depot Rd", city = "Peoria", state = "IL", zip = "61602", contactFirst = "Cara", contactLast = "Diaz", phone = "3095550101", vendorFirst = "Vic", vendorLast = "Vendor", vendorPhone = "3095550199" },
        manifestSettings = new { paymentYear = "2026", priorYear = false, testFile, transmitterForeignEntity = false, transmissionType = type, originalReceiptId = receipt },
        pairs = new[] { new { letter = "C", xml = data.ToString(), recipientCount = recipients ?? data.Descendants(Air + "Form1095CUpstreamDetail").Count(), transmittalCount = 1 } }
    });

    /// <summary>
    /// Uses TCC BBC12 and the exporter's default role.
    /// </summary>
    private object ExportAats(XDocument data, string type = "O", string? receipt = null) => AcaIrsAatsExporter.WritePairs(Request(data, type: type, receipt: receipt), Folder, "BBC12");

    private void AssertRefused<T>(string request, string message, string role = "aats-developer") where T : Exception
    {
        // Matches the message by substring, not equality, and then checks that the refused export
        // left no folder.
        Assert.Contains(message, Assert.Throws<T>(() => AcaIrsAatsExporter.WritePairs(request, Folder, "BBC12", role)).Message);
        Assert.False(Directory.Exists(Folder));
    }

    [Fact]
    public void AatsExportWritesAVerifiedPairThatPassesThePairCheck()
    {
        // With three recipients and a test file, the export reports AATS; InspectPair then
        // re-reads the written pair against the schemas.
        var result = ExportAats(FormData(3));
        Assert.Equal("AATS", Property<string>(result, "environment"));
        Assert.Equal(3, Property<int>(result, "recipientCount"));
        var manifest = Directory.GetFiles(Folder, "Manifest_*.xml").Single();
        // The data file name carries the form family, the word Request and the TCC.
        var data = Directory.GetFiles(Folder, "1094C_Request_BBC12_*.xml").Single();
        var check = AirXmlValidator.InspectPair(manifest, data, Schemas);
        Assert.True(Property<bool>(check, "localAatsStructuralChecksPass"));
        Assert.Equal(0, Property<int>(check, "schemaIssueCount"));
    }

    [Fact]
    public void RoleMustMatchTheEnvironment()
    {
        // A production role with a test file, and the default role with a non-test file, are
        // refused with the same message.
        AssertRefused<InvalidDataException>(Request(FormData(1)), "AIR role and environment do not match.", "production-issuer");
        AssertRefused<InvalidDataException>(Request(FormData(1), testFile: false), "AIR role and environment do not match.");
    }

    [Fact]
    public void ReplacementNeedsAMatchingReceipt()
    {
        // The bare 1094C receipt is not accepted as a matching original here, and a 1094B receipt
        // is the wrong family for a 1094-C payload.
        AssertRefused<InvalidDataException>(Request(FormData(1), type: "R", receipt: "1094C-26-00000001"), "Replacement requires a single matching original receipt");
        AssertRefused<InvalidDataException>(Request(FormData(1), type: "R", receipt: "AATS1094B-26-00000001"), "Replacement receipt form family does not match.");
        // The accepted receipt is copied unchanged into the manifest's OriginalReceiptId.
        ExportAats(FormData(1), "R", "AATS1094C-26-00000001");
        var manifest = XDocument.Load(Directory.GetFiles(Folder, "Manifest_*.xml").Single());
        Assert.Equal("AATS1094C-26-00000001", manifest.Descendants(Air + "OriginalReceiptId").Single().Value);
    }

    private static XDocument Corrected(int recipients, string payerCorrected, string authoritative, bool submissionInfo)
    {
        // Marks every 1095-C record corrected with a CorrectedUniqueRecordId and sets the 1094-C
        // corrected and authoritative flags from the arguments, optionally adding a submission
        // reference right after its CorrectedInd.
        var data = FormData(recipients);
        var payer = data.Descendants(Air + "Form1094CUpstreamDetail").Single();
        payer.Element(Air + "CorrectedInd")!.Value = payerCorrected;
        payer.Element(Air + "AuthoritativeTransmittalInd")!.Value = authoritative;
        if (submissionInfo) payer.Element(Air + "CorrectedInd")!.AddAfterSelf(new XElement(Air + "CorrectedSubmissionInfoGrp", new XElement(Air + "CorrectedUniqueSubmissionId", "1094C-26-00000001|1")));
        foreach (var record in data.Descendants(Air + "Form1095CUpstreamDetail"))
        {
            record.Element(Air + "CorrectedInd")!.Value = "1";
            record.Element(Air + "CorrectedInd")!.AddAfterSelf(new XElement(Air + "CorrectedRecordRecipientGrp", new XElement(Air + "CorrectedUniqueRecordId", "1094C-26-00000001|1|1")));
        }
        return data;
    }

    [Fact]
    public void CorrectionsMustBeComposedAsTheirTypeRequires()
    {
        // An original transmission is refused as soon as it holds corrected records.
        AssertRefused<InvalidDataException>(Request(Corrected(2, "0", "0", false)), "Original AIR transmissions must contain only uncorrected 1094/1095 records.");
        // Under type C, corrected 1095-C records need a 1094-C that is neither authoritative nor
        // corrected.
        AssertRefused<InvalidDataException>(Request(Corrected(2, "0", "1", false), type: "C"), "Corrected 1095-C records require a non-authoritative, uncorrected 1094-C");
        // A correction with no 1095-C records and a corrected 1094-C is refused unless that 1094-C
        // is authoritative.
        AssertRefused<InvalidDataException>(Request(Corrected(0, "1", "0", true), type: "C"), "A 1094-C-only correction must be authoritative");
        // The payload holds 2 records but declares 3.
        AssertRefused<InvalidDataException>(Request(FormData(2), recipients: 3), "Declared 1094/1095 counts do not match");
        // The two accepted shapes are corrected records under a plain non-authoritative 1094-C,
        // and an authoritative corrected 1094-C alone with its submission reference.
        ExportAats(Corrected(2, "0", "0", false), "C");
        ExportAats(Corrected(0, "1", "1", true), "C");
        // Two exports, each a manifest plus a data file, leave four files.
        Assert.Equal(4, Directory.GetFiles(Folder).Length);
    }

    [Fact]
    public void ProductionScreensTestDataThenNeedsRegistration()
    {
        // TIN prefix 12345 gives SSNs from 123451001, which get past the test-TIN screen, so only
        // the added TestScenarioId marks this payload as scenario data.
        var scenario = FormData(1, "123456780");
        scenario.Descendants(Air + "Form1094CUpstreamDetail").Single().AddFirst(new XElement(Air + "TestScenarioId", "1-0"));
        AssertRefused<InvalidDataException>(Request(scenario, testFile: false), "AATS scenario data, test TINs", "production-transmitter");
        // The default 00045-prefixed SSNs are screened as test TINs in production.
        AssertRefused<InvalidDataException>(Request(FormData(1), testFile: false), "AATS scenario data, test TINs", "production-transmitter");
        // With clean data, the production export reaches the registration check and stops there,
        // because the test profile is unregistered.
        AssertRefused<InvalidOperationException>(Request(FormData(1, "123456780"), testFile: false), "Register Software before producing recipient output.", "production-transmitter");
    }

    [Fact]
    public void UnregisteredExportStopsPastTenRecipients() =>
        AssertRefused<InvalidOperationException>(Request(FormData(11)), "Unregistered allows up to 10 recipient records per project.");

    // Pair check

    private (string Manifest, string Data) ExportedPair()
    {
        // Exports two recipients and returns the single manifest and data file for tests that
        // alter or re-read them.
        ExportAats(FormData(2));
        return (Directory.GetFiles(Folder, "Manifest_*.xml").Single(), Directory.GetFiles(Folder, "1094C_*.xml").Single());
    }

    [Fact]
    public void PairCheckFailsAChangedPayload()
    {
        var (manifest, data) = ExportedPair();
        // One appended byte changes both the size and the SHA-256 recorded in the manifest, so all
        // three checks fail.
        File.AppendAllText(data, "\n");
        var check = AirXmlValidator.InspectPair(manifest, data, Schemas);
        Assert.False(Property<bool>(check, "attachmentSizeMatches"));
        Assert.False(Property<bool>(check, "payloadChecksumMatches"));
        Assert.False(Property<bool>(check, "localAatsStructuralChecksPass"));
    }

    [Fact]
    public void PairCheckReadsAManifestWrittenWithoutWhitespace()
    {
        var (manifest, data) = ExportedPair();
        // Re-saving without formatting removes whitespace between elements, and the check still
        // passing shows that manifest reading does not depend on layout.
        XDocument.Load(manifest).Save(manifest, SaveOptions.DisableFormatting);
        var check = AirXmlValidator.InspectPair(manifest, data, Schemas);
        Assert.True(Property<bool>(check, "localAatsStructuralChecksPass"));
    }

    [Fact]
    public void PairCheckWithoutSchemasDoesNotPassAndOneFileTwiceIsRefused()
    {
        var (manifest, data) = ExportedPair();
        // Without schemas the checksum still matches, but the overall check cannot pass and
        // reports NOT_SCHEMA_VALIDATED.
        var check = AirXmlValidator.InspectPair(manifest, data, null);
        Assert.Equal("NOT_SCHEMA_VALIDATED", Property<string>(check, "schemaStatus"));
        Assert.True(Property<bool>(check, "payloadChecksumMatches"));
        Assert.False(Property<bool>(check, "localAatsStructuralChecksPass"));
        // The second path differs as text from the manifest path but names the same file, and it
        // is refused.
        Assert.Throws<InvalidDataException>(() => AirXmlValidator.InspectPair(manifest, Path.Combine(Path.GetDirectoryName(manifest)!, ".", Path.GetFileName(manifest)), Schemas));
    }

    // Acknowledgment

    private string Ack(string name, params string[] receipts)
    {
        XNamespace msg = "urn:us:gov:treasury:irs:msg:form1094-1095BCtransmittermessage";
        var path = Path.Combine(Profile, name);
        // Writes a minimal rejected acknowledgment with any number of ReceiptId elements and one
        // error entry whose UniqueRecordId extends the first receipt, or is empty when there is
        // none.
        new XDocument(new XElement(msg + "FormBCTransmitterSubmissionDtl",
            new XElement(Air + "ACATransmitterSubmissionDetail",
                receipts.Select(r => new XElement(Irs + "ReceiptId", r)),
                new XElement(Air + "TransmissionStatusCd", "Rejected"),
                new XElement(Air + "TransmitterErrorDetailGrp",
                    new XElement(Air + "UniqueRecordId", receipts.Length > 0 ? receipts[0] + "|1|2" : ""),
                    new XElement(Irs + "ErrorMessageDetail", new XElement(Irs + "ErrorMessageCd", "AIRSH100"), new XElement(Irs + "ErrorMessageTxt", "Name mismatch")))))).Save(path);
        return path;
    }

    [Fact]
    public void AcknowledgmentReadsItsReceiptStatusAndErrors()
    {
        // The receipt in the body agrees with the one in the file name and is reported with source
        // XML.
        var ack = AirAcknowledgment.Read(Ack("Ack_1094C-26-00012345_1.xml", "1094C-26-00012345"));
        Assert.Equal("1094C-26-00012345", Property<string>(ack, "receipt"));
        Assert.Equal("XML", Property<string>(ack, "receiptSource"));
        Assert.Equal("Rejected", Property<string>(ack, "status"));
        Assert.Equal("AIRSH100", JsonSerializer.SerializeToElement(ack).GetProperty("errors")[0].GetProperty("code").GetString());
        // With no ReceiptId in the body, the receipt is taken from the file name and labelled
        // Filename only.
        var byName = AirAcknowledgment.Read(Ack("Ack_AATS1094B-26-00000007.xml"));
        Assert.Equal(("AATS1094B-26-00000007", "Filename only"), (Property<string>(byName, "receipt"), Property<string>(byName, "receiptSource")));
    }

    [Fact]
    public void AcknowledgmentRefusesConflictingOrForeignFiles()
    {
        // A body receipt that differs from the file name is refused, and so are two different
        // receipts in one body.
        Assert.Throws<InvalidDataException>(() => AirAcknowledgment.Read(Ack("Ack_1094C-26-00099999.xml", "1094C-26-00012345")));
        Assert.Throws<InvalidDataException>(() => AirAcknowledgment.Read(Ack("ack.xml", "1094C-26-00012345", "1094C-26-00012346")));
        var foreign = Path.Combine(Profile, "foreign.xml");
        // The file uses the acknowledgment namespace but a different root element, and it is still
        // refused.
        File.WriteAllText(foreign, "<Receipt xmlns=\"urn:us:gov:treasury:irs:msg:form1094-1095BCtransmittermessage\"/>");
        Assert.Throws<InvalidDataException>(() => AirAcknowledgment.Read(foreign));
    }
}
