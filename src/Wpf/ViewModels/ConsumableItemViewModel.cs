/*
 * Holds one consumable's runtime state for display: a threshold and warning level fixed at
 * construction, and a current value that can change or be reset. Remaining, Status and the
 * formatted texts are computed from these values on every read and are never stored. Changing
 * Current raises change notifications for the values that depend on it. The localized texts are
 * refreshed only when RaiseLocalizedTextChanged is called.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BRAVANIA.UI.Foundation.Localization;
namespace Plugin.Platform.Safety.Wpf.ViewModels;
/// <summary>单条易损件运行状态行。当前值是运行数据（可重置）。</summary>
public sealed partial class ConsumableItemViewModel : BRAVANIA.UI.Foundation.Mvvm.ObservableObject
{
    public string RuleId { get; }
    public ConsumableKind Kind { get; }
    public bool Enabled { get; }
    public string CountVariablePath { get; }

    [ObservableProperty]
    private string _name;

    /// <summary>
    /// Each assignment to Current also notifies the five listed dependents; ThresholdDisplay is not
    /// among them because the threshold never changes after construction.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Remaining))]
    [NotifyPropertyChangedFor(nameof(Status))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(CurrentDisplay))]
    [NotifyPropertyChangedFor(nameof(RemainingDisplay))]
    private double _current;

    private readonly double _threshold;
    private readonly double _warnLevel;

    public ConsumableItemViewModel(string ruleId, ConsumableKind kind, bool enabled,
        string name, double threshold, double warnLevel, double current, string countVariablePath)
    {
        RuleId = ruleId ?? string.Empty;
        Kind = kind;
        Enabled = enabled;
        CountVariablePath = countVariablePath ?? string.Empty;
        _name = name ?? string.Empty;
        _threshold = threshold;
        _warnLevel = warnLevel;
        _current = current;
    }

    /// <summary>阈值。</summary>
    public double Threshold => _threshold;

    /// <summary>剩余值 =阈值−当前值；min 0。</summary>
    public double Remaining => _threshold <= 0 ? 0 : Math.Max(0, _threshold - Current);

    public string KindText => Kind == ConsumableKind.Timer
        ? Loc.T("ConsumableManagement.KindTimer", "按时间")
        : Loc.T("ConsumableManagement.KindCount", "按次");

    public string Unit => Kind == ConsumableKind.Timer
        ? Loc.T("ConsumableManagement.UnitHours", "小时")
        : Loc.T("ConsumableManagement.UnitTimes", "次");

    public string ThresholdDisplay => Format(_threshold);

    public string CurrentDisplay => Format(Current);

    public string RemainingDisplay => Format(Remaining);

    /// <summary>
    /// Expired is checked before Warning so that a value at or over the threshold is never shown as
    /// Warning. Example: threshold 100 with warn level 0 gives an effective warn level of 80, so
    /// current 85 is Warning and 100 is Expired.
    /// </summary>
    public ConsumableStatus Status
    {
        get
        {
            if (_threshold <= 0) return ConsumableStatus.Normal;     // 阈值无效 → 无法判断，显示"正常"
            if (Current >= _threshold) return ConsumableStatus.Expired; // 当前值 ≥ 阈值 → 到期
            return Current >= EffectiveWarnLevel ? ConsumableStatus.Warning : ConsumableStatus.Normal; // ≥ 预警值 → 预警
        }
    }

    public string StatusText => Status switch
    {
        ConsumableStatus.Expired => Loc.T("ConsumableManagement.StatusExpired", "到期"),
        ConsumableStatus.Warning => Loc.T("ConsumableManagement.StatusWarning", "预警"),
        _ => Loc.T("ConsumableManagement.StatusNormal", "正常"),
    };

    public void ApplyReset() => Current = 0;

    /// <summary>语言切换时刷新显示型属性。</summary>
    public void RaiseLocalizedTextChanged()
    {
        // KindText and Unit have no automatic notifications, and every display string embeds Unit,
        // so all of them must be raised again after a language switch.
        OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ThresholdDisplay));
        OnPropertyChanged(nameof(CurrentDisplay));
        OnPropertyChanged(nameof(RemainingDisplay));
    }

    /// <summary>预警值；配置为 0/无效时回退阈值×80%。</summary>
    private double EffectiveWarnLevel => _warnLevel > 0 && _warnLevel < _threshold ? _warnLevel : _threshold * 0.8;

    private string Format(double value)
    {
        // Timer values keep two decimals and count values are rounded to whole numbers, both using
        // the current culture's separators.
        var text = Kind == ConsumableKind.Timer
            ? value.ToString("F2", CultureInfo.CurrentCulture)
            : value.ToString("F0", CultureInfo.CurrentCulture);
        return $"{text} {Unit}";
    }
}
