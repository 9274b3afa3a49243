/*
 * Covers stored settings and licence rules: TCC values saved and forgotten per role, transmitter
 * defaults, passcode registration with the unregistered record allowance, and how AnnualUsage
 * counts recipients across corrections. Each test runs in its own settings folder from
 * ProfileTest, so values saved in one test do not reach another.
 */
namespace ACALightweightHost.Tests;

public sealed class RecordTests : ProfileTest
{
    [Fact]
    public void TccIsSavedNormalisedPerRoleAndForgotten()
    {
        // Surrounding spaces are trimmed and letters upper-cased, so " bbc12 " reads back as
        // BBC12, and nothing is stored for the other role.
        AirTccVault.Save("aats-developer", " bbc12 ");
        Assert.Equal("BBC12", AirTccVault.ReadForNativeFiling("aats-developer"));
        Assert.False(AirTccVault.HasSavedProfile("production-issuer"));
        AirTccVault.Forget("aats-developer");
        Assert.False(AirTccVault.HasSavedProfile("aats-developer"));
    }

    [Fact]
    public void TccMustBeFiveLettersOrDigitsForAKnownRole()
    {
        // Four characters, a hyphen, or an unknown role name each throw ArgumentException, and
        // HasSavedProfile also rejects the unknown role.
        Assert.Throws<ArgumentException>(() => AirTccVault.Save("aats-developer", "BBC1"));
        Assert.Throws<ArgumentException>(() => AirTccVault.Save("aats-developer", "BB-12"));
        Assert.Throws<ArgumentException>(() => AirTccVault.Save("developer", "BBC12"));
        Assert.Throws<ArgumentException>(() => AirTccVault.HasSavedProfile("developer"));
    }

    [Fact]
    public void TransmitterDefaultsRoundTripAndRefuseLongFields()
    {
        // businessNameLine1 is read back as businessName, and fields left out, such as city, come
        // back as empty strings.
        AirTransmitterDefaults.Save(Json(new { transmitterProfile = new { businessNameLine1 = "Acme Tools", ein = "12-3456789" }, foreign = true }));
        var saved = AirTransmitterDefaults.Read()!.Value;
        Assert.Equal("Acme Tools", saved.GetProperty("transmitterProfile").GetProperty("businessName").GetString());
        Assert.Equal("", saved.GetProperty("transmitterProfile").GetProperty("city").GetString());
        Assert.True(saved.GetProperty("foreign").GetBoolean());
        // A 101-character city is refused, and the earlier save survives, as the EIN read on the
        // next line shows.
        Assert.Throws<ArgumentException>(() => AirTransmitterDefaults.Save(Json(new { transmitterProfile = new { city = new string('x', 101) } })));
        Assert.Equal("12-3456789", AirTransmitterDefaults.Read()!.Value.GetProperty("transmitterProfile").GetProperty("ein").GetString());
        AirTransmitterDefaults.Forget();
        Assert.Null(AirTransmitterDefaults.Read());
    }

    [Fact]
    public void WrongPasscodeIsRefusedAndTheTrialAllowsTen()
    {
        // An arbitrary passcode does not match the renewal request ID and leaves the software
        // unregistered.
        Assert.Equal("That annual ACA passcode does not match this renewal request ID.", Assert.Throws<InvalidDataException>(() => SoftwareRegistration.Register("1234-5678-9012")).Message);
        Assert.False(SoftwareRegistration.Status().Registered);
        // Unregistered, a count of 10 is allowed, while 11 and -1 both throw.
        SoftwareRegistration.RequireCount(10);
        Assert.Throws<InvalidOperationException>(() => SoftwareRegistration.RequireCount(11));
        Assert.Throws<InvalidOperationException>(() => SoftwareRegistration.RequireCount(-1));
    }

    /// <summary>
    /// Every item shares the EIN and form 1095-C and differs only by TIN and by the optional
    /// original TIN that marks a correction.
    /// </summary>
    private static AnnualUsage.Item Recipient(string tin, string originalTin = "") => new("12-3456789", "1095-C", tin, "Ann", "Lee", "", originalTin);

    [Fact]
    public void UsageCountsARecipientOnceAcrossACorrection()
    {
        var ledger = new AnnualUsage.Ledger();
        // Apply returns the ledger's total of distinct recipients and takes the allowance as its
        // last argument.
        Assert.Equal(1, AnnualUsage.Apply(ledger, [Recipient("123-45-6789")], 10));
        // A correction naming the first TIN as its original, and then the corrected TIN alone,
        // both count as the same recipient, so the total stays 1.
        Assert.Equal(1, AnnualUsage.Apply(ledger, [Recipient("123-45-6780", originalTin: "123-45-6789")], 10));
        Assert.Equal(1, AnnualUsage.Apply(ledger, [Recipient("123-45-6780")], 10));
        Assert.Equal(2, AnnualUsage.Apply(ledger, [Recipient("987-65-4321")], 10));
        // Pointing a second recipient's correction at an original that already belongs to another
        // recipient is refused as bad data.
        Assert.Throws<InvalidDataException>(() => AnnualUsage.Apply(ledger, [Recipient("987-65-4321", originalTin: "123-45-6789")], 10));
        // With two recipients already counted, an allowance of 2 refuses a third.
        Assert.Throws<InvalidOperationException>(() => AnnualUsage.Apply(ledger, [Recipient("111-22-3333")], 2));
    }
}
