using BRAVANIA.Core.Models;
using BRAVANIA.Core.Rules.Conditions;
using BRAVANIA.StandIn;
using BRAVANIA.Variable.Models;
using Plugin.Platform.Safety.Monitoring;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class ConditionTests
{
    [Fact]
    public void Reader_judges_a_variable_condition_both_ways()
    {
        var variables = new VariableTable();
        var reader = new MonitorConditionReader(null, null, variables);
        var read = reader.Bind(new MonitorCondition
        {
            Kind = MonitorConditionKind.Variable,
            VarType = MonitorVarType.Double,
            VariablePath = "Line/Pressure",
            Operator = ComparisonOperator.LessThan,
            Operand = 10,
            Precision = 0.001
        });

        // The same bound delegate is called after each write, so it must read the current value
        // every time: 4.5 < 10 triggers, while 12.0 stays available but untriggered.
        variables.SetRaw("Line/Pressure", 4.5, VarQuality.Good, new WriteOrigin("test"));
        var low = read();
        variables.SetRaw("Line/Pressure", 12.0, VarQuality.Good, new WriteOrigin("test"));
        var high = read();

        Assert.True(low.Available && low.Triggered);
        Assert.True(high.Available);
        Assert.False(high.Triggered);
    }

    /// <summary>
    /// An empty list gives false even under All, where LINQ's All would be true for no elements; a
    /// mixed list holds only under Any.
    /// </summary>
    [Theory]
    [InlineData(SafetyConditionMatchMode.All, new bool[0], false)]
    [InlineData(SafetyConditionMatchMode.Any, new bool[0], false)]
    [InlineData(SafetyConditionMatchMode.All, new[] { true, false }, false)]
    [InlineData(SafetyConditionMatchMode.All, new[] { true, true }, true)]
    [InlineData(SafetyConditionMatchMode.Any, new[] { false, true }, true)]
    public void Combine_needs_all_or_any_and_an_empty_list_never_holds(SafetyConditionMatchMode mode, bool[] triggers, bool expected)
        => Assert.Equal(expected, MonitorConditionEvaluator.Combine(mode, triggers));

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void Bool_condition_holds_when_the_value_equals_the_trigger_state(bool triggerState, bool value, bool expected)
        => Assert.Equal(expected, MonitorConditionEvaluator.EvaluateBool(new MonitorCondition { TriggerState = triggerState }, value));

    /// <summary>
    /// ExpectedValue has a trailing blank and the inputs differ in case and blanks, so both sides
    /// are expected to be trimmed and compared without case; GreaterThan on matching text still
    /// holds, just as Equal would.
    /// </summary>
    [Theory]
    [InlineData(ComparisonOperator.Equal, " auto ", true)]
    [InlineData(ComparisonOperator.Equal, "Manual", false)]
    [InlineData(ComparisonOperator.NotEqual, "AUTO", false)]
    [InlineData(ComparisonOperator.GreaterThan, "Auto", true)]
    public void Enum_condition_compares_text_ignoring_case_and_blanks(ComparisonOperator op, string text, bool expected)
        => Assert.Equal(expected, MonitorConditionEvaluator.EvaluateEnum(
            new MonitorCondition { Operator = op, ExpectedValue = "Auto " }, text));

    /// <summary>
    /// With Operand 10 and Precision 0.1, the values 10.05 and 9.95 lie within 0.1 and so count as
    /// equal, which is why GreaterThan and LessThan fail for them while the OrEqual forms hold;
    /// 10.2 and 9.8 are 0.2 away and compare as plain numbers.
    /// </summary>
    [Theory]
    [InlineData(ComparisonOperator.Equal, 10.05, true)]
    [InlineData(ComparisonOperator.NotEqual, 9.95, false)]
    [InlineData(ComparisonOperator.GreaterThan, 10.05, false)]
    [InlineData(ComparisonOperator.GreaterThan, 10.2, true)]
    [InlineData(ComparisonOperator.GreaterThanOrEqual, 9.95, true)]
    [InlineData(ComparisonOperator.LessThan, 9.95, false)]
    [InlineData(ComparisonOperator.LessThan, 9.8, true)]
    [InlineData(ComparisonOperator.LessThanOrEqual, 10.05, true)]
    public void Number_condition_treats_values_within_precision_as_equal(ComparisonOperator op, double value, bool expected)
        => Assert.Equal(expected, MonitorConditionEvaluator.EvaluateNumber(
            new MonitorCondition { Operator = op, Operand = 10, Precision = 0.1 }, value));

    /// <summary>
    /// With Precision −1 the value 10 must still equal the operand 10, so a negative tolerance is
    /// taken as an exact comparison.
    /// </summary>
    [Fact]
    public void Number_condition_takes_a_negative_precision_as_exact()
        => Assert.True(MonitorConditionEvaluator.EvaluateNumber(
            new MonitorCondition { Operator = ComparisonOperator.Equal, Operand = 10, Precision = -1 }, 10));

    /// <summary>
    /// Bounds are inclusive, since 1 and 5 hold and 5.5 does not; Operand 3 plays no part, because
    /// in outside mode 3 fails although it equals the operand.
    /// </summary>
    [Theory]
    [InlineData(false, 1, true)]
    [InlineData(false, 5, true)]
    [InlineData(false, 5.5, false)]
    [InlineData(true, 0.5, true)]
    [InlineData(true, 3, false)]
    public void Range_condition_holds_inside_the_bounds_or_outside_when_asked(bool outside, double value, bool expected)
        => Assert.Equal(expected, MonitorConditionEvaluator.EvaluateNumber(
            new MonitorCondition { UseRange = true, RangeOutside = outside, Min = 1, Max = 5, Operand = 3 }, value));

    [Fact]
    public void Reader_reads_each_endpoint_kind_and_an_axis()
    {
        var machine = new SimulatedMachine();
        machine.AddEndpoint("DI", "In", "Input", true);
        machine.AddEndpoint("DO", "Out", "Output", true);
        machine.AddEndpoint("AI", "Air", "Air", 0.6);
        machine.AddEndpoint("AO", "Valve", "Valve", 2.0);
        machine.AddAxis("X", "Axis X", 12.5);
        var reader = new MonitorConditionReader(machine, machine, null);

        // Every hardware string has a leading blank and one prefix is lower case, so the reader is
        // expected to trim the string and match prefixes without case; X, with no prefix, is read
        // as an axis.
        var outcomes = new[] { "DI:In", "do:Out", "AI:Air", "AO:Valve", "X" }.Select(hardware => reader.Bind(new MonitorCondition
        {
            Kind = MonitorConditionKind.Hardware,
            Hardware = " " + hardware,
            TriggerState = true,
            Operator = ComparisonOperator.GreaterThan,
            Operand = 0.5
        })()).ToList();

        // The digital points match TriggerState true, and 0.6, 2.0 and 12.5 all exceed 0.5, so
        // every read must trigger.
        Assert.All(outcomes, o => Assert.True(o.Available && o.Triggered));
        // The text gives the display name, then the point's name in brackets, then the value: True
        // for a digital point, and four decimals for a number.
        Assert.Equal(["Input [In]=True", "Output [Out]=True", "Air [Air]=0.6000", "Valve [Valve]=2.0000", "Axis X [X]=12.5000"],
            outcomes.Select(o => o.Text));
    }

    [Fact]
    public void Reader_refuses_to_bind_what_it_cannot_resolve()
    {
        var machine = new SimulatedMachine();
        var none = new MonitorConditionReader(null, null, null);
        var hardware = new MonitorConditionReader(machine, machine, new VariableTable());

        // Each failure here is raised by Bind itself, before any read: a blank path, no variable
        // table, no machine source for an endpoint or an axis, an empty hardware name, or a kind
        // value outside the enum.
        Assert.Throws<InvalidOperationException>(() => hardware.Bind(new MonitorCondition { Kind = MonitorConditionKind.Variable, VariablePath = " " }));
        Assert.Throws<InvalidOperationException>(() => none.Bind(new MonitorCondition { Kind = MonitorConditionKind.Variable, VariablePath = "V" }));
        Assert.Throws<InvalidOperationException>(() => none.Bind(new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "DI:In" }));
        Assert.Throws<InvalidOperationException>(() => none.Bind(new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "X" }));
        Assert.Throws<InvalidOperationException>(() => hardware.Bind(new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "" }));
        Assert.Throws<InvalidOperationException>(() => hardware.Bind(new MonitorCondition { Kind = (MonitorConditionKind)7 }));
    }

    /// <summary>
    /// A missing or unparsable value does not throw; the read returns unavailable and untriggered,
    /// with empty text and a failure that names the path V.
    /// </summary>
    [Theory]
    [InlineData(MonitorVarType.Bool, null, "变量缺失 (V)")]
    [InlineData(MonitorVarType.Bool, "maybe", "变量不可解析为布尔值 (V)")]
    [InlineData(MonitorVarType.Int, "abc", "变量不可解析为数值 (V)")]
    public void Reader_reports_an_unreadable_variable_as_unavailable(MonitorVarType type, string? value, string failure)
        => Assert.Equal(new ConditionOutcome(false, false, string.Empty, failure), ReadVariable(new() { VarType = type }, value));

    [Fact]
    public void Reader_reports_a_failing_analog_read_as_unavailable()
    {
        var machine = new SimulatedMachine();
        // The Fault text set here must come back in the failure after the point's label, and the
        // read must return an unavailable outcome rather than throw.
        machine.AddEndpoint("AI", "Air", "Air", 0.6).Fault = "timeout";
        var read = new MonitorConditionReader(null, machine, null)
            .Bind(new MonitorCondition { Kind = MonitorConditionKind.Hardware, Hardware = "AI:Air" });

        Assert.Equal(new ConditionOutcome(false, false, string.Empty, "读取失败 (Air [Air]): timeout"), read());
    }

    /// <summary>
    /// Words are accepted with surrounding blanks and in any case, so " yes" reads as true and
    /// "Off" as false, while a real bool is used as it is.
    /// </summary>
    [Theory]
    [InlineData(" yes", true)]
    [InlineData("Off", false)]
    [InlineData(false, false)]
    public void Reader_accepts_words_and_digits_for_a_bool_variable(object value, bool expected)
        => Assert.Equal(expected, ReadVariable(new() { VarType = MonitorVarType.Bool, TriggerState = true }, value).Triggered);

    /// <summary>
    /// The match ignores case, yet the text keeps the variable's own spelling as path=value.
    /// </summary>
    [Fact]
    public void Reader_compares_an_enum_variable_as_text()
        => Assert.Equal(new ConditionOutcome(true, true, "V=Auto", null),
            ReadVariable(new() { VarType = MonitorVarType.Enum, ExpectedValue = "auto" }, "Auto"));

    private static ConditionOutcome ReadVariable(MonitorCondition condition, object? value)
    {
        var variables = new VariableTable();
        // A null value writes nothing, so the path stays missing; this is how the null case
        // reaches the missing-variable failure.
        if (value is not null) variables.SetRaw("V", value, VarQuality.Good, new WriteOrigin("test"));
        condition.Kind = MonitorConditionKind.Variable;
        condition.VariablePath = "V";
        return new MonitorConditionReader(null, null, variables).Bind(condition)();
    }
}
