// Stand-in for the platform SDK's core models (BRAVANIA.Core.Models): monitor rules, safety checks
// and alarm requests, with the members that the Safety plug-in uses.
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Rules.Conditions;

namespace BRAVANIA.Core.Models;

public enum MonitorConditionKind { Variable, Hardware }

public enum MonitorVarType { Bool, Int, Double, Enum, String }

public enum MonitorEnforcement { None, ActiveSafetyInput, CommandPrecheck }

public enum MonitorRuleScope { Any, Platform, Equipment, Custom }

public enum SafetyConditionMatchMode { Any, All }

/// <summary>Ordered by severity; <see cref="None"/> means allowed.</summary>
public enum SafetyDecision { None, Deny, ChangeToAuto, Pause, InterlockStop, Stop, Fault, Emergency }

public sealed class MonitorRuleCatalog
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public List<MonitorRule> Rules { get; set; } = new();
}

public sealed class MonitorRule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public MonitorRuleScope Scope { get; set; }
    public bool Enabled { get; set; }
    public MonitorEnforcement Enforcement { get; set; }
    public SafetyConditionMatchMode MatchMode { get; set; }
    public List<MonitorCondition> Conditions { get; set; } = new();
    public SafetyReaction? Safety { get; set; }
    public AlarmReaction? Alarm { get; set; }
    public string ImagePath { get; set; } = string.Empty;
}

public sealed class MonitorCondition
{
    public string ConditionId { get; set; } = string.Empty;
    public MonitorConditionKind Kind { get; set; }
    public MonitorVarType VarType { get; set; }
    public string Hardware { get; set; } = string.Empty;
    public string VariablePath { get; set; } = string.Empty;
    public bool TriggerState { get; set; }
    public ComparisonOperator Operator { get; set; }
    public double Operand { get; set; }
    public string ExpectedValue { get; set; } = string.Empty;
    public bool UseRange { get; set; }
    public bool RangeOutside { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Precision { get; set; }
}

public sealed class SafetyReaction
{
    public SafetyDecision Decision { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class AlarmReaction
{
    public AlarmLevel Level { get; set; }
    public int DelayMs { get; set; }
    public string Message { get; set; } = string.Empty;
}

public enum SafetyCheckType { CommandPreCheck, MotionPreCheck }

public sealed class SafetyContext
{
    public SafetyCheckType CheckType { get; set; }
    public List<string> ConditionGroupIds { get; set; } = new();
    public string? SectionName { get; set; }
}

public sealed class SafetyCheckResult
{
    public static readonly SafetyCheckResult Allowed = new();

    public SafetyDecision Decision { get; init; }
    public string? Message { get; init; }
    public string? ViolatedRuleId { get; init; }
    public string? CurrentValue { get; init; }
    public bool IsAllowed => Decision == SafetyDecision.None;

    public static SafetyCheckResult Blocked(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Deny, message, ruleId, currentValue);

    public static SafetyCheckResult Pause(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Pause, message, ruleId, currentValue);

    public static SafetyCheckResult Stop(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Stop, message, ruleId, currentValue);

    public static SafetyCheckResult Fault(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Fault, message, ruleId, currentValue);

    public static SafetyCheckResult EmergencyStop(string message, string ruleId, string? currentValue = null)
        => Create(SafetyDecision.Emergency, message, ruleId, currentValue);

    private static SafetyCheckResult Create(SafetyDecision decision, string message, string ruleId, string? currentValue)
        => new() { Decision = decision, Message = message, ViolatedRuleId = ruleId, CurrentValue = currentValue };
}

public sealed record SafetyRuleOption(string Id, string Name, string Message, bool Enabled);

public enum MonitorRuleValidationSeverity { Warning, Error }

public sealed class MonitorRuleValidationIssue
{
    public string RuleId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public MonitorRuleValidationSeverity Severity { get; set; } = MonitorRuleValidationSeverity.Error;
}

public sealed class AlarmRaiseRequest
{
    public string AlarmId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public AlarmLevel Level { get; set; }
    public AlarmSource? Source { get; set; }
    public AlarmMessage? Message { get; set; }
    public Dictionary<string, object>? Payload { get; set; }
    public DateTime OccurredTime { get; set; }
}

public sealed record AlarmSource(string PluginId, string Category, string SourceId);

public sealed record AlarmMessage(string Code, string Text);

public sealed class AlarmOperationContext
{
    public string Reason { get; set; } = string.Empty;
    public DateTime Time { get; set; }
}
