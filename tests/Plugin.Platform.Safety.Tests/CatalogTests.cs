using System.IO;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Plugin.SDK.Behavior;
using BRAVANIA.Plugin.SDK.CfgCenter;
using BRAVANIA.Resources.Abstractions;
using BRAVANIA.Resources.Models;
using Prism.Events;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class CatalogTests
{
    [Fact]
    public void Load_refuses_a_schema_other_than_2()
    {
        using var host = new TestHost();
        // Only schema version 2 loads; version 1 must make Load throw with a message that names
        // the refused version.
        host.WriteSection("MonitorRules", new MonitorRuleCatalog { SchemaVersion = 1 });

        var error = Assert.Throws<InvalidDataException>(() => host.LoadModule().Resolve<IMonitorRuleCatalog>().Load());

        Assert.Equal("不支持监控规则版本 1。", error.Message);
    }

    [Fact]
    public void Load_refuses_validator_errors_listing_each_as_rule_id_and_message()
    {
        using var host = new TestHost();
        var noPath = Gate.Group("a", new MonitorCondition { ConditionId = "c1", Kind = MonitorConditionKind.Variable });
        // Rule a has a variable condition without a path, and the last two rules share the id b;
        // the expected message joins both errors with "; " in rule order, each prefixed by its
        // rule id and a colon.
        host.WriteRules(noPath, Gate.Group("b", Gate.Input("X")), Gate.Group("b"));

        var error = Assert.Throws<InvalidDataException>(() => host.LoadModule().Resolve<IMonitorRuleCatalog>().Load());

        Assert.Equal("a: 条件 c1 未指定变量。; b: 规则 ID 重复: b", error.Message);
    }

    [Fact]
    public async Task ListGroups_offers_the_command_precheck_groups_the_gate_knows()
    {
        using var host = new TestHost();
        host.Machine.AddEndpoint("DI", "Door", "Door", true);
        var monitor = Gate.Group("estop", Gate.Input("Door"));
        monitor.Enforcement = MonitorEnforcement.ActiveSafetyInput;
        var off = Gate.Group("off", Gate.Input("Door"));
        off.Enabled = false;
        off.Safety = null;
        // Only door and off are expected back: estop, set to ActiveSafetyInput, and empty, with no
        // conditions, are left out, while off is listed although it is disabled and has no Safety.
        host.WriteRules(Gate.Group("door", Gate.Input("Door")), monitor, Gate.Group("empty"), off);
        var container = host.LoadModule();
        var gate = await Gate.StartAsync(host, container);

        var groups = container.Resolve<IConditionGroupCatalog>().ListGroups();

        Assert.Equal([new("door", "door", "Close door", true), new("off", "off", "", false)], groups);
        // Every listed id must also be allowed by the started gate, and that includes the disabled
        // off.
        Assert.All(groups, g => Assert.True(gate.Check(g.Id).IsAllowed));
    }

    [Fact]
    public void Step_is_configured_once_a_rule_is_enabled_and_counts_every_rule()
    {
        using var host = new TestHost();
        var off = Gate.Group("off");
        off.Enabled = false;
        host.WriteRules(off);
        var step = host.LoadModule().Resolve<ICfgStepStatusProvider>();

        var onlyDisabled = step.GetStatus("Monitor.RuleConfig");
        // The step service was resolved before this second write, yet the next status must see it;
        // the expected count of 2 includes the disabled rule.
        host.WriteRules(off, Gate.Group("on"));
        var oneEnabled = step.GetStatus("Monitor.RuleConfig");
        var otherStep = step.GetStatus("Other");

        Assert.Equal(new CfgStepStatusResult("Monitor.RuleConfig", false, 0), onlyDisabled);
        Assert.Equal(new CfgStepStatusResult("Monitor.RuleConfig", true, 2), oneEnabled);
        // An unknown step id still gets a result that carries that id, unconfigured and with a
        // count of 0.
        Assert.Equal(new CfgStepStatusResult("Other", false, 0), otherStep);
    }

    [Fact]
    public void Snapshot_follows_the_content_of_the_machine_definition()
    {
        using var host = new TestHost();
        host.WriteRules(Gate.Group("a"));
        var snapshots = host.LoadModule().Resolve<IConfigurationSnapshotProvider>();

        var first = snapshots.Capture();
        host.WriteRules(Gate.Group("b"));
        var second = snapshots.Capture();

        // The hash is read after the second write; both hash fields of the Ref must equal it, and
        // the id must differ from the first capture's because the rules changed in between.
        var hash = host.MachineFile.Version.ContentHash;
        Assert.Equal(new ConfigurationSnapshotRef(ConfigurationSnapshotDomain.Safety, hash, hash, "2.0"), second.Ref);
        Assert.NotEqual(first.Ref.Id, second.Ref.Id);
        Assert.Empty(second.Dependencies);
    }

    [Fact]
    public async Task Resource_tree_places_each_rule_by_its_first_condition()
    {
        using var host = new TestHost();
        var variable = new MonitorCondition { Kind = MonitorConditionKind.Variable, VariablePath = "V" };
        var ao = Gate.Group("ao", new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "AO:Valve" });
        ao.Enabled = false;
        var noSafety = Gate.Group("nosafety", variable);
        noSafety.Safety = null;
        // Only a rule's first condition decides where it goes, so var lands under Var despite its
        // second condition; AO:Valve counts as IO, the bare X as Axis, and none and nosafety must
        // appear nowhere.
        host.WriteRules(
            Gate.Group("var", variable, Gate.Input("Door")),
            Gate.Group("di", Gate.Input("Door")),
            ao,
            Gate.Group("axis", new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "X" }),
            Gate.Group("none"),
            noSafety);
        var provider = host.LoadModule().Resolve<ISystemResourceProvider>();

        var root = Assert.Single(await provider.GetResourcesAsync());

        Assert.Equal(["Registered", "Configured"], root.Children.Select(c => c.BrowseName));
        Assert.Equal(["SafetyRule.Axis", "SafetyRule.ConditionGroup", "SafetyRule.Io", "SafetyRule.Var"],
            root.Children[0].Children.Select(c => c.BrowseName));
        var configured = root.Children[1].Children;
        Assert.Equal(["Axis", "IO", "Var"], configured.Select(c => c.BrowseName));
        Assert.Equal(["axis"], configured[0].Children.Select(c => c.BrowseName));
        // ao is written after di but listed first, so the rules under a category are expected in
        // id order.
        Assert.Equal(["ao", "di"], configured[1].Children.Select(c => c.BrowseName));
        Assert.Equal(["var"], configured[2].Children.Select(c => c.BrowseName));
        // A rule node's settings appear as variables whose Description holds the value as text,
        // and the disabled ao is still placed in the tree.
        var aoNode = configured[1].Children[0].Variables.ToDictionary(v => v.Name, v => v.Description);
        Assert.Equal("false", aoNode["Enabled"]);
        Assert.Equal("Pause", aoNode["Decision"]);
        Assert.Equal("Close ao", aoNode["Message"]);
        Assert.Equal("IO", aoNode["Category"]);
    }

    [Fact]
    public void Resource_tree_reports_a_change_of_the_condition_groups_to_subscribers()
    {
        using var host = new TestHost();
        var provider = host.LoadModule().Resolve<ISystemResourceProvider>();
        var raised = 0;
        // The handler is kept in one variable so that the same delegate reaches unsubscribe; a
        // second lambda written out would be another method and would not be removed.
        Action handler = () => raised++;
        var groupsChanged = host.Events.GetEvent<PubSubEvent<ConditionGroupsChangedEvent>>();

        provider.SubscribeResourcesChanged(handler);
        groupsChanged.Publish(new());
        provider.UnsubscribeResourcesChanged(handler);
        groupsChanged.Publish(new());

        // The handler is removed between the two publishes, so only the first publish may count.
        Assert.Equal(1, raised);
    }
}
