/*
 * Turns a JSON export request into ACA information-return XML pairs on disk. WritePairs checks the
 * TCC, folder, role and manifest settings, then for each B or C group parses the form-data XML,
 * screens production data, reformats it, and checks its root, schema, counts and correction rules.
 * It then builds a schema-checked manifest that records the data file's name, byte size and
 * SHA-256. Every pair is prepared in memory before any file is written. Files are created new,
 * each pair is read back and re-verified, and on any failure every file created in the call is
 * deleted.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace ACALightweightHost;

internal static class AcaIrsAatsExporter
{
    /// <summary>
    /// Element lookups such as Descendants(Air + ...) match only in these exact namespaces, so a
    /// form-data file using any other namespace yields no records and fails the count check.
    /// </summary>
    private static readonly XNamespace Air = "urn:us:gov:treasury:irs:ext:aca:air:ty26";
    private static readonly XNamespace Irs = "urn:us:gov:treasury:irs:common";
    private static readonly XNamespace Ui = "urn:us:gov:treasury:irs:msg:acauibusinessheader";
    private static readonly XNamespace BusinessHeader = "urn:us:gov:treasury:irs:msg:acabusinessheader";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// Whole-string match of five uppercase characters: two letters other than A, E, I, O and U,
    /// then three such letters or digits. For example BBC12 passes, while ABC12 and bbc12 fail; \z,
    /// unlike $, also rejects a trailing newline.
    /// </summary>
    private static readonly Regex TccPattern = new(@"\A[B-DF-HJ-NP-TV-Z]{2}[B-DF-HJ-NP-TV-Z0-9]{3}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// UTF-8 without a byte-order mark that throws on invalid input, so a lone surrogate in the
    /// text fails when it is encoded instead of being silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Held in memory until every group has passed; Count is the declared recipient count, summed
    /// for the registration call and the result.
    /// </summary>
    private sealed record PendingPair(char Letter, string DataName, byte[] Data, string ManifestName, byte[] Manifest, int Count);
    /// <summary>
    /// Caps both the raw form-data text and its reformatted bytes; CheckXsd adds 10,000 to it for
    /// its reader character limit.
    /// </summary>
    private const int MaxPayloadBytes = 95_000_000;

    /// <summary>
    /// A missing property or non-object input gives an empty string, which Required treats as
    /// absent. A non-string value comes back as its JSON text, untrimmed, so recipientCount may
    /// arrive as the number 3 or the string "3".
    /// </summary>
    private static string Val(JsonElement obj, string property) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(property, out var v) ? (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : v.ToString()) : "";
    /// <summary>
    /// Empty after trimming counts as missing, so whitespace-only input also throws.
    /// </summary>
    private static string Required(JsonElement obj, string property, string friendly) { var v = Val(obj, property); if (v.Length == 0) throw new InvalidDataException($"Enter the AIR transmitter {friendly} in Electronic Filing before export."); return v; }
    private static bool Bool(JsonElement obj, string property)
    {
        // Only JSON true or false is accepted; the string "true", a number, null or a missing
        // property all throw, so every option must be set explicitly.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(property, out var v) || v.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new InvalidDataException($"AIR manifest option '{property}' must be Yes or No.");
        return v.GetBoolean();
    }

    /// <summary>
    /// Keeps only ASCII 0-9, so "12-3456789" becomes "123456789".
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// Digits are counted after punctuation is stripped, so "12-3456789" passes, while an 8-digit
    /// value throws.
    /// </summary>
    private static string EmployerEin(string value) { value = Digits(value); if (value.Length != 9) throw new InvalidDataException("The transmitter EIN must have exactly 9 digits."); return value; }
    /// <summary>
    /// "(555) 010-1234" gives ten digits and passes; a leading country code 1 makes eleven digits
    /// and throws.
    /// </summary>
    private static string Phone(string value) { value = Digits(value); if (value.Length != 10) throw new InvalidDataException("The transmitter contact telephone must have 10 digits."); return value; }
    private static XElement A(string n, params object?[] value) => new(Air + n, value);
    private static XElement I(string n, object? value) => new(Irs + n, value);

    /// <summary>
    /// Chooses the foreign or US group from the flag passed in; children appear in the order they
    /// are added, and the schema check depends on that order.
    /// </summary>
    private static XElement CompanyAddress(JsonElement profile, bool foreign)
    {
        var line1 = Required(profile, "address", "mailing address"); var line2 = Val(profile, "address2"); var city = Required(profile, "city", "city"); var first = A("AddressLine1Txt", line1);
        if (foreign)
        {
            // Uppercased before the two-letter test, so "ca" passes as CA.
            var country = Required(profile, "country", "foreign country code").ToUpperInvariant();
            if (!Regex.IsMatch(country, "^[A-Z]{2}$")) throw new InvalidDataException("Foreign country code must be two letters.");
            var parts = new List<object> { first };
            if (line2.Length > 0) parts.Add(A("AddressLine2Txt", line2));
            parts.Add(I("CityNm", city)); parts.Add(A("CountryCd", country));
            // Province and postal code are optional and are added only when present.
            if (Val(profile, "foreignProvince").Length > 0) parts.Add(A("ForeignProvinceNm", Val(profile, "foreignProvince")));
            if (Val(profile, "foreignPostal").Length > 0) parts.Add(A("ForeignPostalCd", Val(profile, "foreignPostal")));
            return A("MailingAddressGrp", A("ForeignAddressGrp", parts.ToArray()));
        }
        // The ZIP is reduced to digits: "12345-6789" gives nine digits, written as USZIPCd 12345
        // and USZIPExtensionCd 6789, while five digits give no extension element.
        var state = Required(profile, "state", "state").ToUpperInvariant(); var zip = Digits(Required(profile, "zip", "ZIP code"));
        if (!Regex.IsMatch(state, "^[A-Z]{2}$") || (zip.Length != 5 && zip.Length != 9)) throw new InvalidDataException("The transmitter US state must be two letters and ZIP must have 5 or 9 digits.");
        var us = new List<object> { first }; if (line2.Length > 0) us.Add(A("AddressLine2Txt", line2)); us.Add(I("CityNm", city)); us.Add(A("USStateCd", state)); us.Add(I("USZIPCd", zip[..5])); if (zip.Length == 9) us.Add(I("USZIPExtensionCd", zip[5..]));
        return A("MailingAddressGrp", A("USAddressGrp", us.ToArray()));
    }
    private static XElement Contact(string first, string last) => A("ContactNameGrp", A("PersonFirstNm", first), A("PersonLastNm", last));

    /// <summary>
    /// Repeats the year, prior-year and type gate so it cannot build a manifest for other settings
    /// even when called on its own. It binds the manifest to the data file through the file name,
    /// the byte length and the SHA-256 of dataBytes, which must be the exact bytes later written.
    /// </summary>
    private static XDocument MakeManifest(JsonElement profile, JsonElement settings, char letter, string tcc, string dataFileName, int recipientCount, int payerCount, byte[] dataBytes, DateTime timestampUtc)
    {
        // Falls back to businessName; it throws, with the line-1 label, only when both names are
        // empty.
        var line1 = Val(profile, "businessNameLine1"); if (line1.Length == 0) line1 = Required(profile, "businessName", "business name line 1");
        var line2 = Val(profile, "businessNameLine2"); var paymentYear = Val(settings, "paymentYear"); var priorYear = Bool(settings, "priorYear"); var test = Bool(settings, "testFile"); var foreignProfile = Bool(settings, "transmitterForeignEntity"); var transmissionType = Val(settings, "transmissionType");
        if (paymentYear != "2026" || priorYear || (transmissionType != "O" && transmissionType != "C" && transmissionType != "R")) throw new InvalidDataException("Only TY2026 original, correction and full replacement XML is supported.");
        var ein = EmployerEin(Required(profile, "ein", "EIN")); var phone = Phone(Required(profile, "phone", "contact telephone")); var contactFirst = Required(profile, "contactFirst", "contact first name"); var contactLast = Required(profile, "contactLast", "contact last name");
        // The software ID is chosen by form family alone.
        var softwareId = letter == 'B' ? "26A0000001" : "26A0000002";
        // Lowercase hex of the exact data bytes; VerifySavedPair compares it with a hash of the
        // file read back, so dataBytes must not change after this.
        var checksum = Convert.ToHexString(SHA256.HashData(dataBytes)).ToLowerInvariant();
        var company = A("CompanyInformationGrp", A("CompanyNm", line1), CompanyAddress(profile, foreignProfile), Contact(contactFirst, contactLast), A("ContactPhoneNum", phone));
        // For test files the vendor contact reuses the company contact name and phone; production
        // files require separate vendor name and phone fields.
        var vendor = A("VendorInformationGrp", A("VendorCd", "V"), Contact(test ? contactFirst : Required(profile, "vendorFirst", "software vendor first name"), test ? contactLast : Required(profile, "vendorLast", "software vendor last name")), A("ContactPhoneNum", test ? phone : Phone(Required(profile, "vendorPhone", "software vendor telephone"))));
        // A fresh GUID joined by colons with the TCC and fixed segments; a D-format GUID has no
        // colons, so Split(':')[0] in VerifySavedPair returns exactly the GUID.
        var transmissionId = Guid.NewGuid().ToString("D", System.Globalization.CultureInfo.InvariantCulture) + ":SYS12:" + tcc + "::T";
        // Seconds precision with a literal Z; the format does not convert, so callers must pass a
        // UTC time.
        var uiHeader = new XElement(BusinessHeader + "ACABusinessHeader", new XAttribute(Wsu + "Id", "ID1"), A("UniqueTransmissionId", transmissionId), I("Timestamp", timestampUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)));
        var titleParts = new List<object> { A("BusinessNameLine1Txt", line1) }; if (line2.Length > 0) titleParts.Add(A("BusinessNameLine2Txt", line2));
        // Children are listed in schema order; OriginalReceiptId is null unless the type is R, and
        // XElement skips null content, so no empty element is written.
        var manifest = A("ACATransmitterManifestReqDtl", new XAttribute(Wsu + "Id", "ID2"), A("PaymentYr", paymentYear), A("PriorYearDataInd", priorYear ? "1" : "0"), I("EIN", ein), A("TransmissionTypeCd", transmissionType), A("TestFileCd", test ? "T" : "P"), transmissionType == "R" ? A("OriginalReceiptId", Required(settings, "originalReceiptId", "original rejected receipt ID")) : null, A("TransmitterForeignEntityInd", foreignProfile ? "1" : "0"), A("TransmitterNameGrp", titleParts.ToArray()), company, vendor, A("TotalPayeeRecordCnt", recipientCount), A("TotalPayerRecordCnt", payerCount), A("SoftwareId", softwareId), A("FormTypeCd", "1094/1095" + letter), I("BinaryFormatCd", "application/xml"), I("ChecksumAugmentationNum", checksum), A("AttachmentByteSizeNum", dataBytes.Length), A("DocumentSystemFileNm", dataFileName));
        // Declaring the prefixes fixes them in the saved text; without them LINQ to XML would
        // generate its own prefixes, which changes the bytes but not the meaning.
        var document = new XElement(Ui + "ACAUIBusinessHeader", new XAttribute(XNamespace.Xmlns + "acaui", Ui.NamespaceName), new XAttribute(XNamespace.Xmlns + "airty26", Air.NamespaceName), new XAttribute(XNamespace.Xmlns + "irs", Irs.NamespaceName), new XAttribute(XNamespace.Xmlns + "acabushdr", BusinessHeader.NamespaceName), new XAttribute(XNamespace.Xmlns + "wsu", Wsu.NamespaceName), new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName), uiHeader, manifest);
        return new XDocument(new XDeclaration("1.0", "utf-8", null), document);
    }
    /// <summary>
    /// Data and manifest share these writer settings (two-space indent, LF newlines, declaration,
    /// UTF-8 without BOM), so the manifest hash describes bytes in exactly this form.
    /// </summary>
    private static byte[] ToBytes(XDocument document)
    {
        using var ms = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = Utf8, OmitXmlDeclaration = false, Indent = true, IndentChars = "  ", NewLineChars = "\n", CloseOutput = false, NewLineHandling = NewLineHandling.None };
        // The writer must be disposed before ToArray so its buffered output reaches the stream;
        // CloseOutput false keeps the stream open for that.
        using (var writer = XmlWriter.Create(ms, settings)) document.Save(writer);
        return ms.ToArray();
    }

    /// <summary>
    /// Loads the three message schemas from the TY2026 folder under the application directory;
    /// XmlUrlResolver lets them pull in the schemas they import by relative path.
    /// </summary>
    private static XmlSchemaSet OfficialSchemas()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "irs-schemas", "TY2026");
        if (!Directory.Exists(root)) throw new InvalidDataException("The TY2026 XSDs were not installed. Rebuild the full project with BUILD.bat.");
        var msgFolder = Path.Combine(root, "MSG");
        string[] names = ["IRS-ACAUserInterfaceHeaderMessage.xsd", "IRS-Form1094-1095BTransmitterUpstreamMessage.xsd", "IRS-Form1094-1095CTransmitterUpstreamMessage.xsd"];
        // Besides the three named files, at least seven .xsd files must exist anywhere below the
        // folder.
        if (names.Any(n => !File.Exists(Path.Combine(msgFolder, n))) || Directory.GetFiles(root, "*.xsd", SearchOption.AllDirectories).Length < 7)
            throw new InvalidDataException("The TY2026 IRS XSD library is incomplete.");
        var schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
        foreach (var name in names) schemas.Add(null, Path.Combine(msgFolder, name));
        // Compile resolves all imports up front, so a broken schema tree fails here, before any
        // data is checked.
        schemas.Compile();
        return schemas;
    }

    /// <summary>
    /// DTDs are refused and no external resolution is done while reading the checked bytes; only
    /// errors are counted, warnings are ignored, and reading stops after the first error, so only
    /// its message is reported.
    /// </summary>
    private static void CheckXsd(byte[] xmlBytes, XmlSchemaSet schemas, string label)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, Schemas = schemas, ValidationType = ValidationType.Schema, MaxCharactersInDocument = MaxPayloadBytes + 10000L, ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings };
        int errors = 0; string? firstProblem = null;
        // Without a handler the reader would throw on the first schema error; the handler keeps
        // the first message and lets the loop end.
        settings.ValidationEventHandler += (_, e) => { if (e.Severity == XmlSeverityType.Error) { errors++; firstProblem ??= e.Message; } };
        using var input = new MemoryStream(xmlBytes);
        // A malformed document throws XmlException from Read, which is rewrapped with its line and
        // column; schema errors arrive through the handler instead.
        try { using var reader = XmlReader.Create(input, settings); while (reader.Read()) { if (errors > 0) break; } }
        catch (XmlException ex) { throw new InvalidDataException($"{label} is not well-formed XML at line {ex.LineNumber}, column {ex.LinePosition}.", ex); }
        if (errors != 0) throw new InvalidDataException($"{label} failed the TY2026 IRS XSD: {firstProblem}");
    }
    /// <summary>
    /// Reads both files back from disk and validates each. It then checks that the manifest names
    /// this data file, that its SHA-256 matches the saved bytes, and that its declared size equals
    /// the saved length. Any mismatch throws, and WritePairs then deletes the files it created.
    /// </summary>
    private static object VerifySavedPair(PendingPair pair, string folder, XmlSchemaSet schemas)
    {
        var dataPath = Path.Combine(folder, pair.DataName); var manifestPath = Path.Combine(folder, pair.ManifestName);
        var savedData = File.ReadAllBytes(dataPath); var savedManifest = File.ReadAllBytes(manifestPath);
        CheckXsd(savedData, schemas, "Saved form-data XML"); CheckXsd(savedManifest, schemas, "Saved manifest XML");
        // Single() throws if an element is missing or repeated, which also aborts the export.
        var doc = XDocument.Parse(Utf8.GetString(savedManifest));
        var attachment = doc.Descendants(Air + "DocumentSystemFileNm").Single().Value;
        var checksum = doc.Descendants(Irs + "ChecksumAugmentationNum").Single().Value;
        var sizeText = doc.Descendants(Air + "AttachmentByteSizeNum").Single().Value;
        bool attachmentOk = string.Equals(attachment, pair.DataName, StringComparison.Ordinal);
        // Compares the stored hex with a fresh hash of the bytes actually on disk, ignoring case.
        bool shaOk = string.Equals(checksum, Convert.ToHexString(SHA256.HashData(savedData)).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase);
        // NumberStyles.None rejects signs, spaces and separators, so only a plain digit string can
        // match the saved length.
        bool sizeOk = long.TryParse(sizeText, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long declaredSize) && declaredSize == savedData.Length;
        if (!attachmentOk || !shaOk || !sizeOk) throw new InvalidDataException("The saved AIR XML pair failed its filename, SHA-256 or byte-length integrity check. Newly created files were removed.");
        var txidParts = doc.Descendants(Air + "UniqueTransmissionId").Single().Value.Split(':');
        // The boolean flags are fixed true because reaching this point means every check above
        // passed.
        return new { formFamily = pair.Letter.ToString(), transmissionUuid = txidParts[0], dataSha256 = checksum, manifestWellFormed = true, dataWellFormed = true, manifestXsdValid = true, dataXsdValid = true, checksumMatches = shaOk, sizeMatches = sizeOk, documentFileNameMatches = attachmentOk };
    }

    /// <summary>
    /// The declared counts must equal the number of 1094 and 1095 detail elements anywhere in the
    /// document; the correction flags are then checked against the transmission type.
    /// </summary>
    private static void VerifyCorrectionComposition(XDocument data, char letter, string filingType, int recipientCount, int payerCount)
    {
        string payer = letter == 'B' ? "Form1094BUpstreamDetail" : "Form1094CUpstreamDetail";
        string recipient = letter == 'B' ? "Form1095BUpstreamDetail" : "Form1095CUpstreamDetail";
        var payers = data.Descendants(Air + payer).ToList();
        var recipients = data.Descendants(Air + recipient).ToList();
        if (payers.Count != payerCount || recipients.Count != recipientCount) throw new InvalidDataException("Declared 1094/1095 counts do not match the actual form-data XML.");
        if (filingType == "O" || filingType == "R")
        {
            // Originals and replacements need at least one recipient, no
            // OriginalUniqueSubmissionId, and no record with CorrectedInd 1; a record without
            // CorrectedInd counts as uncorrected.
            if (recipientCount < 1 || data.Descendants(Air + "OriginalUniqueSubmissionId").Any() || payers.Any(t => (string?)t.Element(Air + "CorrectedInd") == "1") || recipients.Any(r => (string?)r.Element(Air + "CorrectedInd") == "1")) throw new InvalidDataException("Original AIR transmissions must contain only uncorrected 1094/1095 records.");
            return;
        }
        // WritePairs already limits the type to O, C or R, so only a direct caller reaches this
        // throw.
        if (filingType != "C") throw new InvalidDataException("Unsupported AIR transmission type.");
        if (letter == 'B')
        {
            // Every 1095-B must carry CorrectedInd 1 and a CorrectedRecordRecipientGrp; the 1094-B
            // records are not checked in this case.
            if (recipientCount < 1 || recipients.Any(r => (string?)r.Element(Air + "CorrectedInd") != "1" || r.Element(Air + "CorrectedRecordRecipientGrp") == null)) throw new InvalidDataException("1095-B corrections need corrected indicators and accepted-original record references.");
            return;
        }
        // For C corrections the recipient count picks the case: zero recipients means a
        // 1094-C-only correction, in which every 1094-C must be corrected, authoritative and carry
        // CorrectedSubmissionInfoGrp. Otherwise corrected 1095-C records need a plain 1094-C.
        if (recipientCount == 0)
        {
            if (payers.Any(t => (string?)t.Element(Air + "CorrectedInd") != "1" || (string?)t.Element(Air + "AuthoritativeTransmittalInd") != "1" || t.Element(Air + "CorrectedSubmissionInfoGrp") == null)) throw new InvalidDataException("A 1094-C-only correction must be authoritative, corrected, and reference the accepted original.");
        }
        else if (recipients.Any(r => (string?)r.Element(Air + "CorrectedInd") != "1" || r.Element(Air + "CorrectedRecordRecipientGrp") == null) || payers.Any(t => (string?)t.Element(Air + "CorrectedInd") != "0" || (string?)t.Element(Air + "AuthoritativeTransmittalInd") != "0" || t.Element(Air + "CorrectedSubmissionInfoGrp") != null)) throw new InvalidDataException("Corrected 1095-C records require a non-authoritative, uncorrected 1094-C with no 1094-C correction detail.");
    }

    /// <summary>
    /// Order matters: every input is validated and every pair is built and checked in memory first,
    /// the registration and usage calls come next, and only then is anything written, so any
    /// earlier failure leaves the folder unchanged.
    /// </summary>
    internal static object WritePairs(string payloadJson, string folder, string tcc, string role = "aats-developer")
    {
        if (string.IsNullOrWhiteSpace(tcc) || !TccPattern.IsMatch(tcc)) throw new InvalidDataException("Save a valid AIR TCC for the selected role first.");
        // Relative paths such as out\files are rejected; the 100,000,000-byte cap applies to the
        // UTF-8 size of the whole JSON.
        if (!Path.IsPathFullyQualified(folder)) throw new InvalidDataException("Choose a secure local folder."); if (Utf8.GetByteCount(payloadJson) > 100_000_000) throw new InvalidDataException("Export is too large.");
        // The JsonElements drawn from this document are valid only while it is undisposed, which
        // is the whole method.
        using var document = JsonDocument.Parse(payloadJson, new JsonDocumentOptions { MaxDepth = 64 });
        var root = document.RootElement; if (!root.TryGetProperty("transmitterProfile", out var profile) || profile.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Complete the AIR transmitter profile before exporting.");
        if (!root.TryGetProperty("manifestSettings", out var settings) || settings.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Complete the AIR manifest information before exporting.");
        var testFile = Bool(settings, "testFile");
        // Test files require the role aats-developer; production files require
        // production-transmitter or production-issuer. For example, testFile false with
        // aats-developer fails the first comparison, and testFile true with production-issuer
        // fails it as well.
        if (testFile != (role == "aats-developer") || (!testFile && role != "production-transmitter" && role != "production-issuer")) throw new InvalidDataException("AIR role and environment do not match.");
        var filingType = Val(settings, "transmissionType");
        // The same gate MakeManifest applies, run early so a bad request is rejected before the
        // schemas are loaded.
        if (Val(settings, "paymentYear") != "2026" || Bool(settings, "priorYear") || (filingType != "O" && filingType != "C" && filingType != "R")) throw new InvalidDataException("Only TY2026 original, correction and full-transmission replacement XML is enabled.");
        // One or two groups, since B and C may each appear at most once.
        if (!root.TryGetProperty("pairs", out var pairs) || pairs.ValueKind != JsonValueKind.Array || pairs.GetArrayLength() is < 1 or > 2) throw new InvalidDataException("Create separate B and C AIR data groups before export.");
        if (filingType == "R")
        {
            var oldReceipt = Required(settings, "originalReceiptId", "original rejected receipt ID");
            // The receipt is an optional AATS prefix, 1094B or 1094C, two digits and eight digits.
            // The prefix must be present exactly when testFile is true, and only one group is
            // allowed; the loop then requires that group's letter to match the receipt.
            if (!Regex.IsMatch(oldReceipt, @"^(AATS)?1094[BC]-[0-9]{2}-[0-9]{8}$") || oldReceipt.StartsWith("AATS", StringComparison.OrdinalIgnoreCase) != testFile || pairs.GetArrayLength() != 1) throw new InvalidDataException("Replacement requires a single matching original receipt and form family/environment.");
        }
        // The schemas are loaded once and used for every data file, manifest and saved-file check;
        // families rejects a second B or C.
        var schemas = OfficialSchemas(); var prepared = new List<PendingPair>(); var families = new HashSet<char>();
        foreach (var group in pairs.EnumerateArray())
        {
            var formFamily = Val(group, "letter"); if (formFamily is not ("B" or "C")) throw new InvalidDataException("Unknown ACA form family."); var letter = formFamily[0];
            if (filingType == "R") { var oldReceipt = Val(settings, "originalReceiptId"); if (!oldReceipt.Contains("1094" + letter + "-", StringComparison.Ordinal)) throw new InvalidDataException("Replacement receipt form family does not match."); }
            if (!families.Add(letter)) throw new InvalidDataException("Duplicate ACA form family in request.");
            // The raw size is checked before parsing; the formatted bytes are checked again,
            // because indentation can change the length.
            var xml = Required(group, "xml", "form-data XML"); if (Utf8.GetByteCount(xml) > MaxPayloadBytes) throw new InvalidDataException("A form-data XML exceeds 95 MB.");
            XDocument parsedDocument;
            // DTDs are prohibited and no resolver is set, so a document with a DOCTYPE fails to
            // parse.
            try { using var textReader = new StringReader(xml); var parseSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }; using var xmlReader = XmlReader.Create(textReader, parseSettings); parsedDocument = XDocument.Load(xmlReader); }
            catch (XmlException ex) { throw new InvalidDataException($"Form-data XML is not well formed at line {ex.LineNumber}, column {ex.LinePosition}.", ex); }
            if (!testFile)
            {
                // Production only: any TestScenarioId, any corrected-ID element starting with
                // AATS, or any EIN, TIN or SSN element starting with 000 rejects the file. The
                // LocalName tests match these names in any namespace.
                if (parsedDocument.Descendants(Air + "TestScenarioId").Any() || parsedDocument.Descendants().Any(e => e.Name.LocalName is "CorrectedUniqueRecordId" or "CorrectedUniqueSubmissionId" && e.Value.StartsWith("AATS", StringComparison.OrdinalIgnoreCase)) || parsedDocument.Descendants().Any(e => e.Name.LocalName is "EIN" or "EmployerEIN" or "SSN" or "TIN" or "CorrectedRecRecipientTIN" or "CorrectedSubmissionPayerTIN" && Regex.IsMatch(e.Value, @"^000"))) throw new InvalidDataException("AATS scenario data, test TINs or AATS receipts cannot be exported to production.");
                // For the issuer role, every 1094 record's first EmployerEIN must equal the
                // digit-only profile EIN; a record without EmployerEIN gives null and fails.
                if (role == "production-issuer" && parsedDocument.Descendants(Air + (letter == 'B' ? "Form1094BUpstreamDetail" : "Form1094CUpstreamDetail")).Any(t => t.Descendants(Irs + "EmployerEIN").FirstOrDefault()?.Value != EmployerEin(Required(profile, "ein", "EIN")))) throw new InvalidDataException("An issuer TCC may file only for its own EIN. Select the transmitter role for other employers.");
            }
            // These re-serialised bytes, not the caller's text, are what gets validated, hashed
            // and written.
            var dataBytes = ToBytes(parsedDocument); if (dataBytes.Length > MaxPayloadBytes) throw new InvalidDataException("A formatted form-data XML exceeds 95 MB.");
            var expectedRoot = letter == 'B' ? "Form109495BTransmittalUpstream" : "Form109495CTransmittalUpstream";
            var expectedNamespace = $"urn:us:gov:treasury:irs:msg:form1094-1095{letter}transmitterupstreammessage";
            // The root is read from the caller's text; MoveToContent skips the declaration,
            // comments and whitespace to reach the first element.
            using (var formDataReader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                formDataReader.MoveToContent();
                // A B group whose root is Form109495CTransmittalUpstream fails here, even though
                // the schema set accepts both families.
                if (formDataReader.LocalName != expectedRoot || formDataReader.NamespaceURI != expectedNamespace) throw new InvalidDataException("Form-data XML has the wrong TY2026 IRS root or namespace.");
            }
            CheckXsd(dataBytes, schemas, $"Form 1094/1095-{letter} XML");
            // recipientCount may be zero, for a 1094-C-only correction; transmittalCount must be
            // at least 1, and a value such as "3.0" fails int parsing.
            if (!int.TryParse(Val(group, "recipientCount"), out int recipientCount) || recipientCount < 0 || !int.TryParse(Val(group, "transmittalCount"), out int payerCount) || payerCount < 1) throw new InvalidDataException("The 1094/1095 record counts are missing.");
            VerifyCorrectionComposition(parsedDocument, letter, filingType, recipientCount, payerCount);
            // Names use a millisecond UTC stamp. If either name already exists in the folder, or
            // an earlier pair in this request used it, the stamp moves forward 1 ms and the name
            // is rebuilt.
            var unique = DateTime.UtcNow; string dataName; string manifestName;
            do
            {
                var stamp = unique.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture);
                dataName = $"1094{letter}_Request_{tcc}_{stamp}.xml"; manifestName = "Manifest_" + dataName;
                unique = unique.AddMilliseconds(1);
            } while (File.Exists(Path.Combine(folder, dataName)) || File.Exists(Path.Combine(folder, manifestName)) || prepared.Any(p => p.DataName == dataName));
            // The manifest takes its own timestamp, so it can differ slightly from the stamp in
            // the file name.
            var manifestBytes = ToBytes(MakeManifest(profile, settings, letter, tcc, dataName, recipientCount, payerCount, dataBytes, DateTime.UtcNow));
            CheckXsd(manifestBytes, schemas, "AIR AATS manifest");
            prepared.Add(new PendingPair(letter, dataName, dataBytes, manifestName, manifestBytes, recipientCount));
        }
        // Both calls run after every pair is prepared and before any write; AnnualUsage.Reserve is
        // called only for production files.
        SoftwareRegistration.RequireCount(prepared.Sum(p => p.Count)); if (!testFile) AnnualUsage.Reserve(2026, AnnualUsage.FromAir(root));
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        // created lists only the files this call opened, so cleanup never removes files that were
        // there before.
        var created = new List<string>(); var results = new List<object>();
        try
        {
            foreach (var pair in prepared)
            {
                var dataPath = Path.Combine(folder, pair.DataName); var manifestPath = Path.Combine(folder, pair.ManifestName);
                // CreateNew throws if the file exists rather than overwriting it; the path is
                // recorded right after the stream opens, so a failed write is still removed.
                using (var stream = new FileStream(dataPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created.Add(dataPath); stream.Write(pair.Data); }
                using (var stream = new FileStream(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created.Add(manifestPath); stream.Write(pair.Manifest); }
                // A failure while verifying the second pair also removes the first pair's files.
                results.Add(VerifySavedPair(pair, folder, schemas));
            }
        }
        catch { foreach (var path in created) { try { File.Delete(path); } catch { } } throw; }
        // The true flags are fixed because any failed check has already thrown; submitted is
        // always false.
        return new { pairCount = prepared.Count, recipientCount = prepared.Sum(p => p.Count), validations = results, schemaValidated = true, xmlWellFormed = true, indentedXml = true, environment = testFile ? "AATS" : "PRODUCTION", outputFolder = folder, submitted = false, warning = "Both IRS TY2026 XSDs and saved-file SHA-256/size integrity checks passed locally. IRS business rules and exact AATS scenario answers are NOT certified. No transmission was performed." };
    }
}
