using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.StandIn;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

/// <summary>
/// The host's part for the tests: the stand-in services and simulated machine in a temporary
/// folder, and SafetyModule loaded into a container as the host loads it.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public TestHost()
    {
        Folder = Directory.CreateTempSubdirectory("safety-tests-").FullName;
        MachineFile = new MachineDefinitionFile(Path.Combine(Folder, "machine.json"));
        Paths = new StoragePathService(Folder);
        Security.CurrentUser = new("engineer");
        Security.Permissions.UnionWith(["Safety.View", "Safety.Config"]);
    }

    public string Folder { get; }
    public ConsoleLogService Log { get; } = new();
    public AlarmSystem Alarms { get; } = new();
    public EventAggregator Events { get; } = new();
    public VariableTable Variables { get; } = new();
    public SimulatedMachine Machine { get; } = new();
    public MachineDefinitionFile MachineFile { get; }
    public JsonFileStore Json { get; } = new();
    public StoragePathService Paths { get; }
    public SecurityService Security { get; } = new();
    public SecurityAuditLog Audit { get; } = new();
    public ScriptedDialogService Dialogs { get; } = new();
    public LocalizationService Localization { get; } = new();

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

    public IServiceCollection HostServices() => new ServiceCollection()
        .AddSingleton<ILogService>(Log)
        .AddSingleton<IAlarmSystem>(Alarms)
        .AddSingleton<IEventAggregator>(Events)
        .AddSingleton<IVariableService>(Variables)
        .AddSingleton<IVariableEditor>(Variables)
        .AddSingleton<IJsonStore>(Json)
        .AddSingleton<IStoragePathService>(Paths)
        .AddSingleton<IActiveMachineDefinition>(MachineFile)
        .AddSingleton<IMachineDocument>(MachineFile)
        .AddSingleton<ISecurityService>(Security)
        .AddSingleton<ISecurityAuditService>(Audit)
        .AddSingleton<IDialogService>(Dialogs)
        .AddSingleton<ILocalizationService>(Localization)
        .AddSingleton<IHardwareHandleTable>(Machine)
        .AddSingleton<IEndpointDirectory>(Machine)
        .AddSingleton<IMotionRuntimeService>(Machine)
        .AddSingleton<IMotionAxisCoordinator>(Machine)
        .AddSingleton<IEquipmentSystem>(Machine)
        .AddSingleton<IDevicePartTree>(Machine);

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

    public void Dispose()
    {
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
