/*
 * Manages a per-user installation ID and an annual license passcode, all kept under one
 * current-user registry key. UserId creates the ID once and reuses it. RenewalRequest appends a
 * request day to that ID. Register accepts a passcode only if Compute over that request reproduces
 * it for some tier, then stores the start day and passcode. Status rebuilds the edition from the
 * stored values on every call, derives one-year validity and the record limit, and RequireCount
 * enforces that limit.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ACALightweightHost;
internal static class SoftwareRegistration
{
    internal const string RegistryPath = @"SOFTWARE\LANRERIA\ACA1094_1095";
    private const string LicenseSecret = "LICENSE-SECRET-PLACEHOLDER";
    internal const int TechnicalLimit = 300_000;
    internal const int TrialLimit = 10;
    internal static string UserId()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true) ?? throw new InvalidOperationException("Cannot open ACA registration storage.");
        var existing = ((key.GetValue("Installation ID") as string) ?? "").Trim().ToUpperInvariant();
        // A missing or malformed stored value (checked after trimming and upper-casing) is
        // replaced, so the ID stays stable once a valid one is written.
        if (System.Text.RegularExpressions.Regex.IsMatch(existing, "^ACA-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}$")) return existing;
        // Six random bytes give twelve hex characters, split into three groups of four, e.g.
        // "1A2B3C4D5E6F" becomes "ACA-1A2B-3C4D-5E6F".
        var r = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        var id = "ACA-" + r[..4] + "-" + r[4..8] + "-" + r[8..12];
        key.SetValue("Installation ID", id, RegistryValueKind.String);
        return id;
    }
    /// <summary>
    /// Any name outside the three tiers, including the empty edition Status passes when not
    /// currently registered, gets TrialLimit.
    /// </summary>
    internal static int Limit(string edition) => edition switch
    {
        "Starter" => 1000,
        "Business" => 5000,
        "Enterprise" => TechnicalLimit,
        _ => TrialLimit
    };
    internal static void RequireCount(int count)
    {
        var status = Status();
        // Status is re-read on each check, so an expired license drops back to the trial limit;
        // negative counts are rejected as well.
        if (count < 0 || count > status.RecordLimit)
            throw new InvalidOperationException(status.EditionName + " allows up to " + status.RecordLimit.ToString("N0") + " recipient records per project. Upgrade in Register Software or reduce the project count.");
    }
    internal static string Compute(string id, string edition = "")
    {
        // Only ASCII letters and digits of the upper-cased ID survive, so "aca-1a2b" and "ACA1A2B"
        // hash alike; the tier tag is appended only for a non-empty edition, which gives the
        // edition-less form Status also accepts.
        var normalizedInput = new string(id.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray()) + "|" + LicenseSecret + (edition == "" ? "" : "|TIER|" + edition.ToUpperInvariant());
        ulong hash = 1469598103934665603UL;
        // FNV-1a over the low byte of each character; unchecked lets the multiply wrap modulo
        // 2^64.
        foreach (var c in normalizedInput) { unchecked { hash ^= (byte)c; hash *= 1099511628211UL; } }
        // High bits are folded into the low half, then reduced to twelve zero-padded digits, e.g.
        // 123456789 gives "000123456789" and "0001-2345-6789".
        hash ^= hash >> 32;
        var s = (hash % 1000000000000UL).ToString("D12", CultureInfo.InvariantCulture);
        return s[..4] + "-" + s[4..8] + "-" + s[8..12];
    }
    private static bool ParseDay(string value, out DateTime day) =>
        DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    private static string Day(DateTime value) => value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    internal static string RenewalRequest()
    {
        var id = UserId();
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true)!;
        var today = DateTime.UtcNow.Date;
        var r = key.GetValue("AnnualRequestDay") as string ?? "";
        // A stored request day is kept while it is not in the future and at most 30 days old, so
        // the request ID, and a passcode issued for it, stay the same within that window.
        if (!ParseDay(r, out var requestDay) || requestDay > today || requestDay < today.AddDays(-30))
        {
            r = Day(today);
            key.SetValue("AnnualRequestDay", r);
        }
        // The request ends with the eight-digit yyyyMMdd day, which Register reads back as the
        // license start.
        return id + "-" + r;
    }
    internal sealed record StatusInfo(string UserId, bool Registered, string Edition, string EditionName, string Message, bool ExistingPasscodeCompatible, bool OfficialFilingEnabled, DateTime? ExpiresUtc, bool Expired, int RecordLimit);
    private static readonly string[] Tiers = ["Starter", "Business", "Enterprise"];
    internal static StatusInfo Status()
    {
        var id = UserId();
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        var stored = ((key?.GetValue("AnnualPasscode") as string) ?? "").Trim();
        var day = key?.GetValue("AnnualStartDay") as string ?? "";
        var today = DateTime.UtcNow.Date; var edition = "";
        // Fourteen characters is the dddd-dddd-dddd shape Compute produces; tiers are tried in
        // order and the first match wins.
        if (ParseDay(day, out var start) && stored.Length == 14)
            edition = Tiers.FirstOrDefault(t => string.Equals(stored, Compute(id + "-" + day, t), StringComparison.Ordinal)) ?? "";
        // A passcode computed without a tier tag is treated as Starter.
        if (edition == "" && ParseDay(day, out start) && stored.Length == 14 && string.Equals(stored, Compute(id + "-" + day, ""), StringComparison.Ordinal)) edition = "Starter";
        // The license runs from the start day inclusive to one year later exclusive; a day before
        // the start also counts as expired.
        var licensedEnd = edition == "" ? (DateTime?)null : start.AddYears(1);
        var current = edition != "" && start <= today && today < licensedEnd!.Value;
        var expired = edition != "" && !current;
        // A leftover "Passcode" value with no matching annual code marks the user as needing
        // annual registration and sets the Expired flag.
        var anyPasscode = edition == "" && !string.IsNullOrWhiteSpace(key?.GetValue("Passcode") as string);
        // Registered is true only while current; the shown end date is the last valid day, one day
        // before licensedEnd.
        return new(id, current, current ? edition : "", current ? edition : expired ? "Expired" : "Unregistered", current ? edition + " | Registered through " + licensedEnd!.Value.AddDays(-1).ToString("MMM d, yyyy", CultureInfo.InvariantCulture) + " (UTC)" : expired ? "Annual license expired or not yet valid — renew registration" : anyPasscode ? "Annual registration required — contact LANRERIA Corporation" : "Unregistered — select Register Software", false, false, licensedEnd, expired || anyPasscode, Limit(current ? edition : ""));
    }
    internal static StatusInfo Register(string passcode, string unused = "")
    {
        var status = Status();
        var code = passcode.Trim();
        var request = RenewalRequest();
        var start = request[^8..];
        var edition = Tiers.FirstOrDefault(t => string.Equals(code, Compute(request, t), StringComparison.Ordinal)) ?? "";
        // The tier must match this installation's current request; unlike Status, the edition-less
        // form is not accepted here.
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^\\d{4}-\\d{4}-\\d{4}$") || edition == "") throw new InvalidDataException("That annual ACA passcode does not match this renewal request ID.");
        // While registered only a strictly higher limit is accepted: Starter (1000) to Business
        // (5000) passes, Business to Business or Starter is refused.
        if (status.Registered && Limit(edition) <= status.RecordLimit) throw new InvalidOperationException("An active license can only be upgraded to a higher package. Renew after expiration.");
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, true) ?? throw new InvalidOperationException("Cannot save ACA registration.");
        key.SetValue("AnnualStartDay", start);
        key.SetValue("AnnualPasscode", code);
        // Removing the request day makes the next renewal request start from a fresh day.
        key.DeleteValue("AnnualRequestDay", false);
        return Status();
    }
}
