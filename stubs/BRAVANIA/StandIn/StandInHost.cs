// Stand-in for the host's side of the container: its services and the simulated machine in one
// folder, registered as the host hands them to plug-ins. The example host and the tests share it.
using System.IO;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.Variable.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;

namespace BRAVANIA.StandIn;

public class StandInHost
{
    /// <summary>The machine definition is <c>{folder}/machine.json</c>; the user <c>engineer</c> holds Safety.View and Safety.Config.</summary>
    public StandInHost(string folder)
    {
        Folder = folder;
        MachineFile = new MachineDefinitionFile(Path.Combine(folder, "machine.json"));
        Paths = new StoragePathService(folder);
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
}
