using BRAVANIA.Core.Models;
using BRAVANIA.StandIn;
using BRAVANIA.Variable.Models;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

/// <summary>
/// The host's part for the tests: the stand-in services and simulated machine in a temporary
/// folder, and SafetyModule loaded into a container as the host loads it.
/// </summary>
internal sealed class TestHost() : StandInHost(Directory.CreateTempSubdirectory("safety-tests-").FullName), IDisposable
{
    /// <summary>Writes the rules as the machine's MonitorRules section (schema 2).</summary>
    public void WriteRules(params MonitorRule[] rules)
        => WriteSection("MonitorRules", new MonitorRuleCatalog { Rules = rules.ToList() });

    public void WriteSection<T>(string name, T value)
    {
        var edit = MachineFile.BeginEdit();
        edit.Definition.SetSection(name, value);
        MachineFile.Save(edit);
    }

    public void SetVariable(string path, object? value)
        => Variables.SetRaw(path, value, VarQuality.Good, new WriteOrigin("test"));

    /// <summary>
    /// Loads SafetyModule as the host does. Its last step registers navigation for the WPF views,
    /// whose types cannot load without the Windows Desktop runtime; by then every service is in
    /// the container, so that step alone may fail here.
    /// </summary>
    public ServiceCollectionContainer LoadModule(IServiceCollection? services = null)
    {
        var container = new ServiceCollectionContainer();
        container.Populate(services ?? HostServices());
        var module = new SafetyModule();
        var error = Record.Exception(() => module.RegisterTypes(container));
        Assert.True(error is null or FileNotFoundException or TypeLoadException, error?.ToString());
        module.OnInitialized(container);
        return container;
    }

    /// <summary>Waits for work that the code runs on its own threads.</summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs = 10_000)
        => Assert.True(SpinWait.SpinUntil(condition, timeoutMs), "timed out waiting for a background task");

    public void Dispose()
    {
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
