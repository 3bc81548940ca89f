/*
 * Checks what loading SafetyModule registers and how its single runtime participant runs the
 * module, called in the order InitializeAsync, StartAsync, StopAsync. Between start and stop, the
 * gate holds the shared condition-group rule and the minimum disk variable exists. After stop the
 * gate is empty, and the log shows the monitor host and maintenance hours starting and the monitor
 * host stopping.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Navigation;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class ParticipantTests
{
    [Fact]
    public void Module_registers_its_setting_views_tasks_participant_and_localization()
    {
        using var host = new TestHost();
        var container = host.LoadModule();

        // Setting views appear in registration order, each paired with its lowest operation mode:
        // Engineer for rule configuration and Operator for consumable management.
        Assert.Equal([("Monitor.RuleConfig", OperationMode.Engineer), ("Consumable.Management", OperationMode.Operator)],
            container.Resolve<IEnumerable<SettingViewRegistration>>().Select(r => (r.Definition.SettingId, r.Definition.MinOperationMode)));
        Assert.Equal(["Vendor.AlarmSafetyDefinitions", "Device.ConsumableMaintenance"],
            container.Resolve<IEnumerable<WorkspaceTaskDefinition>>().Select(t => t.TaskId));
        Assert.Single(container.Resolve<IEnumerable<IBravaniaRuntimeParticipant>>());
        // The "Safety" localization provider is the assembly that holds SafetyModule.
        Assert.Same(typeof(SafetyModule).Assembly, host.Localization.Providers["Safety"]);
    }

    [Fact]
    public async Task Participant_registers_the_prefix_and_starts_and_stops_the_runtime()
    {
        using var host = new TestHost();
        var container = host.LoadModule();
        var participant = Assert.Single(container.Resolve<IEnumerable<IBravaniaRuntimeParticipant>>());
        var gate = container.Resolve<ISafetySystem>();

        await participant.InitializeAsync(CancellationToken.None);
        await participant.StartAsync(CancellationToken.None);
        var started = gate.GetAllRules().Select(r => r.RuleId).ToList();
        var diskVariable = host.Variables.Get("System/Disk/MinimumFreePercent");
        await participant.StopAsync(CancellationToken.None);

        // Variables under "Safety/" are assigned to "Plugin.Platform.Safety".
        Assert.Equal("Plugin.Platform.Safety", host.Variables.Prefixes["Safety/"]);
        Assert.Equal(["SafetyRule.ConditionGroup"], started);
        Assert.NotNull(diskVariable);
        Assert.Empty(gate.GetAllRules());
        Assert.Contains("INFO Monitor rule host started", host.Log.Lines);
        Assert.Contains("INFO [MaintenanceHours] started", host.Log.Lines);
        Assert.Contains("INFO Monitor rule host stopped", host.Log.Lines);
    }
}
