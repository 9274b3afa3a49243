// Tests share the program's settings folder and registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACALightweightHost.Tests;

/// <summary>
/// Points the program's settings folder (LocalApplicationData, under Mono XDG_DATA_HOME) at a
/// fresh folder for every test, so no test reads or changes the operator's own files.
/// </summary>
public abstract class ProfileTest : IDisposable
{
    protected readonly string Profile = Path.Combine(Path.GetTempPath(), "aca-tests-" + Guid.NewGuid().ToString("N"));

    protected ProfileTest()
    {
        Directory.CreateDirectory(Profile);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Profile);
    }

    public void Dispose() => Directory.Delete(Profile, true);

    protected static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    protected static readonly object Employer = new { name = "Acme Tools", ein = "12-3456789", address = "9 Depot Rd", city = "Peoria", state = "IL", zip = "61602" };

    protected static object Packet(string form, int covered = 0, string contract = "aca-duplex-proof-v1") => new
    {
        contract, recordType = form, taxYear = 2026, employer = Employer,
        recipient = new
        {
            form, first = "Ann", last = "Lee", tin = "123-45-6789", address = "1 Main St", city = "Springfield", state = "IL", zip = "62701",
            covered = Enumerable.Range(1, covered).Select(n => new { first = "Person", last = "N" + n, allYear = true }).ToArray()
        }
    };

    protected static readonly object Transmittal1094C = new
    {
        contract = "aca-form-layout-qa-v2", recordType = "1094-C", taxYear = 2026, employer = Employer,
        transmittal = new { form = "1094-C", contactName = "Cara Diaz", total1095 = "3", authoritative = true }
    };
}
