/*
 * Builds the consumable-replacement list from two sources: maintenance timers with their
 * accumulated hours, and hardware usage counters. It also lets the operator reset one row. LoadAll
 * fills Items at construction and again on the Reload command. The reset command shows a confirm
 * dialog and a justification prompt, then calls ResetConsumableAsync, which clears the hours
 * through MaintenanceHoursProvider or the count through IHardwareUsageRecorder, depending on the
 * row kind. Both commands use an Interlocked busy flag to drop re-entrant calls and write their
 * audit entry in finally. The status line keeps its localization key and arguments so a Language
 * event can re-render it; Dispose releases that subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Platform.Safety.Monitoring;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Security;
using BRAVANIA.Equipment.Maintenance;
using BRAVANIA.Motion.Contracts;
using BRAVANIA.UI.Foundation.Localization;
using Prism.Dialogs;
using BRAVANIA.UI.Foundation;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.UI.Foundation.Dialogs;
using Prism.Events;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

/// <summary>
/// 耗材更换管理 VM：滤芯/粉碳/高效网格等「用耗项」按规则 id 汇聚在
/// ListView（介质 | 规则名 | 类型 | 已用 | 阈值 | 状态{图标+款+进度条} | 操作 7 列）。
/// 每行带独立「复位」→ 把对应规则运行态计数/累计工时清零（=更换耗材）。
/// 数据来源（只读）：<see cref="MaintenanceTimerCatalog"/>（维护计时器目录）× <see cref="MaintenanceHoursProvider"/>（累计工时）
/// + <see cref="IHardwareUsageRecorder"/>（计数项）。工时复位经 <see cref="MaintenanceHoursProvider.Reset"/>，
/// 计数复位经 <see cref="IHardwareUsageRecorder.TryReset"/>（Safety.Config 后台调用，规则本身只读不落盘）。
/// 权限：Safety.View（进入/读取）；Safety.Config（复位）。
/// </summary>
public sealed class ConsumableManagementViewModel : SecuredObservableObject, IDisposable
{
    private readonly MaintenanceTimerCatalog _catalog;
    private readonly MaintenanceHoursProvider _provider;
    private readonly IHardwareUsageRecorder _usageRecorder;
    private readonly ILogService _logger;
    private readonly SubscriptionToken _languageSubscription;
    private ConsumableItemViewModel? _selectedItem;

    public ConsumableManagementViewModel(
        MaintenanceTimerCatalog catalog,
        MaintenanceHoursProvider provider,
        IHardwareUsageRecorder usageRecorder,
        ILogService logger,
        IEventAggregator eventAggregator,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        IDialogService? messageDialogService = null)
        : base(securityService, eventAggregator, auditService, messageDialogService)
    {
        _catalog = catalog;
        _provider = provider;
        _usageRecorder = usageRecorder;
        _logger = logger;
        Items = new ObservableCollection<ConsumableItemViewModel>();
        // The handler calls OnLanguageChanged with no sender; the token is kept only so Dispose
        // can unsubscribe.
        _languageSubscription = eventAggregator.GetEvent<PubSubEvent<Language>>()
            .Subscribe(language => OnLanguageChanged(null, language));
        // The initial load runs directly rather than through ReloadCommand, so it has no
        // permission gate, busy flag or audit entry.
        LoadAll();
    }

    // —— Commands-As-Exposed-Properties（双层）——

    private int _reloadBusy;
    /// <summary>
    /// Created on first access and then reused; it wraps ExecuteReload under the Safety.View
    /// permission key.
    /// </summary>
    private PermissionCommand? _reloadCommand;

    /// <summary>重载（同步）命令。只读查询，[SecurityGate("Safety.View")]。</summary>
    public System.Windows.Input.ICommand ReloadCommand =>
        _reloadCommand ??= new PermissionCommand(_securityService, "Safety.View", ExecuteReload);

    private void ExecuteReload()
    {
        // Only the caller that flips the flag from 0 to 1 goes on. A reload started while another
        // is running returns silently and writes no audit entry.
        if (Interlocked.CompareExchange(ref _reloadBusy, 1, 0) != 0) return;
        // The entry starts as Success and is downgraded on failure. With no security service or no
        // current user, the username is empty.
        var entry = new SecurityAuditEntry { Action = "Safety.View", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
        try
        {
            Reload();
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            // The flag is cleared before auditing, and audit exceptions are swallowed so they
            // cannot replace the exception being rethrown.
            Interlocked.Exchange(ref _reloadBusy, 0);
            try { _audit?.Log(entry); } catch { /* 审计不抛 */ }
        }
    }

    private int _resetConsumableBusy;
    private AsyncPermissionCommand<ConsumableItemViewModel>? _resetConsumableCommand;

    /// <summary>复位耗材（异步，参数 = ConsumableItemViewModel 行）命令。高危操作，[SecurityGate("Safety.Config", RequireJustification = true)]；
    /// ConfirmBeforeExecute 确认文本保留作提示语，执行前确认/理由框体正式态由全局 IConfirmationHelper 兜底统一展示。</summary>
    public System.Windows.Input.ICommand ResetConsumableCommand =>
        _resetConsumableCommand ??= new AsyncPermissionCommand<ConsumableItemViewModel>(_securityService, "Safety.Config", ExecuteResetConsumableAsync);

    private async System.Threading.Tasks.Task ExecuteResetConsumableAsync(ConsumableItemViewModel? parameter, System.Threading.CancellationToken ct = default)
    {
        // Same re-entrancy guard as ExecuteReload, using its own flag.
        if (Interlocked.CompareExchange(ref _resetConsumableBusy, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry { Action = "Safety.Config", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
        try
        {
            // Without a dialog service, confirmed is false, so the reset is audited as Denied and
            // never runs. ConfigureAwait(true) resumes on the captured context, so the following
            // UI-bound steps stay on the dispatcher thread.
            var confirmed = _dialogService is not null && (await _dialogService.ShowConfirmAsync("确认更换/复位该耗材项？此操作将把其累计工时清零并立即生效。").ConfigureAwait(true)).Result == Prism.Dialogs.ButtonResult.OK;
            if (!confirmed)
            {
                entry.Result = AuditResult.Denied;
                entry.Detail = "用户取消";
                return;
            }
            // Reached only after confirmation. Declining the justification prompt also ends as
            // Denied, and nothing is reset.
            if (!RequestJustification("Safety.Config", "ResetConsumable", out var justification))
            {
                entry.Result = AuditResult.Denied;
                entry.Detail = "用户取消理由输入";
                return;
            }
            entry.Justification = justification;
            // Failures inside ResetConsumableAsync are caught there and reported as false, so
            // the audit entry records the failed reset with its status text.
            if (!await ResetConsumableAsync(parameter).ConfigureAwait(true))
            {
                entry.Result = AuditResult.Failed;
                entry.Detail = StatusText;
            }
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _resetConsumableBusy, 0);
            try { _audit?.Log(entry); } catch { /* 审计不抛 */ }
        }
    }

    /// <summary>
    /// The key, fallback template and arguments of the last status are kept so FormatStatus can
    /// rebuild StatusText in a new language.
    /// </summary>
    private string _statusKey = string.Empty;
    private string _statusFallback = string.Empty;
    private object[] _statusArgs = Array.Empty<object>();
    private string _statusText = string.Empty;

    /// <summary>全部耗材项（滤芯/粉碳……）；ListView ItemsSource。</summary>
    public ObservableCollection<ConsumableItemViewModel> Items { get; }

    /// <summary>当前选中行。</summary>
    public ConsumableItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    /// <summary>底部状态文案（加载结果/复位结果）。</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>有无耗材项（空态提示用）。</summary>
    public bool HasItems => Items.Count > 0;

    // ===================================================================
    // 命令处理（ReloadCommand / ResetConsumableCommand 拆分，实际逻辑见下方方法）
    // ===================================================================

    /// <summary>（再）加载全部耗材项：电机（<see cref="MaintenanceTimerCatalog"/>）+ 计数（<see cref="IHardwareUsageRecorder"/>）。[SecurityGate("Safety.View")]。</summary>
    [PermissionCommand("Safety.View")]
    private void Reload() { LoadAll(); }

    private void LoadAll()
    {
        // Clearing first makes a reload replace the list instead of appending to it; timers are
        // added first, then counters.
        Items.Clear();

        // A null Timers list is treated as empty.
        foreach (var t in _catalog.Load().Timers ?? Enumerable.Empty<MaintenanceTimer>())
        {
            // Ids are trimmed and blank ones skipped. A blank name falls back to the id, so id "
            // F1 " with no name shows as "F1".
            var id = t.Id?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(id)) continue;
            var name = string.IsNullOrWhiteSpace(t.Name) ? id : t.Name.Trim();
            // Alarm and warn hours are clamped to at least 0; current hours come from the provider
            // for each id.
            Items.Add(new ConsumableItemViewModel(id, ConsumableKind.Timer, true, name,
                Math.Max(0d, t.AlarmHours), Math.Max(0d, t.WarnHours), _provider.GetHours(id), string.Empty));
        }

        // 计数项并入耗材视图（产品：计数条目应可在耗材界面复位），复位走 IHardwareUsageRecorder.TryReset。
        foreach (var c in _usageRecorder.GetCounters())
        {
            // For example, DueCount 10 with WarnRatio 0.75 gives 7.5, which rounds up to a warn
            // level of 8.
            var d = c.Definition;
            // warn 由 WarnRatio 换算为绝对次数：DueCount × WarnRatio 向上取整。
            Items.Add(new ConsumableItemViewModel(d.Id, ConsumableKind.Count, true, d.ResourceName + " · " + d.MetricName,
                d.DueCount, Math.Ceiling(d.DueCount * d.WarnRatio), c.Count, d.VariablePath));
        }

        // Changes to Items do not raise HasItems on their own, so it is notified once after
        // filling.
        OnPropertyChanged(nameof(HasItems));
        // Selects the first row, or null when the list is empty.
        SelectedItem = Items.FirstOrDefault();
        SetStatus("ConsumableManagement.StatusLoaded", "已加载 {0} 项耗材。", Items.Count);
    }

    /// <summary>复位耗材（耗材更换）：把选中规则运行态耗材用量清零（Safety.Config 高危 visitor）。</summary>
    [PermissionCommand("Safety.Config", RequireJustification = true, ConfirmBeforeExecute = true, ConfirmMessage = "确认更换/复位该耗材项？此操作将把其累计工时清零并立即生效。")]
    private Task<bool> ResetConsumableAsync(ConsumableItemViewModel? item)
    {
        // A null argument falls back to the selected row. With neither, the method reports success
        // without touching any store.
        item ??= SelectedItem;
        if (item is null) return Task.FromResult(true);
        try
        {
            if (item.Kind == ConsumableKind.Count)
            {
                // 计数项：走计数存储复位（TryReset 运行态计 0 + 代码默认）。
                if (!_usageRecorder.TryReset(item.RuleId))
                {
                    // Thrown only to reach the catch below, which turns it into a false result and
                    // a failure status.
                    throw new InvalidOperationException($"维护计数项 {item.RuleId} 不存在或复位失败。");
                }
            }
            else
            {
                // 电机（MaintenanceTimer）：走工时 Provider 复位。
                _provider.Reset(item.RuleId);
            }
            // The row is updated only after the store reset returned without error.
            item.ApplyReset();
            // The time is formatted once here, so a later language change re-renders the template
            // but keeps this time string.
            SetStatus("ConsumableManagement.StatusReset", "已复位「{0}」并应用（{1}）。", item.Name, DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture));
            _logger.Info($"[ConsumableManagement] 复位耗材完成: {item.RuleId}");
        }
        catch (Exception ex)
        {
            SetStatus("ConsumableManagement.StatusResetFailed", "复位失败：{0}", ex.Message);
            _logger.Warn($"[ConsumableManagement] 复位失败: {ex.Message}");
            return Task.FromResult(false);
        }
        // All the work runs synchronously on the caller's thread; Task.FromResult only adapts the
        // result to the async command.
        return Task.FromResult(true);
    }

    private void SetStatus(string key, string fallback, params object[] args)
    {
        _statusKey = key;
        _statusFallback = fallback;
        // A null args array becomes empty so FormatStatus can test its length.
        _statusArgs = args ?? Array.Empty<object>();
        StatusText = FormatStatus();
    }

    private string FormatStatus()
    {
        // Until a status is set the key is empty, and the text stays empty.
        if (string.IsNullOrWhiteSpace(_statusKey))
        {
            return string.Empty;
        }

        var template = Loc.T(_statusKey, _statusFallback);
        // Without arguments the template is returned as is, so braces in it are not parsed as
        // format items.
        return _statusArgs.Length == 0 ? template : string.Format(CultureInfo.CurrentCulture, template, _statusArgs);
    }

    private void OnLanguageChanged(object? sender, Language language)
    {
        StatusText = FormatStatus();
        foreach (var item in Items)
        {
            // Each row is asked to refresh its own localized texts.
            item.RaiseLocalizedTextChanged();
        }
    }

    public void Dispose()
    {
        // Stops language events from reaching this instance after disposal.
        _languageSubscription.Dispose();
    }
}
