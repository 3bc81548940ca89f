/*
 * Tests for the safety plugin's two WPF screens: the monitor rule configuration view model with
 * its rule and condition rows, and the consumable management view model. Each test builds a
 * TestHost and seeds the machine file, variables or runtime state. It then loads the module,
 * resolves the screen from the container and drives its commands. Results are checked against what
 * the screen shows, what was stored, which dialogs opened and what was audited. Dialog answers are
 * preset in host.Dialogs.Answers by dialog name, so they must be set before the command that asks.
 */
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Rules.Conditions;
using BRAVANIA.Core.Security;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.Variable.Models;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Safety.Monitoring;
using Plugin.Platform.Safety.Wpf.ViewModels;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Navigation.Regions;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class ViewModelTests
{
    /// <summary>
    /// Tag source that offers nothing, for rows built outside a screen where no hardware or
    /// variable choices are needed.
    /// </summary>
    private static readonly Func<IReadOnlyList<MonitorTagOption>> NoTags = () => [];

    /// <summary>
    /// Builds an enabled rule with one Bool hardware condition that triggers on true and a Stop
    /// safety reaction. With the defaults (Custom scope, DI:Door) it passes validation on a
    /// RuleScreen machine, because RuleScreen adds DI:Door.
    /// </summary>
    private static MonitorRule Rule(string id, MonitorRuleScope scope = MonitorRuleScope.Custom, string hardware = "DI:Door") => new()
    {
        Id = id,
        Name = id,
        Scope = scope,
        Enabled = true,
        Conditions = [new() { ConditionId = "c1", Kind = MonitorConditionKind.Hardware, VarType = MonitorVarType.Bool, Hardware = hardware, TriggerState = true }],
        Safety = new SafetyReaction { Decision = SafetyDecision.Stop },
    };

    /// <summary>The rule screen over the given rules, on a machine with the input DI:Door.</summary>
    private static MonitorRuleCfgViewModel RuleScreen(TestHost host, params MonitorRule[] rules)
    {
        // The endpoint is added before the module loads so that DI:Door is offered as a tag and
        // the hardware check finds it.
        host.Machine.AddEndpoint(EndpointKind.DigitalInput, "Door", "门", true);
        // Rules are written to the machine file before loading, so the resolved screen reads them
        // on construction.
        host.WriteRules(rules);
        return host.LoadModule().Resolve<MonitorRuleCfgViewModel>();
    }

    /// <summary>
    /// Casts to the concrete command so the test can await the save; ICommand.Execute returns void
    /// and would not let the assertions wait for the write.
    /// </summary>
    private static Task Save(MonitorRuleCfgViewModel screen) => ((AsyncPermissionCommand<object>)screen.SaveAllCommand).ExecuteAsync(null);

    /// <summary>
    /// Reads what was actually persisted in the "MonitorRules" section, independent of the rows the
    /// screen holds.
    /// </summary>
    private static List<MonitorRule> Stored(TestHost host)
        => host.MachineFile.Capture().GetSection<MonitorRuleCatalog>("MonitorRules").Rules;

    [Fact]
    public void Rules_load_grouped_by_scope_and_regroup_on_scope_change()
    {
        using var host = new TestHost();
        // Four rules, one per scope. The Any rule "a" is expected in the Custom group next to "c".
        var screen = RuleScreen(host, Rule("p", MonitorRuleScope.Platform), Rule("e", MonitorRuleScope.Equipment),
            Rule("c"), Rule("a", MonitorRuleScope.Any));

        Assert.Equal(["p"], screen.PlatformRules.Select(r => r.Id));
        Assert.Equal(["e"], screen.EquipmentRules.Select(r => r.Id));
        Assert.Equal(["c", "a"], screen.CustomRules.Select(r => r.Id));
        // Loading selects the first rule and leaves the page clean.
        Assert.Same(screen.Rules[0], screen.SelectedRule);
        Assert.False(screen.IsDirty);

        // Scope is edited as the enum's name in text, as the view binds it. Regrouping happens at
        // once, and the Platform group keeps the Rules order: "p" before "a".
        screen.Rules[3].Scope = nameof(MonitorRuleScope.Platform);
        Assert.Equal(["p", "a"], screen.PlatformRules.Select(r => r.Id));
        Assert.Equal(["c"], screen.CustomRules.Select(r => r.Id));
        Assert.True(screen.IsDirty);
    }

    [Fact]
    public void Add_rule_then_add_and_remove_a_condition_on_it()
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("rule_002"));

        // The new id follows the highest existing one, rule_002 to rule_003. The new rule already
        // carries condition_001, so the added condition is condition_002.
        screen.AddRuleCommand.Execute(null);
        var added = screen.SelectedRule!;
        screen.AddConditionCommand.Execute(null);
        // The ids are captured before the removal below, so both numbering steps can be checked.
        var conditions = added.Conditions.Select(c => c.ConditionId).ToList();
        // Removing the first condition leaves the second with its own id; ids are not renumbered.
        screen.RemoveConditionCommand.Execute(added.Conditions[0]);

        Assert.Equal("rule_003", added.Id);
        Assert.Contains(added, screen.CustomRules);
        Assert.Equal(["condition_001", "condition_002"], conditions);
        Assert.Equal(["condition_002"], added.Conditions.Select(c => c.ConditionId));
        Assert.True(screen.IsDirty);
    }

    [Fact]
    public async Task Hardware_tag_loads_selected_and_saves_back_as_its_key_and_reloads_clean()
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("door"));
        // The stored key DI:Door is matched back to the offered tag, whose label is the endpoint's
        // display name followed by its name in brackets.
        var tag = screen.Rules[0].Conditions[0].SelectedTag;
        Assert.True(tag.IsSelected);
        Assert.Equal("门 [Door]", tag.Label);

        screen.Rules[0].Name = "edited";
        Assert.True(screen.IsDirty);
        await Save(screen);

        // The save writes the hardware key, not the label. The screen then reloads from the store:
        // one row, clean, and a status message with the saved prefix.
        var saved = Assert.Single(Stored(host));
        Assert.Equal("edited", saved.Name);
        Assert.Equal((MonitorConditionKind.Hardware, "DI:Door"), (saved.Conditions[0].Kind, saved.Conditions[0].Hardware));
        Assert.False(screen.IsDirty);
        Assert.StartsWith("已保存", screen.StatusText);
        Assert.Equal("edited", Assert.Single(screen.Rules).Name);
    }

    /// <summary>
    /// Two ways a rule fails validation: no condition at all, or a hardware key the machine does
    /// not have.
    /// </summary>
    [Theory]
    [InlineData(null, "至少需要一个触发条件。")]
    [InlineData("DI:Missing", "硬件资源不存在: DI:Missing")]
    public async Task Invalid_rule_blocks_the_save_with_its_message(string? hardware, string message)
    {
        using var host = new TestHost();
        var rule = Rule("r1", hardware: hardware ?? "DI:Door");
        // A null hardware case means a rule with its conditions removed.
        if (hardware is null) rule.Conditions.Clear();
        var screen = RuleScreen(host, rule);

        screen.Rules[0].Name = "edited";
        await Save(screen);

        // The status joins the failure prefix, the rule id and the row's message.
        Assert.Equal("校验未通过：规则 r1 — " + message, screen.StatusText);
        // The store still holds the unedited name "r1", and the page stays dirty so the edit is
        // not lost.
        Assert.Equal("r1", Assert.Single(Stored(host)).Name);
        Assert.True(screen.IsDirty);
    }

    [Fact]
    public async Task Refused_save_keeps_the_rows_catalog_message_and_the_page_clean()
    {
        using var host = new TestHost();
        // The rule is already invalid when loaded, and nothing is edited before the save.
        var screen = RuleScreen(host, Rule("r1", hardware: "DI:Ghost"));
        var message = screen.Rules[0].ValidationMessage;
        Assert.Contains("硬件资源不存在: DI:Ghost", message);

        // A refused save keeps the row's own message and does not mark an untouched page dirty.
        await Save(screen);

        Assert.StartsWith("校验未通过", screen.StatusText);
        Assert.Equal(message, screen.Rules[0].ValidationMessage);
        Assert.False(screen.IsDirty);
    }

    [Fact]
    public void Float_double_and_enum_variables_are_offered_with_their_monitor_types()
    {
        using var host = new TestHost();
        // Registered in the order F, D, E. They are offered sorted by path, with Float shown as
        // Double and Enum kept as Enum.
        foreach (var (path, type) in new[] { ("T/F", VarType.Float), ("T/D", VarType.Double), ("T/E", VarType.Enum) })
            host.Variables.Register(new VariableDef { Path = path, Type = type });
        var screen = RuleScreen(host, Rule("r1"));

        // Only the T/ variables are compared, since the tag list also holds the machine's
        // hardware.
        var offered = screen.Rules[0].Conditions[0].Tags.Where(t => t.VariablePath.StartsWith("T/"));

        Assert.Equal([("T/D", MonitorVarType.Double), ("T/E", MonitorVarType.Enum), ("T/F", MonitorVarType.Double)],
            offered.Select(t => (t.VariablePath, t.VarType)));
    }

    [Fact]
    public async Task Unknown_hardware_is_not_checked_while_motion_runtime_is_uninitialized()
    {
        using var host = new TestHost();
        // With the motion runtime not initialized, an unknown hardware key is not rejected, so the
        // save goes through to the store.
        host.Machine.IsInitialized = false;
        var screen = RuleScreen(host, Rule("r1", hardware: "DI:Missing"));

        screen.Rules[0].Name = "edited";
        await Save(screen);

        Assert.Equal("edited", Assert.Single(Stored(host)).Name);
    }

    [Fact]
    public async Task Remove_rule_asks_first_and_keeps_it_on_cancel()
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("a"), Rule("b"));
        // RemoveRuleCommand takes the row as its parameter and is awaited through
        // AsyncRelayCommand.
        var remove = (AsyncRelayCommand<MonitorRuleRowViewModel>)screen.RemoveRuleCommand;
        var first = screen.Rules[0];

        // Cancel at the confirmation keeps both rules and the page clean.
        host.Dialogs.Answers[DialogNames.Confirm] = ButtonResult.Cancel;
        await remove.ExecuteAsync(first);
        Assert.Equal(["a", "b"], screen.Rules.Select(r => r.Id));
        Assert.False(screen.IsDirty);

        host.Dialogs.Answers[DialogNames.Confirm] = ButtonResult.OK;
        await remove.ExecuteAsync(first);
        Assert.Equal(["b"], screen.Rules.Select(r => r.Id));
        // After the OK the selection moves to the remaining row. The confirmation was shown on
        // both attempts.
        Assert.Same(screen.Rules[0], screen.SelectedRule);
        Assert.True(screen.IsDirty);
        Assert.Equal([DialogNames.Confirm, DialogNames.Confirm], host.Dialogs.Shown);
    }

    [Fact]
    public void Cancel_edit_restores_the_row_and_the_dirty_state()
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("a"));
        var row = screen.Rules[0];
        // The snapshot is a model taken before the edit. CancelRuleEdit swaps in a row rebuilt
        // from it and sets IsDirty back to wasDirty.
        var snapshot = row.ToModel();

        row.Name = "changed";
        screen.CancelRuleEdit(row, snapshot, isNew: false, wasDirty: false);
        Assert.Equal("a", screen.Rules[0].Name);
        Assert.Same(screen.Rules[0], screen.SelectedRule);
        Assert.False(screen.IsDirty);

        // The restored row is watched like the one it replaced.
        screen.Rules[0].Name = "again";
        Assert.True(screen.IsDirty);

        screen.AddRuleCommand.Execute(null);
        var added = screen.SelectedRule!;
        // For a new rule, cancelling removes the row from Rules and its group instead of restoring
        // it. The dirty flag takes the passed wasDirty, here true.
        screen.CancelRuleEdit(added, added.ToModel(), isNew: true, wasDirty: true);
        Assert.Equal(["a"], screen.Rules.Select(r => r.Id));
        Assert.Equal(["a"], screen.CustomRules.Select(r => r.Id));
        Assert.True(screen.IsDirty);
    }

    [Theory]
    [InlineData(ButtonResult.Cancel, "edited", "r1", true)]
    [InlineData(ButtonResult.No, "r1", "r1", false)]
    [InlineData(ButtonResult.Yes, "edited", "edited", false)]
    public async Task Reload_asks_only_when_dirty_to_save_discard_or_keep(ButtonResult answer, string shown, string stored, bool dirty)
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("r1"));
        var reload = (AsyncPermissionCommand<object>)screen.ReloadCommand;
        // A reload of a clean page shows no dialog.
        await reload.ExecuteAsync(null);
        Assert.Empty(host.Dialogs.Shown);

        screen.Rules[0].Name = "edited";
        host.Dialogs.Answers[DialogNames.YesNoCancel] = answer;
        // Cancel keeps the edit unsaved and still dirty. No discards it and reloads "r1". Yes
        // saves "edited" first, then reloads clean.
        await reload.ExecuteAsync(null);

        Assert.Equal([DialogNames.YesNoCancel], host.Dialogs.Shown);
        Assert.Equal((shown, stored, dirty), (screen.Rules[0].Name, Stored(host)[0].Name, screen.IsDirty));
    }

    [Theory]
    [InlineData(false, ButtonResult.Cancel, true)]
    [InlineData(true, ButtonResult.Cancel, false)]
    [InlineData(true, ButtonResult.OK, true)]
    public void Leaving_asks_only_when_dirty(bool dirty, ButtonResult answer, bool allowed)
    {
        using var host = new TestHost();
        var screen = RuleScreen(host, Rule("r1"));
        if (dirty) screen.Rules[0].Name = "edited";
        host.Dialogs.Answers[DialogNames.Confirm] = answer;

        bool? result = null;
        // The callback gets whether leaving is allowed. A clean page allows it without a dialog; a
        // dirty page asks, and only OK allows it.
        screen.ConfirmNavigationRequest(new NavigationContext(new Uri("Other", UriKind.Relative)), a => result = a);

        Assert.Equal(allowed, result);
        Assert.Equal(dirty, host.Dialogs.Shown.Contains(DialogNames.Confirm));
    }

    /// <summary>
    /// Each case shows the first failing check in the order id, condition present, variable chosen,
    /// min ≤ max, reaction enabled. A disabled rule gives an empty message even with a blank id.
    /// </summary>
    [Theory]
    [InlineData(false, "", null, 0, false, "")]
    [InlineData(true, " ", "Speed", 0, true, "规则 ID 不能为空。")]
    [InlineData(true, "r", null, 0, true, "至少需要一个触发条件。")]
    [InlineData(true, "r", "", 0, true, "请选择条件引用的变量/资源。")]
    [InlineData(true, "r", "Speed", 9, true, "最小值必须 ≤ 最大值。")]
    [InlineData(true, "r", "Speed", 5, false, "至少需要启用一个反应（安全联锁或报警）。")]
    [InlineData(true, "r", "Speed", 5, true, "")]
    public void Rule_row_validation(bool enabled, string id, string? path, double min, bool reaction, string expected)
    {
        // Min 9 against Max 5 breaks the range check. A path of "" is a condition with no
        // variable. A null path is no condition at all.
        var rule = new MonitorRule
        {
            Id = id,
            Enabled = enabled,
            Safety = reaction ? new SafetyReaction { Decision = SafetyDecision.Stop } : null,
        };
        if (path is not null)
            rule.Conditions.Add(new() { VarType = MonitorVarType.Double, VariablePath = path, UseRange = true, Min = min, Max = 5 });

        // Validation is computed on the row itself, so a screen and tags are not needed.
        Assert.Equal(expected, new MonitorRuleRowViewModel(rule, NoTags).ValidationMessage);
    }

    [Fact]
    public void Rule_row_raises_its_validation_message_when_the_id_changes()
    {
        var row = new MonitorRuleRowViewModel(Rule("r"), NoTags);
        var raised = new List<string?>();
        row.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // The message must be re-raised when Id changes, or bound views would keep showing the old
        // validation.
        row.Id = " ";

        Assert.Contains(nameof(MonitorRuleRowViewModel.ValidationMessage), raised);
    }

    [Fact]
    public void Rule_row_to_model_trims_and_falls_back_on_unparsable_text()
    {
        var row = new MonitorRuleRowViewModel(new MonitorRule
        {
            Id = " r1 ",
            Name = " Door ",
            Safety = new SafetyReaction { Decision = SafetyDecision.Stop },
            Alarm = new AlarmReaction { Level = AlarmLevel.Serious },
        }, NoTags)
        {
            // Text properties are given unparsable values and a negative delay to test the
            // fallbacks in ToModel.
            Scope = "bogus",
            Enforcement = "bogus",
            SafetyDecision = "bogus",
            AlarmLevel = "bogus",
            AlarmDelayMs = -5,
        };

        // Id and name are trimmed. Unparsable text falls back to Any scope, None enforcement,
        // InterlockStop decision and Warning level, and a delay of -5 becomes 0.
        var model = row.ToModel();
        Assert.Equal(("r1", "Door", MonitorRuleScope.Any, MonitorEnforcement.None), (model.Id, model.Name, model.Scope, model.Enforcement));
        Assert.Equal(SafetyDecision.InterlockStop, model.Safety!.Decision);
        Assert.Equal((AlarmLevel.Warning, 0), (model.Alarm!.Level, model.Alarm.DelayMs));

        // Turning a reaction off drops it from the model as null rather than keeping its values.
        row.SafetyEnabled = false;
        row.AlarmEnabled = false;
        model = row.ToModel();
        Assert.Null(model.Safety);
        Assert.Null(model.Alarm);
    }

    /// <summary>
    /// ToModel keeps only the fields of the condition's type. Bool keeps TriggerState and moves
    /// NotEqual to Equal. Enum keeps the trimmed ExpectedValue and only Equal or NotEqual. Double
    /// with a range keeps UseRange, RangeOutside, Min and Max. Int keeps its operator and Operand.
    /// </summary>
    [Theory]
    [InlineData(MonitorVarType.Bool, true, ComparisonOperator.NotEqual, ComparisonOperator.Equal, false)]
    [InlineData(MonitorVarType.Enum, false, ComparisonOperator.GreaterThan, ComparisonOperator.Equal, false)]
    [InlineData(MonitorVarType.Enum, false, ComparisonOperator.NotEqual, ComparisonOperator.NotEqual, false)]
    [InlineData(MonitorVarType.Double, true, ComparisonOperator.Equal, ComparisonOperator.Equal, true)]
    [InlineData(MonitorVarType.Int, false, ComparisonOperator.LessThanOrEqual, ComparisonOperator.LessThanOrEqual, false)]
    public void Condition_row_to_model_writes_the_fields_of_its_type(MonitorVarType type, bool range,
        ComparisonOperator op, ComparisonOperator expectedOp, bool expectedRange)
    {
        var row = new MonitorConditionRowViewModel(new MonitorCondition
        {
            ConditionId = " c1 ", VarType = type, VariablePath = "Speed", TriggerState = true, Operator = op,
            Operand = 3, ExpectedValue = " Auto ", UseRange = range, RangeOutside = true, Min = 1, Max = 5,
        }, NoTags);

        var model = row.ToModel();

        // A condition with a variable path becomes Kind Variable with an empty Hardware key.
        Assert.Equal(("c1", MonitorConditionKind.Variable, type, "Speed", ""), (model.ConditionId, model.Kind, model.VarType, model.VariablePath, model.Hardware));
        Assert.Equal((expectedOp, expectedRange, expectedRange), (model.Operator, model.UseRange, model.RangeOutside));
        Assert.Equal(type == MonitorVarType.Bool, model.TriggerState);
        Assert.Equal(type == MonitorVarType.Enum ? "Auto" : "", model.ExpectedValue);
        // Range bounds survive only in the range case; every other case writes 0 for both.
        Assert.Equal(expectedRange ? (1d, 5d) : (0d, 0d), (model.Min, model.Max));
        Assert.Equal(type == MonitorVarType.Int ? 3d : 0d, model.Operand);
        // Precision is written as 0.001 whatever the type.
        Assert.Equal(0.001, model.Precision);
    }

    /// <summary>
    /// The consumables screen over the timer "filter" (60 h of warn 50 / alarm 100) and the counter
    /// "valve" (850 of 1000, warn ratio 0.8505). Hours are seeded in the runtime state under the
    /// provider's key "maint:{id}".
    /// </summary>
    private static (IContainerProvider, ConsumableManagementViewModel) ConsumableScreen(TestHost host)
    {
        // The second timer has a blank id and is left out; the screen lists two items. The timer's
        // name is trimmed when shown.
        host.WriteSection("MaintenanceTimers", new MaintenanceTimerSet
        {
            Timers = [new() { Id = "filter", Name = " 滤芯 ", WarnHours = 50, AlarmHours = 100 }, new() { Id = " ", Name = "blank" }],
        });
        var container = host.LoadModule();
        // The hours are seeded after loading, through the store under the key the hours provider
        // reads.
        container.Resolve<MonitorRuntimeStateStore>().WriteAccumHours(new Dictionary<string, double> { ["maint:filter"] = 60 });
        var counters = container.Resolve<IHardwareUsageRecorder>();
        // The counter is registered and incremented before the screen is resolved, so the screen's
        // first load sees 850.
        counters.Register(new()
        {
            Id = "valve", ResourcePath = "DO:Valve", ResourceName = "阀", MetricKey = "cycles", MetricName = "次数",
            DueCount = 1000, WarnRatio = 0.8505, VariablePath = "Safety/Usage/Valve",
        });
        counters.TryIncrement("DO:Valve", "cycles", 850);
        return (container, container.Resolve<ConsumableManagementViewModel>());
    }

    private static void AnswerReset(TestHost host, ButtonResult confirm, ButtonResult justification)
    {
        host.Dialogs.Answers[DialogNames.Confirm] = confirm;
        host.Dialogs.Answers[DialogNames.Justification] = justification;
        // The reason is padded with spaces so the audit checks can show that it is stored trimmed.
        host.Dialogs.Justification = " filter replaced ";
    }

    [Fact]
    public void Consumables_list_timers_and_counters_with_threshold_and_status()
    {
        using var host = new TestHost();
        var (_, screen) = ConsumableScreen(host);

        Assert.Equal(2, screen.Items.Count);
        var (timer, counter) = (screen.Items[0], screen.Items[1]);
        // The timer's Threshold is its AlarmHours, 100, not WarnHours. Its 60 hours reach the warn
        // level of 50, so it shows Warning.
        Assert.Equal(("filter", ConsumableKind.Timer, "滤芯", 100d, 60d), (timer.RuleId, timer.Kind, timer.Name, timer.Threshold, timer.Current));
        Assert.Equal(ConsumableStatus.Warning, timer.Status);
        Assert.Equal(("valve", ConsumableKind.Count, "阀 · 次数", 1000d, 850d), (counter.RuleId, counter.Kind, counter.Name, counter.Threshold, counter.Current));
        // The warning count is 1000 × 0.8505 rounded up, 851.
        Assert.Equal(ConsumableStatus.Normal, counter.Status);
        // The first item is selected on load.
        Assert.Same(timer, screen.SelectedItem);
    }

    /// <summary>
    /// A threshold of 0 stays Normal. Reaching the threshold, 100 of 100, is Expired. A warn level
    /// of 0 or above the threshold falls back to 80% of it. So 80 of 100 warns, and 79 with a warn
    /// level of 150 stays Normal.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 50, ConsumableStatus.Normal)]
    [InlineData(100, 50, 100, ConsumableStatus.Expired)]
    [InlineData(100, 0, 80, ConsumableStatus.Warning)]
    [InlineData(100, 150, 79, ConsumableStatus.Normal)]
    public void Consumable_status_uses_80_percent_when_warn_level_is_unusable(double threshold, double warn, double current, ConsumableStatus status)
        => Assert.Equal(status, new ConsumableItemViewModel("id", ConsumableKind.Count, true, "n", threshold, warn, current, "").Status);

    [Fact]
    public void Reset_confirmed_with_a_reason_zeroes_the_item_and_audits_it()
    {
        using var host = new TestHost();
        var (container, screen) = ConsumableScreen(host);
        AnswerReset(host, ButtonResult.OK, ButtonResult.OK);
        var (timer, counter) = (screen.Items[0], screen.Items[1]);

        // Each reset asks for confirmation, then for a reason. Both items end at 0 on the row and
        // in the hours provider and usage recorder.
        screen.ResetConsumableCommand.Execute(timer);
        screen.ResetConsumableCommand.Execute(counter);

        Assert.Equal((0d, 0d), (timer.Current, counter.Current));
        Assert.Equal(0d, container.Resolve<MaintenanceHoursProvider>().GetHours("filter"));
        Assert.Equal(0, Assert.Single(container.Resolve<IHardwareUsageRecorder>().GetCounters()).Count);
        Assert.Equal([DialogNames.Confirm, DialogNames.Justification, DialogNames.Confirm, DialogNames.Justification], host.Dialogs.Shown);
        // Each reset is audited under Safety.Config for the host's user, with the reason trimmed.
        Assert.All(host.Audit.Entries, e => Assert.Equal(("Safety.Config", "engineer", AuditResult.Success, "filter replaced"),
            (e.Action, e.Username, e.Result, e.Justification)));
        Assert.Equal(2, host.Audit.Entries.Count);
    }

    /// <summary>
    /// Cancelling at either dialog resets nothing and writes one Denied entry whose detail tells
    /// which step was cancelled.
    /// </summary>
    [Theory]
    [InlineData(ButtonResult.Cancel, ButtonResult.OK, "用户取消")]
    [InlineData(ButtonResult.OK, ButtonResult.Cancel, "用户取消理由输入")]
    public void Refused_reset_resets_nothing_and_audits_denied(ButtonResult confirm, ButtonResult justification, string detail)
    {
        using var host = new TestHost();
        var (container, screen) = ConsumableScreen(host);
        AnswerReset(host, confirm, justification);

        screen.ResetConsumableCommand.Execute(screen.Items[0]);

        Assert.Equal(60d, screen.Items[0].Current);
        Assert.Equal(60d, container.Resolve<MaintenanceHoursProvider>().GetHours("filter"));
        var entry = Assert.Single(host.Audit.Entries);
        Assert.Equal((AuditResult.Denied, detail), (entry.Result, entry.Detail));
    }

    [Fact]
    public void Reset_that_cannot_be_stored_changes_no_row_and_audits_failed()
    {
        using var host = new TestHost();
        var (container, screen) = ConsumableScreen(host);
        AnswerReset(host, ButtonResult.OK, ButtonResult.OK);
        // A folder where the state file should be makes every write of the runtime state fail.
        var state = container.Resolve<MonitorRuntimeStateStore>().StateFilePath;
        File.Delete(state);
        Directory.CreateDirectory(state);

        screen.ResetConsumableCommand.Execute(screen.Items[0]);
        // Both the timer and the counter reset fail. The rows keep 60 and 850, and each reset is
        // audited as Failed with the failure prefix in the detail.
        screen.ResetConsumableCommand.Execute(screen.Items[1]);

        Assert.Equal((60d, 850d), (screen.Items[0].Current, screen.Items[1].Current));
        Assert.Equal([AuditResult.Failed, AuditResult.Failed], host.Audit.Entries.Select(e => e.Result));
        Assert.StartsWith("复位失败：", host.Audit.Entries.Last().Detail);
    }

    [Fact]
    public void Reset_needs_the_config_permission()
    {
        using var host = new TestHost();
        var (_, screen) = ConsumableScreen(host);
        AnswerReset(host, ButtonResult.OK, ButtonResult.OK);
        // Without Safety.Config the reset stops before any dialog, changes nothing and writes no
        // audit entry.
        host.Security.Permissions.Remove("Safety.Config");

        screen.ResetConsumableCommand.Execute(screen.Items[0]);

        Assert.Equal(60d, screen.Items[0].Current);
        Assert.Empty(host.Dialogs.Shown);
        Assert.Empty(host.Audit.Entries);
    }

    [Fact]
    public void Reload_reads_the_current_usage()
    {
        using var host = new TestHost();
        var (container, screen) = ConsumableScreen(host);
        // 150 more cycles bring the valve to 1000, its DueCount, so the reload must show Expired.
        container.Resolve<IHardwareUsageRecorder>().TryIncrement("DO:Valve", "cycles", 150);

        screen.ReloadCommand.Execute(null);

        // The reload reports the item count in its status and is audited once under Safety.View.
        Assert.Equal((1000d, ConsumableStatus.Expired), (screen.Items[1].Current, screen.Items[1].Status));
        Assert.Equal("已加载 2 项耗材。", screen.StatusText);
        var entry = Assert.Single(host.Audit.Entries);
        Assert.Equal(("Safety.View", AuditResult.Success), (entry.Action, entry.Result));
    }
}
