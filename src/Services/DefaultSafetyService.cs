/*
 * Central safety gate that holds ISafetyRule instances by id and evaluates a context against those
 * that apply. RegisterRule and UnregisterRule keep three structures in step under one lock: the id
 * map, a bucket per declared check type, and a list of rules with no check type. Evaluate holds
 * the same lock while it walks the rules chosen by GetRulesForContext. EvaluateRule turns
 * exceptions and cancellation into blocking results, and Evaluate returns the blocking result with
 * the highest decision, or Allowed. Because rules run inside the lock, evaluations are serialized
 * and registration waits for a running check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Platform.Safety.Services
{
    [Singleton<ISafetySystem>]
    public sealed class DefaultSafetyService : ISafetySystem
    {
        private readonly ILogService? _logger;
        /// <summary>
        /// Keyed by RuleId, case-insensitively; this map decides what is registered, while the two
        /// collections below only index the same instances.
        /// </summary>
        private readonly Dictionary<string, ISafetyRule> _rules = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<SafetyCheckType, List<ISafetyRule>> _rulesByType = new();
        private readonly List<ISafetyRule> _generalRules = new();
        private readonly object _lock = new();

        public DefaultSafetyService(ILogService? logger = null)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public SafetyCheckResult Evaluate(SafetyContext context, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(context);

            lock (_lock)
            {
                if (ct.IsCancellationRequested)
                {
                    return CreateCancelledResult();
                }

                // An empty registry blocks everything, so a check made before any rule is
                // registered cannot pass. A registry whose rules all skip the context still
                // returns Allowed.
                if (_rules.Count == 0)
                {
                    return SafetyCheckResult.Blocked(
                        "Safety service has no registered rules.",
                        "SafetyService.NoRules");
                }

                SafetyCheckResult? worst = null;

                foreach (ISafetyRule rule in GetRulesForContext(context))
                {
                    if (ct.IsCancellationRequested)
                    {
                        // A blocking result already found is kept over the cancellation result;
                        // cancellation becomes the answer only when none was found.
                        worst ??= CreateCancelledResult();
                        break;
                    }

                    SafetyCheckResult result = EvaluateRule(rule, context, ct);
                    // Example: Allowed, then a block with decision 2, then another block with
                    // decision 2: the first block is kept, since only a strictly greater decision
                    // replaces it.
                    if (!result.IsAllowed && (worst == null || result.Decision > worst.Decision))
                    {
                        worst = result;
                    }
                }

                // Covers a token cancelled during the last rule or while every rule returned
                // Allowed, so a check cancelled before this point is not reported as Allowed.
                if (ct.IsCancellationRequested && worst == null)
                {
                    worst = CreateCancelledResult();
                }

                if (worst != null)
                {
                    _logger?.Debug($"Safety check denied: decision={worst.Decision}, rule={worst.ViolatedRuleId}, message={worst.Message}");
                    return worst;
                }

                return SafetyCheckResult.Allowed;
            }
        }



        public void RegisterRule(ISafetyRule rule)
        {
            ArgumentNullException.ThrowIfNull(rule);

            lock (_lock)
            {
                // Re-registering an id, in any letter case, first drops the previous instance from
                // the indexes so it is not evaluated alongside its replacement.
                if (_rules.TryGetValue(rule.RuleId, out ISafetyRule? existing))
                {
                    RemoveFromIndex(existing);
                }

                _rules[rule.RuleId] = rule;

                if (rule.CheckType is { } checkType)
                {
                    if (!_rulesByType.TryGetValue(checkType, out List<ISafetyRule>? list))
                    {
                        list = new List<ISafetyRule>();
                        _rulesByType.Add(checkType, list);
                    }

                    list.Add(rule);
                }
                else
                {
                    _generalRules.Add(rule);
                }

                _logger?.Info("Safety rule registered: " + rule.RuleId);
            }
        }

        public void UnregisterRule(string ruleId)
        {
            lock (_lock)
            {
                if (_rules.Remove(ruleId, out ISafetyRule? rule))
                {
                    RemoveFromIndex(rule);
                    _logger?.Info("Safety rule unregistered: " + ruleId);
                }
            }
        }

        public IReadOnlyList<ISafetyRule> GetAllRules()
        {
            lock (_lock)
            {
                // Returns a copy, so callers may enumerate it while rules are registered or
                // removed.
                return _rules.Values.ToList();
            }
        }

        /// <summary>
        /// Removes from both places regardless of how the rule was filed; List.Remove does nothing
        /// when the rule is absent, and an emptied bucket is dropped.
        /// </summary>
        private void RemoveFromIndex(ISafetyRule rule)
        {
            if (rule.CheckType is { } checkType &&
                _rulesByType.TryGetValue(checkType, out List<ISafetyRule>? list))
            {
                list.Remove(rule);
                if (list.Count == 0)
                {
                    _rulesByType.Remove(checkType);
                }
            }

            _generalRules.Remove(rule);
        }

        /// <summary>
        /// Yields lazily; Evaluate enumerates it while holding _lock, so other threads cannot
        /// change these lists during the walk.
        /// </summary>
        private IEnumerable<ISafetyRule> GetRulesForContext(SafetyContext context)
        {
            // Correct enum checks come first, followed by the condition group,
            // followed by rules that apply regardless of check type.

            if (_rulesByType.TryGetValue(context.CheckType, out List<ISafetyRule>? bucket))
            {
                foreach (ISafetyRule rule in bucket)
                {
                    yield return rule;
                }
            }

            // A command carrying operator-selected condition groups also passes
            // the condition-group rule. (The former Section-name bridge to a
            // control-code group was retired with the legacy control codes.)
            if (context.CheckType != SafetyCheckType.CommandPreCheck
                && context.ConditionGroupIds.Count > 0
                && _rulesByType.TryGetValue(
                    SafetyCheckType.CommandPreCheck,
                    out List<ISafetyRule>? groupRules))
            {
                // Skipped when the context is itself CommandPreCheck, since that bucket was
                // already yielded above and would otherwise run twice.
                foreach (ISafetyRule rule in groupRules)
                {
                    yield return rule;
                }
            }

            foreach (ISafetyRule rule in _generalRules)
            {
                yield return rule;
            }
        }

        private SafetyCheckResult EvaluateRule(
            ISafetyRule rule,
            SafetyContext context,
            CancellationToken ct)
        {
            try
            {
                return rule.Evaluate(context, ct);
            }
            catch (OperationCanceledException)
            {
                // A rule that observes the token reports the shared cancelled result instead of a
                // result under its own id.
                return CreateCancelledResult();
            }
            catch (Exception ex)
            {
                // A rule failure fails closed: we cannot know the proposed
                // action is safe, so the decision is blocking.
                _logger?.Error(
                    "Safety rule evaluation failed: " + rule.RuleId,
                    ex);
                return SafetyCheckResult.Blocked(
                    "Safety rule evaluation failed: " + rule.RuleId,
                    rule.RuleId);
            }
        }

        /// <summary>
        /// One blocking result for every cancellation path, identified by the
        /// SafetyService.Cancelled rule id.
        /// </summary>
        private static SafetyCheckResult CreateCancelledResult()
        {
            return SafetyCheckResult.Blocked(
                "Safety check was cancelled.",
                "SafetyService.Cancelled");
        }
    }
}
