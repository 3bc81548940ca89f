/*
 * Guards commands with condition groups defined in the monitor rule catalog. StartAsync reads the
 * catalog once and keeps only command-precheck rules. It binds each enabled rule's conditions into
 * reader delegates and publishes them as one case-insensitive dictionary keyed by trimmed rule id.
 * Evaluate looks up the group ids a context names, or the section name of a command pre-check that
 * names none. It runs each group through EvaluateGroup and returns the most severe blocking
 * result. StopAsync and Dispose empty the dictionary and clear the started flag, so checks that
 * need a group block until StartAsync runs again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Platform.Safety.Monitoring;
using BRAVANIA.Variable.Abstractions;

namespace Plugin.Platform.Safety.Services
{
    [Singleton<ISafetyRule>]
    internal sealed class ConditionGroupSafetyRule : ISafetyRule, IDisposable
    {
        private readonly IMonitorRuleCatalog _catalog;
        private readonly ILogService _logger;
        private readonly MonitorConditionReader _conditionReader;
        /// <summary>
        /// Message of the last catalog load failure, or null after a successful load; while set,
        /// Evaluate blocks every request that needs a group and quotes this text.
        /// </summary>
        private volatile string? _loadError;
        /// <summary>
        /// Set only at the end of a completed StartAsync and cleared by StopAsync and Dispose;
        /// while false, Evaluate blocks rather than reading the dictionary.
        /// </summary>
        private volatile bool _started;

        /// <summary>
        /// A rule with its bound readers in condition order. Readers stays empty for a disabled
        /// rule, and may be partial when BindingError holds the message of the condition that
        /// failed to bind.
        /// </summary>
        private sealed record BoundGroup(
            MonitorRule Rule,
            IReadOnlyList<Func<ConditionOutcome>> Readers,
            string? BindingError);

        /// <summary>
        /// Replaced as a whole and never mutated after assignment, so a reader sees either the old
        /// or the new catalog; volatile makes the new reference visible across threads.
        /// </summary>
        private volatile IReadOnlyDictionary<string, BoundGroup> _groups =
            new Dictionary<string, BoundGroup>();

        public ConditionGroupSafetyRule(
            IMonitorRuleCatalog catalog,
            ILogService logger,
            BRAVANIA.Motion.Abstractions.IHardwareHandleTable? hardware = null,
            BRAVANIA.Equipment.Abstractions.IEndpointDirectory? endpoints = null,
            BRAVANIA.Variable.Abstractions.IVariableService? variables = null)
        {
            _catalog = catalog;
            _logger = logger;
            _conditionReader = new MonitorConditionReader(hardware, endpoints, variables);
        }

        public string RuleId => "SafetyRule.ConditionGroup";

        public string DisplayName => "Condition Group Safety Rule";

        /// <summary>
        /// Reporting CommandPreCheck files this rule in the safety system's CommandPreCheck bucket,
        /// which is also consulted for other check types when a context carries condition group
        /// ids.
        /// </summary>
        public SafetyCheckType? CheckType => SafetyCheckType.CommandPreCheck;

        public Task StartAsync(CancellationToken ct)
        {
            // Built privately and published only after the loop, so evaluations running meanwhile
            // keep using the previous dictionary.
            var bound = new Dictionary<string, BoundGroup>(StringComparer.OrdinalIgnoreCase);
            _loadError = null;
            try
            {
                foreach (MonitorRule rule in _catalog.Load().Rules)
                {
                    // Both catch filters let OperationCanceledException escape StartAsync, so a
                    // cancelled start changes neither _groups nor _started.
                    ct.ThrowIfCancellationRequested();
                    // Rules with any other enforcement mode never become groups, so naming one of
                    // them gives a not-found block.
                    if (rule.Enforcement != MonitorEnforcement.CommandPrecheck)
                    {
                        continue;
                    }
                    var readers = new List<Func<ConditionOutcome>>();
                    string? bindingError = null;
                    // Disabled rules are still stored, with no readers, so naming one resolves and
                    // EvaluateGroup lets it pass instead of reporting it missing.
                    if (rule.Enabled)
                    {
                        try
                        {
                            foreach (MonitorCondition condition in rule.Conditions)
                            {
                                readers.Add(_conditionReader.Bind(condition));
                            }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // One bad condition marks only its own group unusable; the other rules
                            // still load, and EvaluateGroup turns this message into a blocking
                            // result.
                            bindingError = ex.Message;
                            _logger.Error(
                                $"[SafetyRule.ConditionGroup] 规则 {rule.Id} 装配失败: {ex.Message}", ex);
                        }
                    }
                    // Add rather than the indexer: two ids equal after trimming and case folding
                    // make Add throw, and the outer catch turns that into a load error for the
                    // whole catalog.
                    bound.Add(rule.Id.Trim(), new BoundGroup(rule, readers, bindingError));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _loadError = ex.Message;
                // Groups bound before the failure are discarded, so a failed load publishes an
                // empty dictionary with _loadError set, never a partial catalog.
                bound.Clear();
                _logger.Error("[SafetyRule.ConditionGroup] 命令规则目录加载失败。", ex);
            }

            // One immutable swap makes the complete bound catalog visible atomically.
            _groups = bound;
            _started = true;
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            // A stale DI object may still receive engine calls. Execute the
            // conservative Fault Gate path instead of waiting for its disposal.
            _started = false;
            _groups = new Dictionary<string, BoundGroup>();
            return Task.CompletedTask;
        }

        public SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct = default)
        {
            List<string> groupIds = context.ConditionGroupIds;
            // Contexts of other check types that name no groups have nothing for this rule to
            // check. A CommandPreCheck context continues even with no ids, because its section
            // name may select a group.
            if (groupIds.Count == 0 && context.CheckType != SafetyCheckType.CommandPreCheck)
            {
                return SafetyCheckResult.Allowed;
            }

            // Checked after the early exit, so a stopped or failed rule still lets unrelated
            // checks through but blocks anything that needs a group.
            if (!_started || _loadError is not null)
            {
                return SafetyCheckResult.Blocked(
                    $"Condition group rules are not available: {_loadError}",
                    RuleId);
            }

            // Compatibility: a command carrying its operator-selected control
            // code can still be guarded by a named command-precheck group; a
            // section name that names no group leaves the command unguarded.
            IEnumerable<string> evaluationIds = groupIds;
            if (groupIds.Count == 0 && !string.IsNullOrWhiteSpace(context.SectionName)
                && _groups.ContainsKey(context.SectionName.Trim()))
            {
                // Example: no ids, section name " Feed " and a group stored as "feed": the
                // trimmed, case-insensitive lookup matches, and the id is trimmed again below. If
                // nothing matches, evaluationIds stays empty and the result is Allowed.
                evaluationIds = new[] { context.SectionName! };
            }

            SafetyCheckResult? worst = null;
            foreach (string requestedId in evaluationIds)
            {
                ct.ThrowIfCancellationRequested();
                // Blank ids are skipped rather than treated as unknown, so a list holding only
                // blanks yields Allowed.
                if (string.IsNullOrWhiteSpace(requestedId))
                {
                    continue;
                }

                // An id that names no loaded command-precheck group blocks the command instead of
                // being ignored.
                SafetyCheckResult verdict = _groups.TryGetValue(requestedId.Trim(), out BoundGroup? group)
                    ? EvaluateGroup(group, ct)
                    : SafetyCheckResult.Blocked(
                        $"Condition group not found: {requestedId}",
                        RuleId);

                // Keeps the non-allowed verdict with the greatest Decision; on a tie the first
                // stays. Example: blocks whose decisions compare as 1, 3, 3 keep the first 3.
                if (!verdict.IsAllowed && (worst is null || verdict.Decision > worst.Decision))
                {
                    worst = verdict;
                }
            }

            return worst ?? SafetyCheckResult.Allowed;
        }

        private SafetyCheckResult EvaluateGroup(BoundGroup group, CancellationToken ct)
        {
            MonitorRule rule = group.Rule;
            if (!rule.Enabled)
            {
                // A disabled authoring record is not an executable rule.
                return SafetyCheckResult.Allowed;
            }

            var triggered = new List<bool>(group.Readers.Count);
            var readDetails = new List<string>(group.Readers.Count);
            // A binding failure from StartAsync counts as a read failure, so the readers are not
            // run and the group blocks.
            string? readFailure = group.BindingError;
            if (readFailure is null)
            {
                foreach (Func<ConditionOutcome> read in group.Readers)
                {
                    ct.ThrowIfCancellationRequested();
                    // The first unavailable outcome stops the loop, so later conditions are
                    // neither read nor reported in CurrentValue.
                    ConditionOutcome outcome = read();
                    if (!outcome.Available)
                    {
                        readFailure = outcome.Failure;
                        break;
                    }
                    triggered.Add(outcome.Triggered);
                    readDetails.Add(outcome.Text);
                }
            }

            // Combine receives one flag per condition read; its true result is the only way an
            // enabled group lets the command pass.
            if (readFailure is null
                && MonitorConditionEvaluator.Combine(rule.MatchMode, triggered))
            {
                return SafetyCheckResult.Allowed;
            }

            // Fail closed: both a present trigger and an unreadable operand
            // veto the command per the rule's declared safety decision.
            string message = string.IsNullOrWhiteSpace(rule.Safety?.Message)
                ? "Condition group " + rule.Name + " is not satisfied."
                : rule.Safety!.Message!;
            if (readFailure is not null)
            {
                message = message + " " + readFailure;
            }
            // A missing safety section, an undefined numeric value or None all fall back to Deny,
            // so this path never reports None.
            SafetyDecision decision = rule.Safety?.Decision ?? SafetyDecision.Deny;
            if (!Enum.IsDefined(decision) || decision == SafetyDecision.None)
            {
                decision = SafetyDecision.Deny;
            }

            // CurrentValue joins the outcome texts read before any failure with "; ", and is empty
            // when binding failed.
            return new SafetyCheckResult
            {
                Decision = decision,
                Message = message,
                ViolatedRuleId = rule.Id,
                CurrentValue = string.Join("; ", readDetails)
            };
        }

        public void Dispose()
        {
            // Same effect as StopAsync; later evaluations that need a group block with an empty
            // load-error text.
            _started = false;
            _groups = new Dictionary<string, BoundGroup>();
        }
    }
}
