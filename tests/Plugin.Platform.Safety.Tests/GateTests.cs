using BRAVANIA.Core.Models;
using BRAVANIA.StandIn;
using Plugin.Platform.Safety.Services;
using Xunit;

namespace Plugin.Platform.Safety.Tests;

public class GateTests
{
    [Fact]
    public void Refuses_a_command_while_no_rule_is_registered()
    {
        var gate = new DefaultSafetyService(new ConsoleLogService());

        var result = gate.Evaluate(new SafetyContext { CheckType = SafetyCheckType.CommandPreCheck });

        Assert.False(result.IsAllowed);
        Assert.Equal("SafetyService.NoRules", result.ViolatedRuleId);
    }
}
