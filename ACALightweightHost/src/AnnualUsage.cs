/*
 * Tracks, per Windows account and tax year, how many distinct 1095 recipients have had output
 * produced, and refuses output beyond the registered record limit. Items come from print jobs
 * (ReservePrint, FromPacket) or AIR XML pairs (FromAir). Reserve runs under a cross-process mutex:
 * it reads the protected ledger, applies the items against the limit, then writes the ledger back
 * through a temporary file and sets a registry marker. Recipients are stored only as HMAC keys,
 * and a correction maps its original and current keys to one canonical key so it counts once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace ACALightweightHost;

/// <summary>
/// Annual recipient allowance. Storage and software registration are separate:
/// a supported-software upgrade cannot erase current-form annual usage.
/// </summary>
static class AnnualUsage
{
    /// <summary>
    /// Aliases maps each recipient key to a canonical key; the allowance used is the number of
    /// distinct canonical values, not the number of keys.
    /// </summary>
    public sealed class Ledger
    {
        /// <summary>
        /// A new ledger gets a random 32-byte HMAC secret, which Read checks for. Keys from one
        /// ledger therefore never match keys from another.
        /// </summary>
        public byte[] Secret { get; set; } = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        public Dictionary<string, string> Aliases { get; set; } = [];
    }

    /// <summary>
    /// The Original* fields stay empty unless the record is a correction.
    /// </summary>
    internal sealed record Item(string Ein, string Form, string Tin, string First, string Last, string Dob,
        string OriginalTin = "", string OriginalFirst = "", string OriginalLast = "");

    private const string RegistryRoot = @"SOFTWARE\LANRERIA\ACA1094_1095";
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("LANRERIA ACA annual usage v1");
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "ACA1094_1095");
    private static string PathFor(int year) => Path.Combine(Folder, $"annual-usage-{year}.dat");

    /// <summary>
    /// The Local\ mutex name serializes callers within the same session. An abandoned mutex still
    /// passes ownership to this thread, so it is treated as acquired and released in the finally
    /// block.
    /// </summary>
    private static T Locked<T>(Func<T> f)
    {
        using var mutex = new Mutex(false, @"Local\LANRERIA-ACA-AnnualUsage-v1");
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException("Annual usage storage is busy. Try again.");
            return f();
        }
        finally { if (acquired) mutex.ReleaseMutex(); }
    }

    private static Ledger Read(int year)
    {
        // Only tax year 2026 is accepted.
        if (year != 2026) throw new InvalidDataException("Annual allowance supports tax year 2026 only.");
        var path = PathFor(year);
        // A missing file gives an empty ledger only if the registry marker was never set. Once
        // Reserve has written it, deleting the file makes every later read fail.
        if (!File.Exists(path))
        {
            using var s = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRoot);
            if (s?.GetValue("AnnualUsageInitialized-" + year) is not null)
                throw new IOException("Annual usage file is missing. Restore the original Windows-account usage file or contact LANRERIA Corporation.");
            return new();
        }
        // CurrentUser scope ties the file to this Windows account, so a file from another account
        // fails to decrypt here.
        var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var ledger = JsonSerializer.Deserialize<Ledger>(clear) ?? throw new IOException("Annual usage storage is invalid.");
            if (ledger.Secret.Length != 32 || ledger.Aliases is null) throw new IOException("Annual usage storage is invalid.");
            return ledger;
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    /// <summary>
    /// Example: aliases {A→A, B→A, C→C} give a count of 2, because B is a correction of A.
    /// </summary>
    private static int Count(Ledger l) => l.Aliases.Values.Distinct(StringComparer.Ordinal).Count();

    internal static int Used(int year) => Locked(() => Count(Read(year)));

    /// <summary>
    /// Example: "12-3456789" becomes "123456789".
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
    /// <summary>
    /// Example: " mary  ann smith " becomes "MARY ANN SMITH".
    /// </summary>
    private static string Norm(string s) => string.Join(' ', s.Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns a 64-character uppercase hex HMAC of "ein|form|identity". The identity is the
    /// 9-digit TIN if there is one; otherwise, for 1095-B only, it is name plus birth date. Dob
    /// comes from the current fields in both modes.
    /// </summary>
    private static string Key(Ledger l, Item i, bool original)
    {
        var ein = Digits(i.Ein);
        var tin = Digits(original ? i.OriginalTin : i.Tin);
        string identity;
        // This single check covers both a 9-digit EIN and a form of 1095-B or 1095-C.
        if (ein.Length != 9 || i.Form is not ("1095-B" or "1095-C"))
            throw new InvalidDataException("A valid employer/issuer EIN is required for annual recipient accounting.");
        if (tin.Length == 9) identity = "TIN|" + tin;
        else
        {
            var first = Norm(original ? i.OriginalFirst : i.First);
            var last = Norm(original ? i.OriginalLast : i.Last);
            if (i.Form != "1095-B" || first.Length == 0 || last.Length == 0
                || !DateTime.TryParseExact(i.Dob, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                // For the original side, missing identity returns "" so the correction simply adds
                // no alias.
                if (!original) throw new InvalidDataException("Recipient needs a full TIN, or for 1095-B a name and birth date, before producing recipient output.");
                return "";
            }
            identity = "DOB|" + first + "|" + last + "|" + i.Dob;
        }
        return Convert.ToHexString(HMACSHA256.HashData(l.Secret, System.Text.Encoding.UTF8.GetBytes(ein + "|" + i.Form + "|" + identity)));
    }

    /// <summary>
    /// Mutates the ledger in place. If it throws partway through, Reserve never saves the ledger,
    /// so the partial changes are discarded.
    /// </summary>
    internal static int Apply(Ledger l, IEnumerable<Item> items, int limit)
    {
        var count = Count(l);
        foreach (var i in items)
        {
            var na = Key(l, i, false);
            // The original key is built only when OriginalTin or OriginalFirst is present.
            var oa = i.OriginalTin.Length > 0 || i.OriginalFirst.Length > 0 ? Key(l, i, true) : "";
            var currentExists = l.Aliases.TryGetValue(na, out var currentCanonical);
            string? originalCanonical = null;
            var originalExists = oa.Length > 0 && l.Aliases.TryGetValue(oa, out originalCanonical);
            // Both keys are already known but belong to different recipients. Linking them would
            // merge two counted recipients and lower the count, so this refuses.
            if (currentExists && originalExists && currentCanonical != originalCanonical)
                throw new InvalidDataException("Correction links two previously counted recipients. Contact LANRERIA Corporation before continuing.");
            var canonical = currentExists ? currentCanonical! : originalExists ? originalCanonical! : na;
            // Example: an existing recipient, or a correction whose original key is known, reuses
            // that canonical key and the count stays the same.
            if (!currentExists && !originalExists) count++;
            // The check runs for every item, even known ones. If the stored count already exceeds
            // a limit that has since been lowered, the first item throws.
            if (count > limit)
                throw new InvalidOperationException($"Annual allowance exceeded: {limit:N0} distinct recipient forms for TY2026. Upgrade in Register Software. New projects do not reset this allowance.");
            l.Aliases[na] = canonical;
            if (oa.Length > 0) l.Aliases[oa] = canonical;
        }
        return count;
    }

    internal static void Reserve(int year, IEnumerable<Item> items)
    {
        // Materializing here runs lazy sources such as FromAir's XML parsing before the lock is
        // taken. An empty input returns without checking registration.
        var materialized = items.ToArray();
        if (materialized.Length == 0) return;
        Locked(() => {
            var reg = SoftwareRegistration.Status();
            if (!reg.Registered) throw new InvalidOperationException("Register Software before producing recipient output.");
            var ledger = Read(year);
            Apply(ledger, materialized, reg.RecordLimit);
            Directory.CreateDirectory(Folder);
            // The temporary file sits in the same folder, and the move with overwrite replaces the
            // old ledger in one step.
            var path = PathFor(year); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var clear = JsonSerializer.SerializeToUtf8Bytes(ledger);
            try
            {
                File.WriteAllBytes(tmp, ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser));
                File.Move(tmp, path, true);
                // The marker is set only after the new file is in place, so a failed write leaves
                // a first-run state that is still accepted.
                using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryRoot, true) ?? throw new IOException("Cannot record annual usage initialization.");
                k.SetValue("AnnualUsageInitialized-" + year, 1, RegistryValueKind.DWord);
            }
            finally { CryptographicOperations.ZeroMemory(clear); if (File.Exists(tmp)) File.Delete(tmp); }
            // The zero exists only to fit Locked<T>.
            return 0;
        });
    }

    /// <summary>
    /// A missing or non-string property yields "".
    /// </summary>
    private static string S(JsonElement j, string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static Item FromPacket(JsonElement packet)
    {
        var r = packet.GetProperty("recipient"); var e = packet.GetProperty("employer");
        // The original identity fields are read only when "corrected" is the JSON literal true.
        var corrected = r.TryGetProperty("corrected", out var c) && c.ValueKind == JsonValueKind.True;
        return new(
            S(e, "ein"), S(packet, "recordType"), S(r, "tin"), S(r, "first"), S(r, "last"), S(r, "dob"),
            corrected ? S(r, "originalTin") : "", corrected ? S(r, "originalFirst") : "", corrected ? S(r, "originalLast") : "");
    }
    /// <summary>
    /// Jobs whose recordType does not start with "1095-" are ignored. A 1095 type other than B or C
    /// gets through this test and then throws in Key.
    /// </summary>
    internal static void ReservePrint(JsonElement job)
    {
        if (S(job, "recordType").StartsWith("1095-"))
            Reserve(job.GetProperty("taxYear").GetInt32(), job.GetProperty("records").EnumerateArray().Select(FromPacket));
    }

    private static System.Xml.Linq.XElement? Child(System.Xml.Linq.XElement? e, string name)
    {
        // Matching is by local name, so namespaces are ignored, and a null parent yields null all
        // the way down.
        if (e is null) return null;
        return e.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    }
    private static string V(System.Xml.Linq.XElement? e, string name) => Child(e, name)?.Value ?? "";

    // Recipient-level identity is employer-qualified, not globally normalized.
    // Using the same EIN/form with the same SSN/TIN, or the same EIN/form with
    // the same name+DOB, counts once across corrections and batches.
    internal static IEnumerable<Item> FromAir(JsonElement root)
    {
        foreach (var p in root.GetProperty("pairs").EnumerateArray())
        {
            using var sr = new StringReader(S(p, "xml"));
            // A DTD throws, no external resources are resolved, and documents over the character
            // cap throw.
            using var reader = System.Xml.XmlReader.Create(sr, new System.Xml.XmlReaderSettings {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 125 * 1024 * 1024
            });
            var d = System.Xml.Linq.XDocument.Load(reader);
            foreach (var doc in d.Descendants().Where(e => e.Name.LocalName is "Form1094BUpstreamDetail" or "Form1094CUpstreamDetail"))
            {
                // The monthly flag marks the 1094-B/1095-B layout. Otherwise the code reads the
                // 1094-C/1095-C layout.
                var monthly = doc.Name.LocalName == "Form1094BUpstreamDetail";
                // For 1094-B the EIN sits directly under the detail element; for 1094-C it sits
                // under EmployerInformationGrp.
                var ein = monthly ? V(doc, "EmployerEIN") : V(Child(doc, "EmployerInformationGrp"), "EmployerEIN");
                foreach (var rec in doc.Elements().Where(e => e.Name.LocalName == (monthly ? "Form1095BUpstreamDetail" : "Form1095CUpstreamDetail")))
                {
                    var info = Child(rec, monthly ? "ResponsibleIndividualGrp" : "EmployeeInfoGrp");
                    var per = Child(info, monthly ? "ResponsibleIndividualName" : "OtherCompletePersonName");
                    // Without a correction group the original fields come back empty, so Apply
                    // builds no original key.
                    var corr = Child(rec, "CorrectedRecordRecipientGrp");
                    var corrName = Child(corr, "CorrectedRecRecipientPrsnName");
                    yield return new(ein, monthly ? "1095-B" : "1095-C",
                        V(info, monthly ? "TIN" : "SSN"), V(per, "PersonFirstNm"), V(per, "PersonLastNm"), V(info, "BirthDt"),
                        V(corr, "CorrectedRecRecipientTIN"), V(corrName, "PersonFirstNm"), V(corrName, "PersonLastNm"));
                }
            }
        }
    }
}
