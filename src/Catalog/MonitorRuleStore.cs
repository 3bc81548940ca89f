/*
 * Reads the monitor rule catalog from the "MonitorRules" section of the active machine definition.
 * It rejects the catalog unless the schema version is 2 and validation reports no errors. The
 * rules are then exposed both as the full catalog and as a list of selectable condition groups.
 * ListGroups calls Load on every call, so each call re-reads and re-validates the definition.
 */
using System.IO;
using System.Linq;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Catalog;
[Singleton<IMonitorRuleCatalog>, Singleton]
public sealed class MonitorRuleStore(IActiveMachineDefinition definition) : IMonitorRuleCatalog, IConditionGroupCatalog
{
 /// <summary>
 /// Only Error-severity issues abort the load; warnings pass through. The thrown message joins the
 /// errors as "RuleId: Message" separated by "; ".
 /// </summary>
 public MonitorRuleCatalog Load(){var c=definition.Capture().GetSection<MonitorRuleCatalog>("MonitorRules");if(c.SchemaVersion!=2)throw new InvalidDataException($"不支持监控规则版本 {c.SchemaVersion}。");var errors=MonitorRuleCatalogValidator.Validate(c,null).Where(issue=>issue.Severity==MonitorRuleValidationSeverity.Error).ToArray();if(errors.Length>0)throw new InvalidDataException(string.Join("; ",errors.Select(e=>$"{e.RuleId}: {e.Message}")));return c;}
 public System.Collections.Generic.IReadOnlyList<SafetyRuleOption> ListGroups(){var list=new System.Collections.Generic.List<SafetyRuleOption>();foreach(var r in Load().Rules){
   // Only command-precheck rules with a non-empty condition list become groups. A missing safety
   // message becomes an empty string.
   if(r.Enforcement!=MonitorEnforcement.CommandPrecheck||r.Conditions is null||r.Conditions.Count==0)continue;list.Add(new SafetyRuleOption(r.Id,r.Name,r.Safety?.Message??string.Empty,r.Enabled));}return list;}
}
