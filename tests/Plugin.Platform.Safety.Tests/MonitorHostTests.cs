/*
 * Drives MonitorRuleHostService one tick at a time. The local StartAsync adds a Door digital input
 * that reads true, loads the module, sets SuppressLoopsForTest and starts the service. Each test
 * then changes endpoint values, faults or machine state and calls TickOnceAsync itself. DoorRule
 * builds ActiveSafetyInput rules that trigger while Door reads false: a Safety decision applies a
 * violation to host.Machine, and an AlarmReaction raises the alarm MonitorAlarmIds.For(id). The
 * assertions read host.Alarms.Active and AppliedViolations to cover delays, latching,
 * configuration alarms, read faults and the emergency stop actuator.
 */
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.States;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Safety.Abstractions;
using BRAVANIA.Safety.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Plugin.Platform.Safety.Monitoring;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class MonitorHostTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>A rule on DI:Door that triggers while the door reads false (open).</summary>
    private static MonitorRule DoorRule(string id, SafetyDecision? decision = null, int delayMs = 0,
        bool alarm = true, string hardware = "DI:Door") => new()
    {
        Id = id,
        Name = id,
        Enabled = true,
        Enforcement = MonitorEnforcement.ActiveSafetyInput,
        Conditions = [new MonitorCondition { ConditionId = "c1", Kind = MonitorConditionKind.Hardware, Hardware = hardware, TriggerState = false }],
        Safety = decision is { } d ? new SafetyReaction { Decision = d } : null,
        Alarm = alarm ? new AlarmReaction { Level = AlarmLevel.Warning, DelayMs = delayMs } : null
    };

    private static async Task<(ServiceCollectionContainer Container, MonitorRuleHostService Monitor)> StartAsync(
        TestHost host, bool addDoor = true, IServiceCollection? services = null)
    {
        if (addDoor) host.Machine.AddEndpoint(EndpointKind.DigitalInput, "Door", "门", true);
        var container = host.LoadModule(services);
        var monitor = container.Resolve<MonitorRuleHostService>();
        // The loops are suppressed before StartAsync, so rules are evaluated only when a test
        // calls TickOnceAsync.
        monitor.SuppressLoopsForTest = true;
        await monitor.StartAsync(None);
        return (container, monitor);
    }

    /// <summary>
    /// Checks only whether an alarm id is active, not its level or message.
    /// </summary>
    private static bool Active(TestHost host, string alarmId) => host.Alarms.Active.ContainsKey(alarmId);

    [Fact]
    public async Task Alarm_only_rule_raises_after_its_delay_and_clears_when_the_condition_goes()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("door", delayMs: 50));
        var (_, monitor) = await StartAsync(host);
        var door = host.Machine.GetEndpoint("Door");

        door.Value = false;
        // The first tick with the door open only starts the 50 ms delay, so no alarm is raised
        // yet.
        await monitor.TickOnceAsync(None);
        var raisedAtOnce = Active(host, MonitorAlarmIds.For("door"));
        // The evaluator measures DelayMs with DateTime.Now between ticks and offers no clock to
        // inject, so the delay has to pass on the wall clock.
        await Task.Delay(100);
        await monitor.TickOnceAsync(None);
        var raisedAfterDelay = Active(host, MonitorAlarmIds.For("door"));
        door.Value = true;
        // Closing the door clears the alarm on the next tick. Since this rule has no Safety
        // reaction, no violation is ever applied.
        await monitor.TickOnceAsync(None);

        Assert.False(raisedAtOnce);
        Assert.True(raisedAfterDelay);
        Assert.False(Active(host, MonitorAlarmIds.For("door")));
        Assert.Empty(host.Machine.AppliedViolations);
    }

    [Fact]
    public async Task Safety_rule_applies_its_violation_once_without_waiting_for_the_alarm_delay()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("guard", SafetyDecision.Stop, delayMs: 60_000));
        var (_, monitor) = await StartAsync(host);

        host.Machine.GetEndpoint("Door").Value = false;
        // The second tick with the condition still true shows that the violation is applied once
        // per trigger, not on every tick. It is applied on the first tick even though the alarm
        // delay is 60 s.
        await monitor.TickOnceAsync(None);
        await monitor.TickOnceAsync(None);

        var violation = Assert.Single(host.Machine.AppliedViolations);
        Assert.Equal(SafetyDecision.Stop, violation.Decision);
        Assert.Equal("guard", violation.ViolatedRuleId);
        Assert.Equal("门 [Door]=False", violation.CurrentValue);
        Assert.True(Active(host, MonitorAlarmIds.For("guard")));
    }

    [Fact]
    public async Task Safety_rule_whose_reaction_cannot_run_clears_its_alarm_when_the_condition_goes()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("guard", SafetyDecision.Stop));
        // With IEquipmentSystem removed, the Stop reaction has nothing to act on. The alarm is
        // still raised, and it must still clear when the door closes.
        var (_, monitor) = await StartAsync(host, services: host.HostServices().RemoveAll<IEquipmentSystem>());
        var door = host.Machine.GetEndpoint("Door");

        door.Value = false;
        await monitor.TickOnceAsync(None);
        var raised = Active(host, MonitorAlarmIds.For("guard"));
        door.Value = true;
        await monitor.TickOnceAsync(None);

        Assert.True(raised);
        Assert.False(Active(host, MonitorAlarmIds.For("guard")));
    }

    [Fact]
    public async Task Emergency_rule_latches_and_holds_its_alarm_until_the_latch_is_reset()
    {
        using var host = new TestHost();
        // alarm: false gives no AlarmReaction, yet the Emergency decision still raises a Critical
        // alarm and sets the latch.
        host.WriteRules(DoorRule("estop", SafetyDecision.Emergency, alarm: false));
        var (container, monitor) = await StartAsync(host);
        var latch = container.Resolve<IEmergencyStopLatch>();
        var prompts = 0;
        host.Events.GetEvent<PubSubEvent<EmergencyStopReleasedWhileLatchedEvent>>().Subscribe(_ => prompts++);
        var door = host.Machine.GetEndpoint("Door");
        var alarmId = MonitorAlarmIds.For("estop");

        door.Value = false;
        await monitor.TickOnceAsync(None);
        var latchedOnTrigger = latch.IsActive;
        var level = host.Alarms.Active[alarmId].Level;
        door.Value = true;
        await monitor.TickOnceAsync(None);
        // Two ticks with the door closed while latched keep the alarm.
        // EmergencyStopReleasedWhileLatchedEvent is published only once, not once per tick.
        await monitor.TickOnceAsync(None);
        var heldWhileLatched = Active(host, alarmId);
        var promptsWhileLatched = prompts;
        latch.Reset();
        // Resetting the latch lets the next tick clear the alarm.
        await monitor.TickOnceAsync(None);

        Assert.True(latchedOnTrigger);
        Assert.Equal(AlarmLevel.Critical, level);
        Assert.Equal(SafetyDecision.Emergency, Assert.Single(host.Machine.AppliedViolations).Decision);
        Assert.True(heldWhileLatched);
        Assert.Equal(1, promptsWhileLatched);
        Assert.False(Active(host, alarmId));
    }

    [Fact]
    public async Task Unknown_hardware_raises_config_alarms_until_a_fixed_catalog_is_reloaded()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("guard", SafetyDecision.Stop, hardware: "DI:Missing"));
        var (_, monitor) = await StartAsync(host);
        var ruleAlarm = MonitorAlarmIds.ForCfg("rule.guard");
        var engineAlarm = MonitorAlarmIds.ForCfg("monitor-rules");
        // Binding to "DI:Missing" fails at start, before any tick. It raises a per-rule
        // configuration alarm "rule.guard" and an engine-wide "monitor-rules" alarm.
        var raised = Active(host, ruleAlarm) && Active(host, engineAlarm);

        host.WriteRules(DoorRule("guard", SafetyDecision.Stop));
        host.Events.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>().Publish(new("test", 1));
        // The event starts the reload on a worker task; poll for its completion.
        TestHost.WaitUntil(() => host.Log.Lines.Contains("INFO Monitor rule host reloaded"));
        host.Machine.GetEndpoint("Door").Value = false;
        await monitor.TickOnceAsync(None);

        Assert.True(raised);
        Assert.False(Active(host, ruleAlarm));
        Assert.False(Active(host, engineAlarm));
        Assert.Equal("guard", Assert.Single(host.Machine.AppliedViolations).ViolatedRuleId);
    }

    [Fact]
    public async Task Uninitialised_motion_raises_the_hardware_runtime_alarm_and_binds_no_hardware_rule()
    {
        using var host = new TestHost();
        // Uninitialised motion means no hardware rule is bound. One "rule.hardware-runtime"
        // configuration alarm carries the InitializationError text instead of per-rule alarms such
        // as "rule.ghost". "door" stays silent even with the door open.
        host.Machine.IsInitialized = false;
        host.Machine.InitializationError = "card offline";
        host.WriteRules(DoorRule("door"), DoorRule("ghost", hardware: "DI:Missing"));
        var (_, monitor) = await StartAsync(host);

        host.Machine.GetEndpoint("Door").Value = false;
        await monitor.TickOnceAsync(None);

        var alarm = host.Alarms.Active[MonitorAlarmIds.ForCfg("rule.hardware-runtime")];
        Assert.Contains("card offline", alarm.Message!.Text);
        Assert.False(Active(host, MonitorAlarmIds.ForCfg("rule.ghost")));
        Assert.False(Active(host, MonitorAlarmIds.For("door")));
    }

    [Fact]
    public async Task Aborted_machine_raises_the_not_reset_alarm_once_per_episode()
    {
        using var host = new TestHost();
        var (_, monitor) = await StartAsync(host, addDoor: false);
        var alarmId = MonitorAlarmIds.For("Equipment.NotReset");

        host.Machine.CurrentState = EquipmentState.Aborted;
        await monitor.TickOnceAsync(None);
        // TryRemove takes the alarm out of the active set. The next tick, still in the same
        // Aborted episode, must not raise it again.
        var first = host.Alarms.Active.TryRemove(alarmId, out _);
        await monitor.TickOnceAsync(None);
        var again = Active(host, alarmId);
        host.Machine.CurrentState = EquipmentState.Idle;
        await monitor.TickOnceAsync(None);
        host.Machine.CurrentState = EquipmentState.Aborted;
        // Passing through Idle ends the episode, so entering Aborted again raises the not-reset
        // alarm anew.
        await monitor.TickOnceAsync(None);

        Assert.True(first);
        Assert.False(again);
        Assert.True(Active(host, alarmId));
    }

    [Fact]
    public async Task Read_fault_trips_a_safety_rule_fail_safe_and_skips_an_alarm_only_rule()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("guard", SafetyDecision.Stop), DoorRule("lamp"));
        var (_, monitor) = await StartAsync(host);

        // The fault makes Door unreadable. The Stop rule trips anyway with "READ_FAILURE" as its
        // current value and the fault text in its alarm, while the alarm-only "lamp" rule raises
        // nothing.
        host.Machine.GetEndpoint("Door").Fault = "bus down";
        await monitor.TickOnceAsync(None);

        var violation = Assert.Single(host.Machine.AppliedViolations);
        Assert.Equal("guard", violation.ViolatedRuleId);
        Assert.Equal("READ_FAILURE", violation.CurrentValue);
        Assert.Contains("bus down", host.Alarms.Active[MonitorAlarmIds.For("guard")].Message!.Text);
        Assert.False(Active(host, MonitorAlarmIds.For("lamp")));
        // The reader reports a read fault as unavailable, never as an I/O fault reading, so no
        // separate I/O fault alarm is raised.
        Assert.False(Active(host, MonitorAlarmIds.IoFaultFor("guard")));
        Assert.False(Active(host, MonitorAlarmIds.IoFaultFor("lamp")));
    }

    [Fact]
    public async Task Read_fault_restarts_the_alarm_delay()
    {
        using var host = new TestHost();
        host.WriteRules(DoorRule("door", delayMs: 50));
        var (_, monitor) = await StartAsync(host);
        var door = host.Machine.GetEndpoint("Door");

        door.Value = false;
        await monitor.TickOnceAsync(None);
        // The delay is measured with DateTime.Now between ticks; let it run out on the wall clock.
        await Task.Delay(100);
        door.Fault = "bus down";
        // The 50 ms delay has already run out, but the faulted tick drops the pending alarm. The
        // good tick after it starts a fresh delay, so the alarm is still inactive.
        await monitor.TickOnceAsync(None);
        door.Fault = null;
        await monitor.TickOnceAsync(None);

        Assert.False(Active(host, MonitorAlarmIds.For("door")));
    }

    [Fact]
    public async Task Emergency_stop_actuator_stops_the_axes_through_the_coordinator()
    {
        using var host = new TestHost();
        // The actuator is resolved from a default module load and stops the axes by calling the
        // coordinator's EmergencyStopAsync once.
        var actuator = host.LoadModule().Resolve<IEmergencyStopActuator>();

        await actuator.ExecuteAsync();

        Assert.Equal(1, host.Machine.EmergencyStops);
    }

    [Fact]
    public async Task Emergency_stop_actuator_logs_and_rethrows_a_failing_coordinator()
    {
        using var host = new TestHost();
        // Registering ThrowingCoordinator over the host services makes the actuator's stop call
        // fail.
        var services = host.HostServices().AddSingleton<IMotionAxisCoordinator>(new ThrowingCoordinator());
        var actuator = host.LoadModule(services).Resolve<IEmergencyStopActuator>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => actuator.ExecuteAsync());

        // The coordinator's exception reaches the caller unchanged, after an ERROR line with its
        // message has been logged.
        Assert.Equal("card lost", error.Message);
        Assert.Contains("ERROR Emergency stop actuator failed to stop motion axes. | card lost", host.Log.Lines);
        // The throwing coordinator never reaches the machine, so its EmergencyStops count stays at
        // 0.
        Assert.Equal(0, host.Machine.EmergencyStops);
    }

    private sealed class ThrowingCoordinator : IMotionAxisCoordinator
    {
        public Task EmergencyStopAsync() => throw new InvalidOperationException("card lost");
    }
}
