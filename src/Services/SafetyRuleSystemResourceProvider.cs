/*
 * Exposes monitor safety rules as a resource tree: one root folder holds a fixed list of four rule
 * kinds under Registered, and the catalog's configured safety rules under Configured, split into
 * Axis, IO and Var folders. Every rule becomes an item whose facts are stored as read-only
 * metadata variables. The tree is rebuilt from the catalog on each request, and condition-group
 * change events from the event bus are forwarded to handlers added through
 * SubscribeResourcesChanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Resources.Abstractions;
using BRAVANIA.Resources.Models;

namespace Plugin.Platform.Safety.Services;

/// <summary>监控规则系统资源提供者。</summary>
[Singleton<ISystemResourceProvider>]
public sealed class SafetyRuleSystemResourceProvider : ISystemResourceProvider, System.IDisposable
{
	private sealed record SafetyRuleDescriptor(string RuleId, string DisplayName, string Category);

	/// <summary>
	/// These entries do not come from the catalog, so the Registered folder is the same on every
	/// call.
	/// </summary>
	private static readonly IReadOnlyList<SafetyRuleDescriptor> RegisteredRuleDescriptors =
	[
		new("SafetyRule.Axis", "Axis Position Safety Rule", "Axis"),
		new("SafetyRule.ConditionGroup", "Condition Group Safety Rule", "ConditionGroup"),
		new("SafetyRule.Io", "IO Safety Rule", "Io"),
		new("SafetyRule.Var", "Var Safety Rule", "Var")
	];

	public string Name => "SafetyRules";

	private readonly IMonitorRuleCatalog _catalog;
	private readonly System.IDisposable? _groupsChangedSubscription;
	private System.Action? _resourcesChanged;

	public SafetyRuleSystemResourceProvider(IMonitorRuleCatalog catalog, IEventAggregator? eventBus = null)
	{
		_catalog = catalog ?? throw new System.ArgumentNullException(nameof(catalog));
		// Without an event bus no subscription exists, and subscribed handlers are never invoked.
		_groupsChangedSubscription = eventBus?.GetEvent<PubSubEvent<ConditionGroupsChangedEvent>>()
			.Subscribe(_ => OnRulesChanged());
	}

	public void SubscribeResourcesChanged(System.Action handler)
	{
		System.ArgumentNullException.ThrowIfNull(handler);
		_resourcesChanged += handler;
	}

	public void UnsubscribeResourcesChanged(System.Action handler)
	{
		System.ArgumentNullException.ThrowIfNull(handler);
		_resourcesChanged -= handler;
	}

	public Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default)
	{
		var root = new SystemResourceNode { BrowseName = "SafetyRules", Kind = ResourceNodeKind.Folder };
		var registered = new SystemResourceNode { BrowseName = "Registered", Kind = ResourceNodeKind.Folder };
		foreach (var rule in RegisteredRuleDescriptors
				.OrderBy(r => r.Category)
				.ThenBy(r => r.RuleId))
			registered.Children.Add(BuildRegisteredRuleNode(rule));
		root.Children.Add(registered);

		// A null catalog or rule list yields an empty list, and null rules and rules without a
		// Safety part are dropped, which makes the Safety! accesses in Project hold.
		var safetyRules = (_catalog.Load()?.Rules ?? [])
			.Where(r => r?.Safety is not null)
			.ToList();

		var configured = new SystemResourceNode { BrowseName = "Configured", Kind = ResourceNodeKind.Folder };
		configured.Children.Add(BuildCategory("Axis", Project(safetyRules, "Axis")));
		// AO outputs are tagged "Da", so this folder lists DI, DO, AI and AO rules together.
		configured.Children.Add(BuildCategory("IO", Project(safetyRules, "Di", "Do", "Ai", "Da")));
		configured.Children.Add(BuildCategory("Var", Project(safetyRules, "Variable")));
		root.Children.Add(configured);
		return Task.FromResult<IReadOnlyList<SystemResourceNode>>([root]);
	}

	public void Dispose() => _groupsChangedSubscription?.Dispose();

	private void OnRulesChanged() => _resourcesChanged?.Invoke();

	private static IEnumerable<(string id, bool enabled, string message, string decision)> Project(
		IEnumerable<MonitorRule> rules, params string[] categories)
	{
		// Matches ordinally against the tags returned by GetRuleCategory; no folder requests
		// "Default", so such rules appear under none of them.
		var selected = new HashSet<string>(categories, System.StringComparer.Ordinal);
		return rules.Where(rule => selected.Contains(GetRuleCategory(rule))).Select(rule =>
			(rule.Id, rule.Enabled, rule.Safety!.Message ?? string.Empty, rule.Safety!.Decision.ToString()));
	}

	private static string GetRuleCategory(MonitorRule rule)
	{
		// Only the first condition decides the category; a rule without conditions falls to
		// "Default".
		var condition = rule.Conditions?.FirstOrDefault();
		if (condition is null)
			return "Default";
		if (condition.Kind == MonitorConditionKind.Variable)
			return "Variable";

		var hardware = condition.Hardware?.Trim() ?? string.Empty;
		// Hardware text is tried as an IO resource key before an axis reference; a parsed resource
		// type other than DI, DO, AI or AO gives "Default" without reaching the axis check.
		if (MonitorRuleCatalogValidator.TryParseResourceKey(hardware, out var resourceType, out _))
			return resourceType switch
			{
				"DI" => "Di",
				"DO" => "Do",
				"AI" => "Ai",
				"AO" => "Da",
				_ => "Default"
			};
		if (MonitorRuleCatalogValidator.TryParseAxisRef(hardware, out _))
			return "Axis";
		return "Default";
	}

	private static SystemResourceNode BuildRegisteredRuleNode(SafetyRuleDescriptor rule)
	{
		var node = new SystemResourceNode
		{
			BrowseName = FirstNonEmpty(rule.RuleId, rule.DisplayName),
			Kind = ResourceNodeKind.Item
		};
		AddMetadata(node, "RuleId", rule.RuleId);
		AddMetadata(node, "DisplayName", rule.DisplayName);
		AddMetadata(node, "Category", rule.Category);
		return node;
	}

	private static SystemResourceNode BuildCategory(
		string category,
		IEnumerable<(string id, bool enabled, string message, string decision)> rules)
	{
		var node = new SystemResourceNode { BrowseName = category, Kind = ResourceNodeKind.Folder };
		// Items sort by id, and a blank id falls back to the category name as the browse name.
		foreach (var rule in rules.OrderBy(r => r.id))
		{
			var ruleNode = new SystemResourceNode
			{
				BrowseName = FirstNonEmpty(rule.id, category),
				Kind = ResourceNodeKind.Item
			};
			AddMetadata(ruleNode, "RuleId", rule.id);
			AddMetadata(ruleNode, "Category", category);
			// Enabled is written as "true" or "false" text but typed System.Boolean, unlike the
			// other string entries.
			AddMetadata(ruleNode, "Enabled", rule.enabled ? "true" : "false", "System.Boolean");
			AddMetadata(ruleNode, "Decision", rule.decision);
			AddMetadata(ruleNode, "Message", rule.message);
			node.Children.Add(ruleNode);
		}
		return node;
	}

	private static void AddMetadata(SystemResourceNode node, string name, string value, string dataType = "System.String")
	{
		// The value is carried in Description, while DisplayName repeats the name.
		node.Variables.Add(new ResourceVariable
		{
			Name = name,
			DataType = dataType,
			IsReadOnly = true,
			DisplayName = name,
			Description = value
		});
	}

	/// <summary>
	/// Returns the first non-blank value trimmed, so (" ", "Axis") gives "Axis", or "Unnamed" when
	/// every value is blank.
	/// </summary>
	private static string FirstNonEmpty(params string?[] values)
	{
		foreach (var value in values)
		{
			if (!string.IsNullOrWhiteSpace(value))
				return value.Trim();
		}
		return "Unnamed";
	}
}
