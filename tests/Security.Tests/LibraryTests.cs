/*
 * Checks the library parts that need no reader: tag decoding by TagIdentity and ProductKey,
 * builder lookup by ProcessorRegistry, the epoch helpers, and Build's failures before any port is
 * opened.
 */
using System;
using System.IO;
using Dorvavel.Util.ExtensionsMethods;
using Abstractions;
using Identity;
using ProcessNames;
using Processes;
using Registry;
using Xunit;
using ZALVETIA.Reader;

public class LibraryTests
{
    [Fact]
    public void TagIdentityGivesTheProductCodeOfA96BitTag()
    {
        Assert.Equal("80614141123458", new TagIdentity("3074257BF7194E4000001A85").ProductCode());
    }

    /// <summary>
    /// The first text differs from the valid tag only in its header byte, 35 instead of 30. The
    /// second is the valid tag cut to 16 hex digits. Both must fail the same way.
    /// </summary>
    [Theory]
    [InlineData("3574257BF7194E4000001A85")]
    [InlineData("3074257BF7194E40")]
    public void TagIdentityIsNotValidAndGivesNoProductCodeForAnotherHeaderOrAShortText(string epc)
    {
        Assert.Null(new TagIdentity(epc).ProductCode());
        Assert.False(new TagIdentity(epc).IsValid());
    }

    [Fact]
    public void PayloadTextCarriesTheTagBitsForAPartitionOtherThanFive()
    {
        // Only the end of the text is checked: its last two semicolon-separated fields.
        Assert.EndsWith("1225750596;7439646789", ProductKey.ParseTag("307A57BF44B5A1C000001A85").GetPayloadText());
    }

    [Fact]
    public void RegistryFindsABuilderThatGivesItsNameByExplicitImplementation()
    {
        var assembly = typeof(ExplicitTagBuilder).Assembly;
        // Both registry constructors, one assembly and an array of them, must find the builder
        // under 0x31, a key it gives only through an explicit interface implementation.
        Assert.IsType<ExplicitTagBuilder>(new ProcessorRegistry<IProcessTagBuilder, int>(assembly).Get(0x31));
        Assert.IsType<ExplicitTagBuilder>(new ProcessorRegistry<IProcessTagBuilder, int>(new[] { assembly }).Get(0x31));
    }

    [Fact]
    public void EpochHelpersConvertBothWaysInUtc()
    {
        // An Unspecified time is taken as UTC both ways, so the round trip gives back an equal
        // value.
        var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        Assert.Equal(1577836800, time.ToEpochTimeUtc());
        Assert.Equal(DateTimeKind.Utc, ExtensionMethods.ToDateTimeUtc(1577836800).Kind);
        Assert.Equal(time, ExtensionMethods.ToDateTimeUtc(1577836800));
        var local = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Local);
        Assert.Equal(local.ToUniversalTime(), ExtensionMethods.AsUtc(local));
    }

    [Fact]
    public void BuildFailsWithTheCauseInsideOnAMissingFolderOrMissingDll()
    {
        // The folder name is a fresh GUID, so the first Build finds no folder. Once the folder is
        // created but left empty, the cause names RFIDKit.dll.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        var missing = Assert.Throws<RFIDException>(() => new ReaderBuilder().Build(folder));
        Assert.Contains(folder, missing.InnerException.Message);
        Directory.CreateDirectory(folder);
        var noDll = Assert.Throws<RFIDException>(() => new ReaderBuilder().Build(folder));
        Assert.Contains("RFIDKit.dll", noDll.InnerException.Message);
    }
}

/// <summary>
/// Both build methods return null, so the tests use this class only for the registry lookup.
/// </summary>
internal class ExplicitTagBuilder : IProcessTagBuilder
{
    int IProcessNameProvider<int>.GetProcessName() => 0x31;
    public ProductKey BuildFromTag(string tag) => null;
    public ProductKey BuildFromTag(byte[] tag) => null;
}
