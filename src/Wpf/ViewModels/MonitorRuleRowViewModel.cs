/*
 * Wraps one editable monitor rule for a grid row, copying a MonitorRule into observable string and
 * bool fields and rebuilding a MonitorRule from them in ToModel. Enum values are held as text and
 * parsed back with fallbacks, so bad text never throws. ValidationMessage is recomputed from the
 * rule's own fields, its condition rows and an externally set issue. Condition rows are subscribed
 * through AttachCondition and DetachCondition, so their validation changes are forwarded as this
 * row's ValidationMessage change.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Resources;
using BRAVANIA.Plugin.SDK.ResourceContext;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

/// <summary>监控规则配置表格的一行（可编辑）。</summary>
public sealed partial class MonitorRuleRowViewModel : BRAVANIA.UI.Foundation.Mvvm.ObservableObject
{
    /// <summary>
    /// Id feeds both the empty-ID check and EffectiveAlarmId, so edits must refresh
    /// ValidationMessage.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValidationMessage))] private string _id;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _scope;
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Disabling a rule clears its immediate validation result, so ValidationMessage must refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValidationMessage))] private bool _enabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EnforcementBadge))] private string _enforcement;
    [ObservableProperty] private string _matchMode;

    /// <summary>
    /// SafetyEnabled drives the default-alarm hint, the derived level and the "needs a reaction"
    /// check.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDefaultAlarmHint))]
    [NotifyPropertyChangedFor(nameof(DefaultAlarmLevel), nameof(ValidationMessage))]
    private bool _safetyEnabled;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DefaultAlarmLevel))]
    private string _safetyDecision;

    [ObservableProperty] private string _safetyMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDefaultAlarmHint), nameof(ValidationMessage))]
    private bool _alarmEnabled;

    [ObservableProperty] private string _alarmLevel;
    [ObservableProperty] private int _alarmDelayMs;
    [ObservableProperty] private string _alarmMessage;
    [ObservableProperty] private string _imagePath;

    /// <summary>
    /// Set from outside the row; it is shown only when the row's own checks pass.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ValidationMessage))]
    private string _externalIssueMessage = string.Empty;

    public ObservableCollection<MonitorConditionRowViewModel> Conditions { get; }
    /// <summary>
    /// Holds the condition rows whose PropertyChanged this row is subscribed to, so a row is never
    /// subscribed twice or left subscribed after removal.
    /// </summary>
    private readonly HashSet<MonitorConditionRowViewModel> _observedConditions = new();
    private readonly Func<IReadOnlyList<MonitorTagOption>> _tagsProvider;
    private readonly IResourceContextPanelService? _contextPanelService;
    private readonly IResourceSelectionService? _resourceSelectionService;

    public MonitorRuleRowViewModel(
        MonitorRule model,
        Func<IReadOnlyList<MonitorTagOption>> tagsProvider,
        IResourceContextPanelService? contextPanelService = null,
        IResourceSelectionService? resourceSelectionService = null)
    {
        _tagsProvider = tagsProvider;
        _contextPanelService = contextPanelService;
        _resourceSelectionService = resourceSelectionService;
        // Null model strings become empty so later Trim and validation calls see text.
        _id = model.Id ?? string.Empty;
        _name = model.Name ?? string.Empty;
        _scope = model.Scope.ToString();
        _enabled = model.Enabled;
        _enforcement = model.Enforcement.ToString();
        _matchMode = model.MatchMode.ToString();   // 存枚举名，ToModel 时用 Enum.TryParse 还原
        _imagePath = model.ImagePath ?? string.Empty;

        var safety = model.Safety;
        _safetyEnabled = safety != null;
        // With no safety reaction, the decision still starts as InterlockStop, so turning safety
        // on shows a valid choice.
        _safetyDecision = (safety?.Decision ?? BRAVANIA.Core.Models.SafetyDecision.InterlockStop).ToString();
        _safetyMessage = safety?.Message ?? string.Empty;

        var alarm = model.Alarm;
        _alarmEnabled = alarm != null;
        // With no alarm, level starts as Warning and delay as 0.
        _alarmLevel = (alarm?.Level ?? BRAVANIA.Core.Enums.AlarmLevel.Warning).ToString();
        _alarmDelayMs = alarm?.DelayMs ?? 0;
        _alarmMessage = alarm?.Message ?? string.Empty;

        Conditions = new ObservableCollection<MonitorConditionRowViewModel>(
            (model.Conditions ?? new List<MonitorCondition>()).Select(c => new MonitorConditionRowViewModel(c, tagsProvider, _contextPanelService, _resourceSelectionService)));

        // Rows passed to the constructor raise no CollectionChanged, so they are attached by hand
        // after the handler is hooked.
        Conditions.CollectionChanged += OnConditionsChanged;
        foreach (var condition in Conditions)
            AttachCondition(condition);
    }

    // ---------- 强制策略判定 ----------

    /// <summary>强制策略解析（无效 text 一律无强制，fail-soft）。</summary>
    public MonitorEnforcement ParsedEnforcement =>
        Enum.TryParse(Enforcement, true, out MonitorEnforcement e) ? e : MonitorEnforcement.None;

    /// <summary>规则范围解析（无效 text 回退为默认范围）。</summary>
    public MonitorRuleScope ParsedScope =>
        Enum.TryParse(Scope, true, out MonitorRuleScope s) ? s : MonitorRuleScope.Any;

    /// <summary>强制策略显示文案（右侧详情徽章）。</summary>
    public string EnforcementBadge => ParsedEnforcement == MonitorEnforcement.CommandPrecheck
        ? Loc.T("MonitorRuleConfig.EnforceCommandGate", "指令门控") : Loc.T("MonitorRuleConfig.EnforceContinuous", "持续监控");

    /// <summary>启用安全联锁但未配置报警 ⇒ 提示将按默认报警等级处理。</summary>
    public bool ShowDefaultAlarmHint => SafetyEnabled && !AlarmEnabled;

    /// <summary>
    /// A null Id is treated as empty before the alarm ID is built.
    /// </summary>
    public string EffectiveAlarmId => MonitorAlarmIds.For(Id ?? string.Empty);

    /// <summary>
    /// Unknown decision text falls back to InterlockStop before being mapped to an alarm level.
    /// </summary>
    public string DefaultAlarmLevel => MonitorReactionLevels.MapDecisionToAlarmLevel(ParseDecision(SafetyDecision)).ToString();

    /// <summary>实时校验消息；空 = 通过。供保存前快速反馈 + 主面板校验摘要。</summary>
    public string ValidationMessage
    {
        get
        {
            // The row's own checks win; e.g. an empty Id shows the ID message even when
            // ExternalIssueMessage is set.
            var message = ValidateImmediate();
            return string.IsNullOrEmpty(message) ? ExternalIssueMessage ?? string.Empty : message;
        }
    }

    private string ValidateImmediate()
    {
        // A disabled rule skips every check here, leaving only ExternalIssueMessage to show.
        if (!Enabled) return string.Empty;
        if (string.IsNullOrWhiteSpace(Id))
            return Loc.T("MonitorRuleConfig.ValIdRequired", "规则 ID 不能为空。");
        if (Conditions.Count == 0)
            return Loc.T("MonitorRuleConfig.ValNoCondition", "至少需要一个触发条件。");
        // Only the first failing condition's message is reported, in collection order.
        foreach (var c in Conditions)
        {
            var msg = c.ValidationMessage;
            if (!string.IsNullOrEmpty(msg)) return msg;
        }
        // Runs last, so condition errors are reported before a missing reaction.
        if (!SafetyEnabled && !AlarmEnabled)
            return Loc.T("MonitorRuleConfig.ValNeedReaction", "至少需要启用一个反应（安全联锁或报警）。");
        return string.Empty;
    }

    private void OnConditionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Reset 后 OldItems 通常为空，必须清空整个 HashSet，否则残留 row 将让 _observedConditions 永久增长。
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // A snapshot is iterated because DetachCondition removes from the set being walked.
            foreach (var old in _observedConditions.ToArray())
                DetachCondition(old);
        }
        else if (e.OldItems != null)
        {
            // Move 时 old == new 同一实例：先 detach 再 attach，结果 _observedConditions 仍含该 row。
            foreach (MonitorConditionRowViewModel old in e.OldItems) DetachCondition(old);
        }

        if (e.NewItems != null)
        {
            foreach (MonitorConditionRowViewModel c in e.NewItems) AttachCondition(c);
        }

        // Raised for every change, since adding or removing rows can flip the "no condition"
        // check.
        OnPropertyChanged(nameof(ValidationMessage));
    }

    private void OnConditionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only validation changes in a condition are relayed; other condition edits are ignored
        // here.
        if (e.PropertyName == nameof(ValidationMessage))
            OnPropertyChanged(nameof(ValidationMessage));
    }

    private void AttachCondition(MonitorConditionRowViewModel condition)
    {
        // HashSet.Add returns false for a row already held, which blocks a second handler.
        if (_observedConditions.Add(condition))
            condition.PropertyChanged += OnConditionPropertyChanged;
    }

    private void DetachCondition(MonitorConditionRowViewModel condition)
    {
        if (_observedConditions.Remove(condition))
            condition.PropertyChanged -= OnConditionPropertyChanged;
    }

    /// <summary>导出到 core 模型。</summary>
    public MonitorRule ToModel()
    {
        // Text fields are trimmed; MatchMode is parsed case-sensitively, unlike Scope and
        // Enforcement, and unknown text becomes Any.
        var rule = new MonitorRule
        {
            Id = Id?.Trim() ?? string.Empty,
            Name = Name?.Trim() ?? string.Empty,
            Scope = ParsedScope,
            Enabled = Enabled,
            Enforcement = ParsedEnforcement,
            MatchMode = Enum.TryParse(MatchMode, out SafetyConditionMatchMode mm) ? mm : SafetyConditionMatchMode.Any,
            Conditions = Conditions.Select(c => c.ToModel()).ToList(),
            ImagePath = ImagePath?.Trim() ?? string.Empty,
        };
        if (SafetyEnabled)
        {
            // The Safety reaction is created only when safety is enabled, using the same
            // InterlockStop fallback as DefaultAlarmLevel.
            rule.Safety = new SafetyReaction
            {
                Decision = ParseDecision(SafetyDecision),
                Message = SafetyMessage?.Trim() ?? string.Empty,
            };
        }
        if (AlarmEnabled)
        {
            // The alarm level is parsed case-sensitively with a Warning fallback, and a negative
            // delay is clamped, so -50 becomes 0.
            rule.Alarm = new AlarmReaction
            {
                Level = Enum.TryParse(AlarmLevel, out BRAVANIA.Core.Enums.AlarmLevel lvl) ? lvl : BRAVANIA.Core.Enums.AlarmLevel.Warning,
                DelayMs = Math.Max(0, AlarmDelayMs),
                Message = AlarmMessage?.Trim() ?? string.Empty,
            };
        }
        return rule;
    }

    /// <summary>
    /// Case-insensitive parse; null, empty or unknown text all yield InterlockStop.
    /// </summary>
    private static SafetyDecision ParseDecision(string? text)
        => Enum.TryParse(text, true, out SafetyDecision d) ? d : BRAVANIA.Core.Models.SafetyDecision.InterlockStop;
}
