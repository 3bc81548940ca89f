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

        variables.SetRaw("Line/Pressure", 4.5, VarQuality.Good, new WriteOrigin("test"));
        var low = read();
        variables.SetRaw("Line/Pressure", 12.0, VarQuality.Good, new WriteOrigin("test"));
        var high = read();

        Assert.True(low.Available && low.Triggered);
        Assert.True(high.Available);
        Assert.False(high.Triggered);
    }
}
