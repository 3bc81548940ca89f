/*
 * A view model for one editable condition row in a monitor rule. The constructor copies a
 * MonitorCondition into observable fields, matches its stored hardware or variable path against
 * the tag list, and turns its operator or range flags back into a dropdown symbol. The selected
 * tag's VarType decides which inputs show, how Summary and ValidationMessage read, and which
 * branch ToModel takes. Changing the tag runs OnSelectedTagChanged, which forces the operator to
 * one that fits the new type. SelectTag opens the resource selection service and maps the picked
 * item back onto a tag from the provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Resources;
using BRAVANIA.Core.Rules.Conditions;
using BRAVANIA.Plugin.SDK.ResourceContext;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

/// <summary>
/// 监控规则里的一条条件行 ViewModel。
/// 数值变量用 > >= < <= = !=，枚举用 = !=，布尔用是/否，区间用 ∈ / ∉。选中哪个动态显示哪组输入框。
/// </summary>
public sealed partial class MonitorConditionRowViewModel : BRAVANIA.UI.Foundation.Mvvm.ObservableObject
{
    /// <summary>
    /// Called again on every Tags read and in MatchTag, so the row always sees the provider's
    /// current list rather than a snapshot.
    /// </summary>
    private readonly Func<IReadOnlyList<MonitorTagOption>> _tagsProvider;
    private readonly IResourceContextPanelService? _contextPanelService;
    private readonly IResourceSelectionService? _resourceSelectionService;

    /// <summary>可选的比较符（数值型）。</summary>
    public IReadOnlyList<string> NumericOperators { get; } =
        new[] { ">", ">=", "<", "<=", "=", "!=", "∈", "∉" };

    /// <summary>可选的比较符（布尔/枚举）。</summary>
    public IReadOnlyList<string> EnumOperators { get; } =
        new[] { "=", "!=" };

    public MonitorConditionRowViewModel(MonitorCondition model,
        Func<IReadOnlyList<MonitorTagOption>> tagsProvider,
        IResourceContextPanelService? contextPanelService = null,
        IResourceSelectionService? resourceSelectionService = null)
    {
        _tagsProvider = tagsProvider;
        _contextPanelService = contextPanelService;
        _resourceSelectionService = resourceSelectionService;
        // The hardware command's CanExecute reads CanOpenHardwareContext live; WPF re-queries it
        // after CommandManager.InvalidateRequerySuggested in OnSelectedTagChanged.
        OpenHardwareContextCommand = new RelayCommand(_ => OpenHardwareContext(), _ => CanOpenHardwareContext);
        // Tag selection is enabled only when a selection service was passed in.
        SelectTagCommand = new RelayCommand(_ => SelectTag(), _ => _resourceSelectionService is not null);

        // Backing fields are set directly, so no change notifications or OnSelectedTagChanged run
        // while the row is being built, and the stored operator survives construction.
        _conditionId = model.ConditionId ?? string.Empty;
        _triggerState = model.TriggerState;
        _operand = model.Operand;
        _expectedValue = model.ExpectedValue ?? string.Empty;
        _min = model.Min;
        _max = model.Max;
        // A zero or negative precision is replaced, so 0 or -1 becomes 0.001; ToModel applies the
        // same floor again.
        _precision = model.Precision <= 0 ? 0.001 : model.Precision;
        _operatorSymbol = ResolveOperatorSymbol(model);
        _selectedTag = MatchTag(model);
    }

    /// <summary>
    /// 构造一个默认条件行，ConditionId 为 condition_NNN。
    /// </summary>
    public static MonitorConditionRowViewModel CreateDefault(
        Func<IReadOnlyList<MonitorTagOption>> tagsProvider,
        int index,
        IResourceContextPanelService? contextPanelService = null,
        IResourceSelectionService? resourceSelectionService = null)
        => new(new MonitorCondition
        {
            ConditionId = "condition_" + index.ToString("D3", CultureInfo.InvariantCulture),
            Kind = MonitorConditionKind.Variable,
            VarType = MonitorVarType.Bool,
            TriggerState = true,
            Operator = ComparisonOperator.Equal,
            Precision = 0.001
        }, tagsProvider, contextPanelService, resourceSelectionService);

    public ICommand OpenHardwareContextCommand { get; }

    public ICommand SelectTagCommand { get; }

    /// <summary>当前可选的变量/硬件 Tag 列表。</summary>
    public IReadOnlyList<MonitorTagOption> Tags => _tagsProvider();

    /// <summary>
    /// 变量行的类型跟随选中的 Tag。
    /// </summary>
    public MonitorVarType EffectiveType => SelectedTag?.VarType ?? MonitorVarType.Bool;

    public bool IsBool => EffectiveType == MonitorVarType.Bool;
    public bool IsEnum => EffectiveType == MonitorVarType.Enum;
    public bool IsNumeric => EffectiveType is MonitorVarType.Int or MonitorVarType.Double;
    /// <summary>
    /// Depends only on the operator symbol, so it could be true for any type; ShowScalar,
    /// ValidationMessage and ToModel pair it with the type checks.
    /// </summary>
    public bool IsRange => OperatorSymbol is "∈" or "∉";
    public bool ShowScalar => IsNumeric && !IsRange;
    /// <summary>
    /// All three must hold: a Hardware tag, a non-blank hardware name, and a service that reports
    /// CanOpen for "Axis". With no service the null-conditional gives null, and "== true" turns
    /// that into false.
    /// </summary>
    public bool CanOpenHardwareContext =>
        SelectedTag is { Kind: MonitorConditionKind.Hardware } &&
        !string.IsNullOrWhiteSpace(SelectedTag.Hardware) &&
        _contextPanelService?.CanOpen(SelectedTag.Hardware!, "Axis") == true;

    /// <summary>左侧的类型徽标，跟着选中的 Tag 变。</summary>
    public string TypeLabel => EffectiveType switch
    {
        MonitorVarType.Bool => "Bool",
        MonitorVarType.Enum => Loc.T("MonitorRuleConfig.TypeEnum", "枚举"),
        MonitorVarType.Int => Loc.T("MonitorRuleConfig.TypeInt", "整数"),
        _ => Loc.T("MonitorRuleConfig.TypeNum", "数值")
    };

    /// <summary>给列表显示用的一句话摘要。</summary>
    public string Summary
    {
        get
        {
            // A row with no tag, or with a tag whose IsSelected is false, is summarised as having
            // no variable.
            if (SelectedTag is null || !SelectedTag.IsSelected)
                return Loc.T("MonitorRuleConfig.CondNoTag", "未选择变量");

            var name = SelectedTag.Label;
            // Checks run in the same order as ToModel. For example, tag "Speed" with "∈", Min 0
            // and Max 10.5 gives "Speed ∈ [0, 10.5]".
            if (IsBool) return $"{name} = {(TriggerState ? "是" : "否")}";
            if (IsEnum) return $"{name} {OperatorSymbol} {ExpectedValue}";
            if (IsRange) return $"{name} {OperatorSymbol} [{FormatNum(Min)}, {FormatNum(Max)}]";
            return $"{name} {OperatorSymbol} {FormatNum(Operand)}";
        }
    }

    /// <summary>切换 Tag 时复位比较符到合理默认值。</summary>
    partial void OnSelectedTagChanged(MonitorTagOption? value)
    {
        // A null tag is treated as Bool, matching EffectiveType's fallback.
        switch (value?.VarType ?? MonitorVarType.Bool)
        {
            case MonitorVarType.Bool:
                OperatorSymbol = "=";
                break;
            case MonitorVarType.Enum:
                // Enum keeps "=" or "!=" when already chosen; any numeric or range symbol falls
                // back to "=".
                if (OperatorSymbol is not ("=" or "!="))
                    OperatorSymbol = "=";
                break;
            default:
                // Int or Double keeps any symbol from NumericOperators, including "∈" and "∉". A
                // symbol outside that list, such as one carried over from an earlier type, becomes
                // ">=".
                if (string.IsNullOrEmpty(OperatorSymbol) || !NumericOperators.Contains(OperatorSymbol))
                    OperatorSymbol = ">=";
                break;
        }
        // EffectiveType and CanOpenHardwareContext are not in the field's NotifyPropertyChangedFor
        // list, so they are raised here.
        OnPropertyChanged(nameof(EffectiveType));
        OnPropertyChanged(nameof(CanOpenHardwareContext));
        CommandManager.InvalidateRequerySuggested();
    }

    public string? ValidationMessage
    {
        get
        {
            if (SelectedTag is null || !SelectedTag.IsSelected)
                return Loc.T("MonitorRuleConfig.ValTagRequired", "请选择条件引用的变量/资源。");
            // The range order is checked only for numeric range rows; equal bounds pass, so Min 5
            // and Max 5 is valid.
            if (IsNumeric && IsRange && Min > Max)
                return Loc.T("MonitorRuleConfig.ValRangeOrder", "最小值必须 ≤ 最大值。");
            // An empty string, not null, means the row is valid.
            return string.Empty;
        }
    }

    /// <summary>导出为领域模型。</summary>
    public MonitorCondition ToModel()
    {
        // With no selected tag, kind, type and paths come from MonitorTagOption.None.
        var tag = SelectedTag ?? MonitorTagOption.None;
        // Only the path that matches the tag's kind is exported; the other is cleared to an empty
        // string.
        var model = new MonitorCondition
        {
            ConditionId = ConditionId?.Trim() ?? string.Empty,
            Kind = tag.Kind,
            VarType = tag.VarType,
            Hardware = tag.Kind == MonitorConditionKind.Hardware ? tag.Hardware : string.Empty,
            VariablePath = tag.Kind == MonitorConditionKind.Variable ? tag.VariablePath : string.Empty,
            Precision = _precision <= 0 ? 0.001 : _precision
        };

        // Only the fields for the chosen branch are set, so the model never carries both range
        // bounds and a scalar operand from this row.
        if (IsBool)
        {
            model.TriggerState = TriggerState;
            model.Operator = ComparisonOperator.Equal;
        }
        else if (IsEnum)
        {
            // Any symbol other than "!=" is exported as Equal.
            model.Operator = OperatorSymbol == "!=" ? ComparisonOperator.NotEqual : ComparisonOperator.Equal;
            model.ExpectedValue = ExpectedValue?.Trim() ?? string.Empty;
        }
        else if (IsRange)
        {
            // Range rows set UseRange and leave Operator at the model's default; RangeOutside
            // distinguishes "∉" from "∈".
            model.UseRange = true;
            model.RangeOutside = OperatorSymbol == "∉";
            model.Min = Min;
            model.Max = Max;
        }
        else
        {
            // ParseOperator maps any symbol it does not recognise to Equal.
            model.Operator = ParseOperator(OperatorSymbol);
            model.Operand = Operand;
        }
        return model;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _conditionId = string.Empty;
    /// <summary>
    /// Changing the tag raises every derived property that depends on its type; Summary and
    /// ValidationMessage also read it directly.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(IsBool)), NotifyPropertyChangedFor(nameof(IsEnum)), NotifyPropertyChangedFor(nameof(IsNumeric)), NotifyPropertyChangedFor(nameof(ShowScalar)), NotifyPropertyChangedFor(nameof(TypeLabel)), NotifyPropertyChangedFor(nameof(ValidationMessage))] private MonitorTagOption _selectedTag = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private bool _triggerState;
    /// <summary>
    /// Changing the operator can switch between the scalar and range inputs, so IsRange and
    /// ShowScalar are raised along with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(IsRange)), NotifyPropertyChangedFor(nameof(ShowScalar)), NotifyPropertyChangedFor(nameof(ValidationMessage))] private string _operatorSymbol = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private double _operand;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))] private string _expectedValue = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(ValidationMessage))] private double _min;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(ValidationMessage))] private double _max;
    /// <summary>
    /// Not observable and not editable in the row; it only carries the model's precision through to
    /// ToModel.
    /// </summary>
    private double _precision;

    /// <summary>把领域模型的运算符枚举转成下拉里的字符串。</summary>
    internal static string OperatorToSymbol(ComparisonOperator op) => op switch
    {
        ComparisonOperator.GreaterThan => ">",
        ComparisonOperator.GreaterThanOrEqual => ">=",
        ComparisonOperator.LessThan => "<",
        ComparisonOperator.LessThanOrEqual => "<=",
        ComparisonOperator.Equal => "=",
        ComparisonOperator.NotEqual => "!=",
        _ => "="
    };

    /// <summary>把下拉里的字符串解析成领域模型的运算符枚举。</summary>
    internal static ComparisonOperator ParseOperator(string? symbol) => symbol?.Trim() switch
    {
        ">" => ComparisonOperator.GreaterThan,
        ">=" => ComparisonOperator.GreaterThanOrEqual,
        "<" => ComparisonOperator.LessThan,
        "<=" => ComparisonOperator.LessThanOrEqual,
        "=" or "==" => ComparisonOperator.Equal,
        "!=" or "<>" => ComparisonOperator.NotEqual,
        _ => ComparisonOperator.Equal
    };

    /// <summary>
    /// Invariant "G" keeps a '.' decimal separator whatever the UI culture, so 1.5 always prints as
    /// "1.5".
    /// </summary>
    private static string FormatNum(double value)
        => value.ToString("G", CultureInfo.InvariantCulture);
    private void OpenHardwareContext()
    {
        // The same guard as CanOpenHardwareContext, minus the service's CanOpen check.
        if (SelectedTag is not { Kind: MonitorConditionKind.Hardware } || string.IsNullOrWhiteSpace(SelectedTag.Hardware))
            return;
        _contextPanelService?.Open(SelectedTag.Hardware!, "Axis", null, this);
    }

    private void SelectTag()
    {
        if (_resourceSelectionService is null)
            return;

        // Only tags whose IsSelected is true are offered in the dialog; the list is kept so the
        // result can be mapped back.
        var tags = Tags.Where(tag => tag.IsSelected).ToList();
        var items = tags.Select(ToSelectionItem).ToList();
        // When the current tag is not in the offered list, such as a placeholder from MatchTag, it
        // is appended and flagged IsMissing so the dialog can still show the current choice.
        if (SelectedTag.IsSelected && !items.Any(item => Matches(SelectedTag, item)))
        {
            var missing = ToSelectionItem(SelectedTag);
            missing.IsMissing = true;
            items.Add(missing);
        }
        // CurrentPaths holds the current tag's variable path or hardware name, depending on its
        // kind.
        var result = _resourceSelectionService.Select(new ResourceSelectionRequest
        {
            Title = Loc.T("MonitorRuleConfig.SelectTagTitle", "选择变量或资源"),
            AllowEmpty = true,
            Items = items,
            CurrentPaths = new[] { SelectedTag.Kind == MonitorConditionKind.Variable ? SelectedTag.VariablePath : SelectedTag.Hardware }
        });
        // A null result leaves the row unchanged, while a result with no item clears the tag to
        // None.
        if (result is null)
            return;

        var selected = result.SelectedItem;
        if (selected is null)
        {
            SelectedTag = MonitorTagOption.None;
            return;
        }

        // Only tags from the offered list can be picked; choosing the appended missing item finds
        // no match and leaves SelectedTag as it is.
        var match = tags.FirstOrDefault(candidate => Matches(candidate, selected));
        if (match is not null)
            SelectedTag = match;
    }

    private static ResourceSelectionItem ToSelectionItem(MonitorTagOption tag) => new()
    {
        Path = tag.Kind == MonitorConditionKind.Variable ? tag.VariablePath : tag.Hardware,
        DisplayName = tag.Label,
        SourceId = tag.Kind == MonitorConditionKind.Variable ? "Global" : "Hardware." + tag.Category,
        SourceDisplayName = tag.Category,
        TypeId = tag.VarType.ToString(),
        TypeDisplayName = tag.VarType.ToString()
    };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this matches when a non-blank ResourcePath equals
    /// the item path exactly (case-sensitive), or when the kind-specific path matches ignoring
    /// case.
    /// </summary>
    private static bool Matches(MonitorTagOption tag, ResourceSelectionItem item) =>
        !string.IsNullOrWhiteSpace(tag.ResourcePath) && tag.ResourcePath == item.Path ||
        (tag.Kind == MonitorConditionKind.Variable
            ? string.Equals(tag.VariablePath, item.Path, StringComparison.OrdinalIgnoreCase)
            : string.Equals(tag.Hardware, item.Path, StringComparison.OrdinalIgnoreCase));

    /// <summary>按模型里保存的 Hardware / VariablePath 反查下拉里的对应选项；找不到则构造一个临时选项占位。</summary>
    private MonitorTagOption MatchTag(MonitorCondition model)
    {
        // Model paths are trimmed before comparison; tag paths are not.
        var tags = _tagsProvider();
        var match = model.Kind == MonitorConditionKind.Hardware
            ? tags.FirstOrDefault(t => t.Kind == MonitorConditionKind.Hardware &&
                                       string.Equals(t.Hardware, model.Hardware?.Trim(), StringComparison.OrdinalIgnoreCase))
            : tags.FirstOrDefault(t => t.Kind == MonitorConditionKind.Variable &&
                                       string.Equals(t.VariablePath, model.VariablePath?.Trim(), StringComparison.OrdinalIgnoreCase));
        // A condition that names a path absent from the list gets a placeholder tag labelled
        // "(未找到)" in the missing category. Its ResourcePath is the model's Hardware value, so the
        // saved reference is not dropped.
        if (match is null && (!string.IsNullOrEmpty(model.Hardware) || !string.IsNullOrEmpty(model.VariablePath)))
        {
            var name = model.Kind == MonitorConditionKind.Hardware ? model.Hardware : model.VariablePath;
            return new MonitorTagOption($"{name} (未找到)", Loc.T("MonitorRuleConfig.CatMissing", "缺失"), model.Kind,
                model.Hardware ?? string.Empty, model.VariablePath ?? string.Empty, model.VarType)
            { ResourcePath = model.Hardware ?? string.Empty };
        }
        // With no match and no stored path, the row starts with MonitorTagOption.None.
        return match ?? MonitorTagOption.None;
    }

    private static string ResolveOperatorSymbol(MonitorCondition model)
    {
        // UseRange takes precedence, and the model's Operator is ignored for range conditions.
        if (model.UseRange)
            return model.RangeOutside ? "∉" : "∈";
        return OperatorToSymbol(model.Operator);
    }
}
