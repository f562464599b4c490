/*
 * Checks the foundation helpers. ObjectFileWriter is tested on real temporary files: a round trip,
 * bad XML and a missing file. A real PowerShellExecutor is tested on object, list, enum, empty and
 * error output and on argument quoting. ISOFileBuilder is tested on paths that try to leave its
 * staging root. The default-route lookup runs against FakePowerShell's canned JSON.
 */
using System.Xml;
using Dalvitec.OPC.Configuration;
using Dalvitec.OPC.Host;
using Dalvitec.OPC.IMAPI2;
using Dalvitec.OPC.Shell;
using Xunit;

namespace Dalvitec.Tests.Foundation;

public class ObjectFileWriterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own unique file name, and
    /// Dispose removes that file afterwards.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

    /// <summary>
    /// The missing-file test never creates the file; File.Delete does not throw when the file is
    /// absent.
    /// </summary>
    public void Dispose() => File.Delete(path);

    [Fact]
    public void WritesThenReadsBackTheOptions()
    {
        var writer = new ObjectFileWriter<OptionsRoot>(path);
        var options = new OptionsRoot();
        options.Application.InitialSetupCompleted = true;
        options.Appliance.RuntimeType = ApplianceRuntimeType.VIRTUALBOX;
        options.Appliance.Name = "Test VM";
        options.Network.NetworkMode = NetworkMode.HOST_ONLY;
        options.Network.IPAllocationStrategy = IPAllocationStrategy.STATIC;
        options.Network.IPAddress = "192.0.2.10";

        writer.Write(options);
        var read = writer.Read();

        Assert.True(read.Application.InitialSetupCompleted);
        Assert.Equal(ApplianceRuntimeType.VIRTUALBOX, read.Appliance.RuntimeType);
        Assert.Equal("Test VM", read.Appliance.Name);
        Assert.Equal(NetworkMode.HOST_ONLY, read.Network.NetworkMode);
        Assert.Equal(IPAllocationStrategy.STATIC, read.Network.IPAllocationStrategy);
        Assert.Equal("192.0.2.10", read.Network.IPAddress);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void ReadWithDeleteRemovesTheFileEvenWhenTheXmlIsBad()
    {
        // The XML is cut off with unclosed elements; XmlSerializer reports such input as an
        // InvalidOperationException, which ThrowsAny also accepts in derived form.
        File.WriteAllText(path, "<OptionsRoot><Application>");
        var writer = new ObjectFileWriter<OptionsRoot>(path);

        Assert.ThrowsAny<InvalidOperationException>(() => writer.Read(deleteFile: true));
        // The file is gone even though parsing failed, so deleteFile takes effect on the failing
        // path as well.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ReadOfAMissingFileRaisesIOException()
    {
        // Assert.Throws matches the exact type, so the writer must raise a plain IOException
        // rather than a FileNotFoundException.
        Assert.Throws<IOException>(() => new ObjectFileWriter<OptionsRoot>(path).Read());
    }
}

public class PowerShellExecutorTests
{
    public class Feature
    {
        public enum FeatureState { Disabled, Enabled }
        public string FeatureName { get; set; }
        /// <summary>
        /// The nullable State lets an object without a State property, like 'D' below, deserialize
        /// without a value.
        /// </summary>
        public FeatureState? State { get; set; }
    }

    private readonly PowerShellExecutor powerShell = new();

    [Fact]
    public void MapsOutputToSingleObjectsListsAndEnums()
    {
        // One enum value is given by name ('Enabled') and one by number (0), and both must map to
        // the enum; two emitted objects become a two-element list.
        var list = powerShell.Execute<List<Feature>>(
            "[pscustomobject]@{FeatureName='A'; State='Enabled'}; [pscustomobject]@{FeatureName='B'; State=0}");
        var single = powerShell.Execute<Feature>("[pscustomobject]@{FeatureName='C'; State='Disabled'}");
        // A single emitted object requested as a list must still come back as a one-element list.
        var oneInList = powerShell.Execute<List<Feature>>("[pscustomobject]@{FeatureName='D'}");

        Assert.Equal(new[] { "A", "B" }, list.Select(f => f.FeatureName));
        Assert.Equal(Feature.FeatureState.Enabled, list[0].State);
        Assert.Equal(Feature.FeatureState.Disabled, list[1].State);
        Assert.Equal("C", single.FeatureName);
        Assert.Equal("D", Assert.Single(oneInList).FeatureName);
    }

    [Fact]
    public void NoOutputGivesNullOrAnEmptyList()
    {
        Assert.Null(powerShell.Execute<Feature>("$null"));
        // An empty pipeline requested as a list yields an empty list, not null.
        Assert.Empty(powerShell.Execute<List<Feature>>("@() | Where-Object { $_ }"));
    }

    [Fact]
    public void ErrorsThrowUnlessToldNotToAndTryExecuteGivesAnExitCode()
    {
        Assert.Throws<InvalidOperationException>(() => powerShell.Execute("Write-Error 'broken'"));
        // With throwOnError false, the same failing command returns instead of throwing.
        powerShell.Execute("Write-Error 'broken'", false);

        // On error, TryExecute returns null with exit code 1 instead of throwing; on success the
        // exit code is 0.
        Assert.Null(powerShell.TryExecute<Feature>("Write-Error 'broken'", out var failed));
        Assert.Equal(1, failed);
        Assert.Equal("E", powerShell.TryExecute<Feature>("[pscustomobject]@{FeatureName='E'}", out var succeeded).FeatureName);
        Assert.Equal(0, succeeded);
    }

    [Fact]
    public void EscapeKeepsANameWithQuotesAndSpacesOneArgument()
    {
        var name = "Dalvitec 'test' VM";

        // The function echoes its $args, so one returned string proves that the escaped name, with
        // its quotes and spaces, reached PowerShell as a single argument.
        var arguments = powerShell.Execute<List<string>>($"function f {{ $args }}; f {powerShell.Escape(name)}");

        Assert.Equal(name, Assert.Single(arguments));
    }
}

public class ISOFileBuilderTests
{
    [Fact]
    public void AddRefusesAPathOutsideItsRoot()
    {
        using var builder = new ISOFileBuilder("cidata", Path.Combine(Path.GetTempPath(), "test.iso"));

        builder.Add("meta-data", "instance-id: test");
        Assert.Throws<IOException>(() => builder.Add("../outside", "x"));
        Assert.Throws<IOException>(() => builder.Add("/tmp/outside", "x"));
        // A uniquely named file is added so that its directory can be found below, which reveals
        // the builder's staging root.
        var marker = Guid.NewGuid().ToString();
        builder.Add(marker, "x");
        var root = Directory.GetDirectories(Path.GetTempPath()).Single(dir => File.Exists(Path.Combine(dir, marker)));
        // For a root /tmp/abc this resolves to /tmp/abcx/outside: the path shares the root's text
        // prefix but lies outside it, so the check must compare whole directory names.
        Assert.Throws<IOException>(() => builder.Add($"../{Path.GetFileName(root)}x/outside", "x"));
    }
}

public class NetworkTests
{
    [Fact]
    public void DefaultRouteIPAddressPrefersTheIPv4Address()
    {
        var powerShell = new FakePowerShell();
        // Both routes are default routes. Only interface 7 has an address answer, and
        // FakePowerShell matches commands by prefix, so the lookup command must start exactly
        // "Get-NetIPAddress -InterfaceIndex 7".
        powerShell.Answers["Get-NetRoute"] = "[{\"DestinationPrefix\":\"0.0.0.0/0\",\"NextHop\":\"192.0.2.1\",\"InterfaceIndex\":7}," +
            "{\"DestinationPrefix\":\"0.0.0.0/0\",\"NextHop\":\"198.51.100.1\",\"InterfaceIndex\":9}]";
        powerShell.Answers["Get-NetIPAddress -InterfaceIndex 7"] =
            "[{\"IPAddress\":\"fe80::1\",\"AddressFamily\":\"IPv6\"},{\"IPAddress\":\"192.0.2.20\",\"AddressFamily\":2}]";

        Assert.Equal("192.0.2.20", Network.DefaultRouteIPAddress(powerShell));
    }
}
