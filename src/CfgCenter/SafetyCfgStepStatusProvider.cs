/*
 * Reports configuration-center status for the single step "Monitor.RuleConfig". The step counts as
 * configured once the monitor rule catalog holds at least one enabled rule.
 */
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK.CfgCenter;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.CfgCenter;

[Singleton<ICfgStepStatusProvider>]
public sealed class SafetyCfgStepStatusProvider : ICfgStepStatusProvider
{
    private readonly IMonitorRuleCatalog _catalog;
    public IReadOnlyCollection<string> StepIds { get; } = new[] { "Monitor.RuleConfig" };
    public SafetyCfgStepStatusProvider(IMonitorRuleCatalog catalog) { _catalog = catalog; }
    public CfgStepStatusResult GetStatus(string stepId)
    {
        if (stepId != "Monitor.RuleConfig") return CfgStepStatusResult.NotConfigured(stepId);
        var c = _catalog.Load();
        var enabled = c.Rules.Count(rule=>rule.Enabled);
        // The count passed on is all rules, not only enabled ones: three rules with one enabled
        // report Configured with 3.
        return enabled > 0 ? CfgStepStatusResult.Configured("Monitor.RuleConfig", c.Rules.Count) : CfgStepStatusResult.NotConfigured("Monitor.RuleConfig");
    }
}
