/*
 * Tests building the bridge contract model from service interfaces and event classes. They check
 * the real contract's service names, and that a contract with several faults throws one exception
 * listing all of them. They also check that adding XML docs leaves the hash unchanged, and that a
 * cref in a doc comment is rendered as the method's wire name. WithDocs writes a temporary XML doc
 * file, builds the echo contract with it, and deletes the file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nucleus.Bridge.Model;
using Xunit;

namespace Nucleus.Bridge.Tests;

public class ContractModelTests
{
    [Fact]
    public void TheRealContractBuildsWithItsNineServices()
    {
        // The assertion expects the lowercase wire names, in alphabetical order.
        Assert.Equal(["app", "handlers", "i18n", "library", "notices", "profiles", "session", "settings", "setup"],
            ContractModel.Default.Services.Select(s => s.Name));
    }

    [Fact]
    public void ABrokenContractReportsEveryErrorAtOnce()
    {
        // IBroken and BrokenEvent below each break the rules in different ways, and Build reports
        // all five errors in the order asserted.
        var broken = Assert.Throws<ContractModelException>(() => ContractModel.Build([typeof(IBroken), typeof(BrokenEvent)]));

        Assert.Collection(broken.Errors,
            e => Assert.Contains("service name 'Broken'", e),
            e => Assert.Contains("IBroken.Twice: overloads", e),
            e => Assert.Contains("IBroken.Pair: a method takes at most one parameter", e),
            e => Assert.Contains("event name 'heard'", e),
            e => Assert.Contains("Invalidates names 'broken.gone'", e));
    }

    [Fact]
    public void TheHashIgnoresDocumentation()
    {
        ContractModel documented = WithDocs();

        Assert.NotEqual(documented.ToJson(), documented.ToJson(includeDocs: true));
        // The hash equals that of the undocumented contract that BridgeHostTests builds from the
        // same types.
        Assert.Equal(BridgeHostTests.Contract.Hash, documented.Hash);
    }

    [Fact]
    public void XmlDocsRendersACrefAsItsWireName()
    {
        MethodModel echo = WithDocs().Methods.Single(m => m.WireName == "echo.echo");

        // The cref to Wait becomes `echo.wait` in backticks, and the line break inside the summary
        // collapses to a single space.
        Assert.Equal("Says the text back; `echo.wait` waits instead.", echo.Doc);
    }

    private static ContractModel WithDocs()
    {
        // The temporary file is deleted in finally, even if Build throws.
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, """
                <doc><members>
                  <member name="M:Nucleus.Bridge.Tests.IEchoService.Echo(Nucleus.Bridge.Tests.EchoRequest)">
                    <summary>Says the text back;
                      <see cref="M:Nucleus.Bridge.Tests.IEchoService.Wait(System.Threading.CancellationToken)"/> waits instead.</summary>
                  </member>
                </members></doc>
                """);
            return ContractModel.Build([typeof(IEchoService), typeof(EchoHeard)], XmlDocs.Load(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The asserted error quotes 'Broken' as a refused service name.
    /// </summary>
    [BridgeService("Broken")]
    public interface IBroken
    {
        /// <summary>
        /// Two methods named Twice break the no-overloads rule.
        /// </summary>
        Task Twice(EchoRequest request);

        Task Twice(FailRequest request);

        /// <summary>
        /// Taking two parameters breaks the rule that a method takes at most one.
        /// </summary>
        Task Pair(EchoRequest first, EchoRequest second);
    }

    /// <summary>
    /// Both the event name 'heard' and the invalidated name 'broken.gone' are reported as errors.
    /// </summary>
    [BridgeEvent("heard", Invalidates = ["broken.gone"])]
    public sealed class BrokenEvent
    {
    }
}
