/*
 * Exercises the command-precheck gate. Each test builds a TestHost, adds digital-input endpoints
 * to its machine, writes a monitor rule catalog and starts SafetyRuleHostService through
 * Gate.StartAsync. It then asks the resolved ISafetySystem to judge named condition groups. The
 * Gate helpers keep that order: load the module, start the host service, then resolve the gate. By
 * default they build enabled precheck groups that need a true input and react with Pause and
 * "Close <id>". The assertions fix the refusal fields (decision, violated rule id, message and
 * current value) for missing rules, read faults, unknown, disabled or broken groups and a catalog
 * reload.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Equipment.Events;
using BRAVANIA.StandIn;
using Plugin.Platform.Safety.Services;
using Prism.Events;
using Prism.Ioc;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class GateTests
{
    [Fact]
    public void Refuses_a_command_while_no_rule_is_registered()
    {
        // Built with only a logger, this gate has no rules registered, so it refuses the command
        // rather than letting it through, and it reports the fixed "SafetyService.NoRules" id.
        var gate = new DefaultSafetyService(new ConsoleLogService());

        var result = gate.Evaluate(new SafetyContext { CheckType = SafetyCheckType.CommandPreCheck });

        Assert.False(result.IsAllowed);
        Assert.Equal("SafetyService.NoRules", result.ViolatedRuleId);
    }

    [Fact]
    public async Task Satisfied_group_allows_and_unsatisfied_group_refuses_with_its_decision_and_message()
    {
        using var host = new TestHost();
        // The condition built by Gate.Input wants the input to read true. The group is satisfied
        // while Door reads true and refused once the value is set to false.
        var door = host.Machine.AddEndpoint("DI", "Door", "Door closed", true);
        host.WriteRules(Gate.Group("door", Gate.Input("Door")));
        var gate = await Gate.StartAsync(host);

        // The padded, upper-case " DOOR " still finds group "door", so requested ids are trimmed
        // and compared without regard to case.
        var closed = gate.Check(" DOOR ");
        door.Value = false;
        var open = gate.Check("door");

        Assert.True(closed.IsAllowed);
        Assert.Equal(SafetyDecision.Pause, open.Decision);
        Assert.Equal("Close door", open.Message);
        Assert.Equal("door", open.ViolatedRuleId);
        // The current value is shown as display name, key in brackets, then the value read: "Door
        // closed", "[Door]", "=False".
        Assert.Equal("Door closed [Door]=False", open.CurrentValue);
    }

    [Fact]
    public async Task Refusal_without_a_decision_or_message_denies_with_a_default_message()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", false);
        var rule = Gate.Group("door", Gate.Input("Door"));
        rule.Name = "Door group";
        // An empty SafetyReaction leaves Decision and Message unset. The refusal then falls back
        // to Deny and builds its message from the rule's Name, "Door group", rather than from its
        // Id.
        rule.Safety = new SafetyReaction();
        host.WriteRules(rule);
        var gate = await Gate.StartAsync(host);

        var result = gate.Check("door");

        Assert.Equal(SafetyDecision.Deny, result.Decision);
        Assert.Equal("Condition group Door group is not satisfied.", result.Message);
    }

    [Fact]
    public async Task Refuses_an_unknown_group_and_a_group_that_is_not_a_command_precheck()
    {
        using var host = new TestHost();
        var monitor = Gate.Group("estop", Gate.Input("Door"));
        // ActiveSafetyInput makes this a monitor rather than a precheck group. The gate answers
        // for "estop" exactly as it does for the never-registered "nope": Deny with a not-found
        // message.
        monitor.Enforcement = MonitorEnforcement.ActiveSafetyInput;
        host.Machine.AddEndpoint("DI", "Door", "Door", true);
        host.WriteRules(monitor);
        var gate = await Gate.StartAsync(host);

        var unknown = gate.Check("nope");
        var notGroup = gate.Check("estop");

        Assert.Equal(SafetyDecision.Deny, unknown.Decision);
        Assert.Equal("SafetyRule.ConditionGroup", unknown.ViolatedRuleId);
        Assert.Equal("Condition group not found: nope", unknown.Message);
        Assert.Equal("Condition group not found: estop", notGroup.Message);
    }

    [Fact]
    public async Task Section_name_guards_a_command_without_groups_only_when_it_names_a_group()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", false);
        host.WriteRules(Gate.Group("door", Gate.Input("Door")));
        var gate = await Gate.StartAsync(host);

        // No ConditionGroupIds are given here, so the gate falls back to SectionName. "door" names
        // a group and is judged (Pause). "Main" names none, so nothing guards the command.
        var named = gate.Evaluate(new SafetyContext { CheckType = SafetyCheckType.CommandPreCheck, SectionName = "door" });
        var other = gate.Evaluate(new SafetyContext { CheckType = SafetyCheckType.CommandPreCheck, SectionName = "Main" });

        Assert.Equal(SafetyDecision.Pause, named.Decision);
        Assert.True(other.IsAllowed);
    }

    [Fact]
    public async Task Refuses_when_an_operand_cannot_be_read_or_bound_even_if_any_other_condition_holds()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", true);
        // Lid reads true, which would satisfy it, but its endpoint carries a read fault. With
        // MatchMode Any, Door alone satisfies the group, yet the unreadable Lid still turns the
        // result into a refusal.
        host.Machine.AddEndpoint("DI", "Lid", "Lid", true).Fault = "bus down";
        var faulty = Gate.Group("faulty", Gate.Input("Door"), Gate.Input("Lid"));
        faulty.MatchMode = SafetyConditionMatchMode.Any;
        // "unbound" points at an input that the machine does not have, so its condition cannot be
        // bound to hardware. That refuses the group with its own Pause reaction.
        host.WriteRules(faulty, Gate.Group("unbound", Gate.Input("Missing")));
        var gate = await Gate.StartAsync(host);

        var read = gate.Check("faulty");
        var bound = gate.Check("unbound");

        Assert.Equal(SafetyDecision.Pause, read.Decision);
        // A read fault keeps the group's own message and appends the endpoint's display name, its
        // key in brackets and the fault text.
        Assert.Equal("Close faulty IO 通讯故障 (Lid [Lid]): bus down", read.Message);
        Assert.Equal(SafetyDecision.Pause, bound.Decision);
        Assert.StartsWith("Close unbound ", bound.Message);
        Assert.Contains("Missing", bound.Message);
    }

    [Fact]
    public async Task Refuses_every_group_when_the_catalog_fails_to_load()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", true);
        // WriteSection stores the catalog object directly so SchemaVersion can be set to 3, which
        // the loader does not accept. Every group is then refused with Deny under the shared
        // "SafetyRule.ConditionGroup" id and a message quoting the load error.
        host.WriteSection("MonitorRules", new MonitorRuleCatalog
        {
            SchemaVersion = 3,
            Rules = [Gate.Group("door", Gate.Input("Door"))]
        });
        var gate = await Gate.StartAsync(host);

        var result = gate.Check("door");

        Assert.Equal(SafetyDecision.Deny, result.Decision);
        Assert.Equal("SafetyRule.ConditionGroup", result.ViolatedRuleId);
        Assert.StartsWith("Condition group rules are not available: ", result.Message);
        Assert.Contains("3", result.Message);
    }

    [Fact]
    public async Task Allows_a_disabled_group_whatever_its_conditions()
    {
        using var host = new TestHost();
        // The condition names an input that does not exist and would refuse an enabled group.
        // Disabling the group skips it entirely.
        var rule = Gate.Group("door", Gate.Input("Missing"));
        rule.Enabled = false;
        host.WriteRules(rule);
        var gate = await Gate.StartAsync(host);

        Assert.True(gate.Check("door").IsAllowed);
    }

    [Fact]
    public async Task Reports_the_most_severe_refusal_among_the_requested_groups()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", false);
        var stop = Gate.Group("stop", Gate.Input("Door"));
        stop.Safety!.Decision = SafetyDecision.Stop;
        host.WriteRules(Gate.Group("pause", Gate.Input("Door")), stop);
        var gate = await Gate.StartAsync(host);

        // Duplicates and order in the request do not matter. Both groups refuse, and Stop outranks
        // Pause, so the result carries Stop and the "stop" rule id.
        var result = gate.Check("pause", "stop", "pause");

        Assert.Equal(SafetyDecision.Stop, result.Decision);
        Assert.Equal("stop", result.ViolatedRuleId);
    }

    /// <summary>
    /// Either change event, online or offline import, makes the host reload the catalog that the
    /// gate judges.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Judges_the_new_catalog_after_a_catalog_change_is_published(bool offlineImport)
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", true);
        host.Machine.AddEndpoint("DI", "Lid", "Lid", false);
        host.WriteRules(Gate.Group("door", Gate.Input("Door")));
        var gate = await Gate.StartAsync(host);
        Assert.True(gate.Check("door").IsAllowed);

        // The rewritten catalog drops "door" and adds "lid", whose input reads false, so after the
        // reload "lid" refuses with its own Pause reaction.
        host.WriteRules(Gate.Group("lid", Gate.Input("Lid")));
        if (offlineImport)
            host.Events.GetEvent<PubSubEvent<OfflineMonitorRuleCatalogChangedEvent>>().Publish(new());
        else
            host.Events.GetEvent<PubSubEvent<MonitorRuleCatalogChangedEvent>>().Publish(new("test", 1));

        // The reload runs on a worker task; poll until the old group is gone.
        TestHost.WaitUntil(() => gate.Check("door").Message == "Condition group not found: door");
        var lid = gate.Check("lid");
        Assert.Equal(SafetyDecision.Pause, lid.Decision);
        Assert.Equal("Close lid", lid.Message);
    }
}

/// <summary>Starts the gate as the host does and builds command-precheck groups.</summary>
internal static class Gate
{
    /// <summary>
    /// Follows the host's startup order: SafetyRuleHostService has to be started, which loads the
    /// catalog, before the resolved ISafetySystem judges groups. A caller may pass a container it
    /// built with altered services.
    /// </summary>
    public static async Task<ISafetySystem> StartAsync(TestHost host, ServiceCollectionContainer? container = null)
    {
        container ??= host.LoadModule();
        await container.Resolve<SafetyRuleHostService>().StartAsync(CancellationToken.None);
        return container.Resolve<ISafetySystem>();
    }

    /// <summary>
    /// Wraps the requested ids into a CommandPreCheck context. The ids are passed as a list in the
    /// order given, including duplicates.
    /// </summary>
    public static SafetyCheckResult Check(this ISafetySystem gate, params string[] groups)
        => gate.Evaluate(new SafetyContext { CheckType = SafetyCheckType.CommandPreCheck, ConditionGroupIds = groups.ToList() });

    /// <summary>
    /// The default group is enabled, enforced as a command precheck, needs all of its conditions
    /// and refuses with Pause and "Close &lt;id&gt;". For example, Group("door") refuses with
    /// "Close door".
    /// </summary>
    public static MonitorRule Group(string id, params MonitorCondition[] conditions) => new()
    {
        Id = id,
        Name = id,
        Enabled = true,
        Enforcement = MonitorEnforcement.CommandPrecheck,
        MatchMode = SafetyConditionMatchMode.All,
        Conditions = conditions.ToList(),
        Safety = new SafetyReaction { Decision = SafetyDecision.Pause, Message = "Close " + id }
    };

    /// <summary>
    /// A hardware condition on "DI:&lt;key&gt;" that is satisfied while the input reads true. The
    /// key also serves as the ConditionId.
    /// </summary>
    public static MonitorCondition Input(string key)
        => new() { ConditionId = key, Kind = MonitorConditionKind.Hardware, Hardware = "DI:" + key, TriggerState = true };
}
