/*
 * Runs Reader against a python3 process that serves the reader's port at a temp path, shared by
 * all ReaderTests through the class fixture. Each test builds its own folder with an empty
 * RFIDKit.dll and a settings file naming that port. It then checks building, sessions, the files
 * Confirm writes, and Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZALVETIA.Reader;

// ReaderBuilder keeps one reader for all builders, so the tests that build one run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReaderStandIn : IDisposable
{
    public const string Tag = "3074257BF7194E4000001A85";
    public readonly string Port = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly Process process;

    public ReaderStandIn()
    {
        var root = AppContext.BaseDirectory;
        // Walks up one folder at a time from the test binaries until the script turns up under
        // stubs/reader.
        while (!File.Exists(Path.Combine(root, "stubs/reader/reader.py")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        process = Process.Start("python3", $"{Path.Combine(root, "stubs/reader/reader.py")} {Port} {Tag}");
        // Waits until the process has created the port path, so no test builds a reader before it
        // exists.
        while (!File.Exists(Port))
        {
            Thread.Sleep(50);
        }
    }

    // A reader folder with the RFIDKit.dll placeholder and, unless null, the settings file.
    public static string Folder(string settings)
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(folder);
        File.WriteAllText(folder + "RFIDKit.dll", "");
        if (settings != null)
        {
            File.WriteAllText(folder + "672", settings);
        }
        return folder;
    }

    /// <summary>
    /// Settings lines: this fixture's port, antenna setting 1, then demodulator codes 1 and 2.
    /// </summary>
    public string Folder() => Folder($"{Port}\n1\n1,2\n");

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    // Stops the stand-in's process with SIGSTOP, so the reader falls silent.
    public void Silence() => kill(process.Id, 19);

    public void Dispose()
    {
        process.Kill();
    }
}

public class ReaderTests : IClassFixture<ReaderStandIn>
{
    private readonly ReaderStandIn standIn;

    public ReaderTests(ReaderStandIn standIn)
    {
        this.standIn = standIn;
    }

    [Fact]
    public void BuildOpensThePortAndRunsTheSetup()
    {
        Assert.NotNull(new ReaderBuilder().Build(standIn.Folder()));
    }

    [Fact]
    public void BuildFailsWithoutTheSettingsFileOrThePort()
    {
        var noSettings = Assert.Throws<RFIDException>(() => new ReaderBuilder().Build(ReaderStandIn.Folder(null)));
        Assert.IsType<FileNotFoundException>(noSettings.InnerException);
        // The port line names a path that does not exist, and the codes line is left out.
        var noPort = ReaderStandIn.Folder(standIn.Port + "-missing\n1\n");
        Assert.NotNull(Assert.Throws<RFIDException>(() => new ReaderBuilder().Build(noPort)).InnerException);
    }

    [Fact]
    public void StartEntersASessionAndASecondStartThrows()
    {
        var reader = new ReaderBuilder().Build(standIn.Folder());
        Assert.True(reader.StartSale());
        // While a sale is open, a second start of either kind throws.
        Assert.Throws<InvalidOperationException>(() => reader.StartSale());
        Assert.Throws<InvalidOperationException>(() => reader.StartReturn());
    }

    [Fact]
    public void CancelEndsTheSessionSoANewStartWorks()
    {
        var reader = new ReaderBuilder().Build(standIn.Folder());
        Assert.True(reader.StartSale());
        Assert.True(reader.Cancel());
        Assert.True(reader.StartReturn());
    }

    [Fact]
    public void ConfirmWritesOneFileWithTheDistinctTags()
    {
        var folder = standIn.Folder();
        var reader = new ReaderBuilder().Build(folder);
        // A second tag of the same length that differs from the first.
        var other = ReaderStandIn.Tag.Replace('5', '6');
        Assert.True(reader.StartSale());
        // The first tag appears twice and "short" is no full tag, so only the two distinct full
        // tags, in first-seen order, are expected.
        Assert.True(reader.Confirm($"{ReaderStandIn.Tag};{other};{ReaderStandIn.Tag};short"));
        var written = Directory.GetFiles(folder).Where(file => file.EndsWith("1492")).ToArray();
        var lines = File.ReadAllLines(Assert.Single(written));
        Assert.Equal(2, lines.Length);
        Assert.Contains(ReaderStandIn.Tag, lines[0]);
        Assert.Contains(other, lines[1]);

        Assert.True(reader.StartSale());
        Assert.True(reader.Confirm(""));
        // The folder still holds three files: RFIDKit.dll, the settings file and the first written
        // file. So the empty Confirm succeeds without writing one.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        Assert.False(reader.Confirm(null));
    }

    [Fact]
    public void DisposeClosesThePortSoASecondBuildWorks()
    {
        var folder = standIn.Folder();
        var reader = new ReaderBuilder().Build(folder);
        Assert.True(reader.StartSale());
        reader.Dispose();
        // Building again on the same folder and port works only once Dispose has released the
        // port.
        Assert.True(new ReaderBuilder().Build(folder).StartSale());
    }

    [Fact]
    public async Task CancelEndsWhenTheReaderFallsSilent()
    {
        // A process of its own, so stopping it leaves the shared fixture running.
        using (var silent = new ReaderStandIn())
        {
            var reader = new ReaderBuilder().Build(silent.Folder());
            Assert.True(reader.StartSale());
            silent.Silence();
            var cancel = Task.Run(() => reader.Cancel());
            // Passes only if Cancel returns before the 30-second delay ends.
            Assert.Same(cancel, await Task.WhenAny(cancel, Task.Delay(TimeSpan.FromSeconds(30))));
        }
    }
}
