// Stand-in for the platform SDK's monitor-rule helpers (BRAVANIA.Core.Models): the catalog
// validator with its resource-key and axis parsing, stable alarm ids and reaction levels.
using BRAVANIA.Core.Enums;

namespace BRAVANIA.Core.Models;

public static class MonitorRuleCatalogValidator
{
    private static readonly string[] ResourceKinds = { "DI", "DO", "AI", "AO" };

    /// <summary>
    /// Duplicate rule ids; for enabled rules, a hardware reference that cannot be read or that
    /// <paramref name="hardwareExists"/> denies, and a variable condition without a path.
    /// </summary>
    public static IReadOnlyList<MonitorRuleValidationIssue> Validate(MonitorRuleCatalog catalog, Func<string, bool>? hardwareExists)
    {
        var issues = new List<MonitorRuleValidationIssue>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in catalog.Rules ?? new List<MonitorRule>())
        {
            if (rule is null) continue;
            var id = rule.Id?.Trim() ?? string.Empty;
            if (!seen.Add(id))
                issues.Add(Issue(id, "DuplicateRuleId", $"规则 ID 重复: {id}"));
            if (!rule.Enabled) continue;
            foreach (var condition in rule.Conditions ?? new List<MonitorCondition>())
            {
                if (condition is null) continue;
                if (condition.Kind == MonitorConditionKind.Variable)
                {
                    if (string.IsNullOrWhiteSpace(condition.VariablePath))
                        issues.Add(Issue(id, "VariablePathMissing", $"条件 {condition.ConditionId} 未指定变量。"));
                    continue;
                }
                var reference = condition.Hardware?.Trim() ?? string.Empty;
                if (!TryParseResourceKey(reference, out _, out _) && !TryParseAxisRef(reference, out _))
                    issues.Add(Issue(id, "HardwareInvalid", $"条件 {condition.ConditionId} 的硬件引用无效: {reference}"));
                else if (hardwareExists is not null && !hardwareExists(reference))
                    issues.Add(Issue(id, "HardwareNotFound", $"硬件资源不存在: {reference}"));
            }
        }
        return issues;
    }

    /// <summary>Reads <c>DI|DO|AI|AO:key</c>; the kind comes back upper-case.</summary>
    public static bool TryParseResourceKey(string? text, out string kind, out string key)
    {
        kind = key = string.Empty;
        var separator = text?.IndexOf(':') ?? -1;
        if (separator <= 0) return false;
        var prefix = text![..separator].Trim().ToUpperInvariant();
        var rest = text[(separator + 1)..].Trim();
        if (!ResourceKinds.Contains(prefix) || rest.Length == 0) return false;
        kind = prefix;
        key = rest;
        return true;
    }

    /// <summary>Any non-empty reference names an axis by its key.</summary>
    public static bool TryParseAxisRef(string? text, out string axisId)
    {
        axisId = text?.Trim() ?? string.Empty;
        return axisId.Length > 0;
    }

    private static MonitorRuleValidationIssue Issue(string ruleId, string code, string message)
        => new() { RuleId = ruleId, Code = code, Message = message };
}

public static class MonitorAlarmIds
{
    public static string For(string ruleId) => "Monitor.Rule:" + ruleId;

    public static string IoFaultFor(string ruleId) => "Monitor.IoFault:" + ruleId;

    public static string ForCfg(string key) => "Monitor.Cfg:" + key;
}

public static class MonitorReactionLevels
{
    public static AlarmLevel MapDecisionToAlarmLevel(SafetyDecision decision) => decision switch
    {
        SafetyDecision.None => AlarmLevel.Minor,
        SafetyDecision.Deny or SafetyDecision.ChangeToAuto => AlarmLevel.Warning,
        SafetyDecision.Pause => AlarmLevel.ActionRequired,
        SafetyDecision.InterlockStop or SafetyDecision.Stop => AlarmLevel.Serious,
        _ => AlarmLevel.Critical
    };
}
