using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ACAShared.Tests;

/// <summary>
/// Runs the built renderer with one JSON line on standard input, as its callers do, and reads the
/// PDF it writes with poppler's pdfinfo and pdftotext.
/// </summary>
public sealed class RendererTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("aca-renderer-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static string RendererPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ACA.sln"))) dir = dir.Parent!;
#if DEBUG
        const string configuration = "Debug";
#else
        const string configuration = "Release";
#endif
        return Path.Combine(dir.FullName, "ACAShared", "bin", configuration, "net10.0", "ACAShared.dll");
    }

    private static (int Code, JsonElement Answer) Render(object request)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(RendererPath());
        using var process = Process.Start(start)!;
        process.StandardInput.WriteLine(JsonSerializer.Serialize(request));
        process.StandardInput.Close();
        var answer = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonDocument.Parse(answer).RootElement.Clone());
    }

    private static string Tool(string name, params string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    private static int Pages(string pdf) => int.Parse(Regex.Match(Tool("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value);

    private static string PageText(string pdf, int page) => Tool("pdftotext", "-f", page.ToString(), "-l", page.ToString(), pdf, "-");

    private static string[] People(string pdf, int page) =>
        Regex.Matches(PageText(pdf, page), @"Person N\d\d").Select(m => m.Value).Order().ToArray();

    private static readonly object Employer = new { name = "Acme Tools", ein = "12-3456789", address = "9 Depot Rd", city = "Peoria", state = "IL", zip = "61602", phone = "3095550100" };

    private static object Person(int n) => n % 3 == 0
        ? new { first = "Person", last = $"N{n:00}", dob = "1990-01-01", allYear = true }
        : new { first = "Person", last = $"N{n:00}", tin = $"123-45-{1000 + n}", allYear = true };

    private static Dictionary<string, object?> Record(string form, int covered = 0, string contract = "aca-form-layout-qa-v2", string? output = null)
    {
        var record = new Dictionary<string, object?> { ["contract"] = contract, ["recordType"] = form, ["taxYear"] = 2026, ["employer"] = Employer };
        if (output is not null) record["outputPath"] = output;
        if (form.StartsWith("1095"))
            record["recipient"] = new { form, first = "Ann", last = "Lee", tin = "123-45-6789", address = "1 Main St", city = "Springfield", state = "IL", zip = "62701", covered = Enumerable.Range(1, covered).Select(Person).ToArray() };
        else
            record["transmittal"] = new { form, contactName = "Cara Diaz", total1095 = "42", authoritative = true, fullTimeCount = Enumerable.Repeat("40", 12).ToArray() };
        return record;
    }

    private static void AssertOk((int Code, JsonElement Answer) result, string contract)
    {
        Assert.Equal(0, result.Code);
        Assert.True(result.Answer.GetProperty("ok").GetBoolean());
        Assert.Equal(contract, result.Answer.GetProperty("contract").GetString());
    }

    [Fact]
    public void CalibrationWritesRecipientDataWithMaskedTin()
    {
        var pdf = Path.Combine(folder, "calibration.pdf");
        var recipient = new { form = "1095-C", first = "Ann", last = "Lee", tin = "123-45-6789", covered = new[] { Person(1) } };
        AssertOk(Render(new { contract = "aca-pdf-calibration-v1", taxYear = 2026, outputPath = pdf, employer = Employer, recipient }), "aca-pdf-calibration-v1");
        var text = PageText(pdf, 1);
        Assert.Contains("XXX-XX-6789", text);
        Assert.Contains("Person N01; All year", text);
        Assert.DoesNotContain("123-45-6789", text);
    }

    // 1094-C: both template pages; 1095-B with 8 people: form, one continuation, instructions;
    // 1095-C with 14 people: form, two continuations, instructions 1 and 2.
    [Theory]
    [InlineData("1094-B", 0, 1, "42")]
    [InlineData("1094-C", 0, 2, "Cara Diaz")]
    [InlineData("1095-B", 8, 3, "***-**-6789")]
    [InlineData("1095-C", 14, 5, "***-**-6789")]
    public void FormLayoutRendersEveryPlannedPageWithItsValues(string form, int covered, int pages, string value)
    {
        var pdf = Path.Combine(folder, form + ".pdf");
        AssertOk(Render(Record(form, covered, output: pdf)), "aca-form-layout-qa-v2");
        Assert.Equal(pages, Pages(pdf));
        Assert.Contains(value, PageText(pdf, 1));
        Assert.DoesNotContain("123-45-6789", PageText(pdf, 1));
    }

    [Fact]
    public void ContinuationPagesTakeTheirSliceOfCoveredPeople()
    {
        var b = Path.Combine(folder, "b.pdf");
        AssertOk(Render(Record("1095-B", 20, output: b)), "aca-form-layout-qa-v2");
        Assert.Equal(Enumerable.Range(1, 6).Select(n => $"Person N{n:00}"), People(b, 1));
        Assert.Equal(Enumerable.Range(7, 12).Select(n => $"Person N{n:00}"), People(b, 2));
        Assert.Equal(["Person N19", "Person N20"], People(b, 3));

        var c = Path.Combine(folder, "c.pdf");
        AssertOk(Render(Record("1095-C", 14, output: c)), "aca-form-layout-qa-v2");
        Assert.Empty(People(c, 1));
        Assert.Equal(Enumerable.Range(1, 13).Select(n => $"Person N{n:00}"), People(c, 2));
        Assert.Equal(["Person N14"], People(c, 3));
        // The birth date shows only where no TIN is given.
        Assert.Contains("1990-01-01", PageText(c, 2));
    }

    [Fact]
    public void DuplexProofPutsMailingFirstAndPadsTheFormSheet()
    {
        var pdf = Path.Combine(folder, "duplex.pdf");
        AssertOk(Render(Record("1095-C", contract: "aca-duplex-proof-v1", output: pdf)), "aca-duplex-proof-v1");
        Assert.Equal(4, Pages(pdf));
        Assert.Contains("Springfield, IL 62701", PageText(pdf, 1));
        Assert.Contains("Ann Lee", PageText(pdf, 2));
        Assert.Equal("", PageText(pdf, 3).Trim('\f', '\n'));
    }

    [Fact]
    public void BulkDuplexGivesEveryRecordAnEvenSheetCount()
    {
        var pdf = Path.Combine(folder, "bulk.pdf");
        var records = new[] { Record("1095-B"), Record("1095-B", 7), Record("1095-B", 20) };
        AssertOk(Render(new { contract = "aca-bulk-pdf-v1", recordType = "1095-B", duplex = true, outputPath = pdf, records }), "aca-bulk-pdf-v1");
        // Mailing + form; mailing + form + continuation + blank; mailing + form + two continuations.
        Assert.Equal(10, Pages(pdf));
        Assert.Equal(["Person N19", "Person N20"], People(pdf, 10));
    }

    [Fact]
    public void RefusedRequestsAnswerTheirCodeAndWriteNothing()
    {
        var pdf = Path.Combine(folder, "refused.pdf");
        var requests = new (object Request, string Code)[]
        {
            (Record("1095-C", contract: "aca-form-layout-qa-v1", output: pdf), "BAD_REQUEST"),
            (new { contract = "aca-bulk-pdf-v1", recordType = "1095-B", outputPath = pdf, records = new[] { Record("1095-B"), Record("1095-C") } }, "BAD_REQUEST"),
            (new { contract = "aca-bulk-pdf-v1", recordType = "1094-C", duplex = true, outputPath = pdf, records = new[] { Record("1094-C") } }, "BAD_REQUEST"),
        };
        foreach (var (request, code) in requests)
        {
            var (exit, answer) = Render(request);
            Assert.Equal(1, exit);
            Assert.False(answer.GetProperty("ok").GetBoolean());
            Assert.Equal(code, answer.GetProperty("code").GetString());
            Assert.False(File.Exists(pdf));
        }
    }

    [Fact]
    public void ExistingOutputFileIsNeverOverwritten()
    {
        var pdf = Path.Combine(folder, "exists.pdf");
        File.WriteAllText(pdf, "earlier proof");
        var (exit, answer) = Render(Record("1095-B", output: pdf));
        Assert.Equal(1, exit);
        Assert.Equal("RENDER_FAILED", answer.GetProperty("code").GetString());
        Assert.Equal("earlier proof", File.ReadAllText(pdf));
    }
}
