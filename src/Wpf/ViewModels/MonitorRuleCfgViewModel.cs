/*
 * Backs an editor for the machine document's "MonitorRules" section: it loads each rule into a row
 * view model, lets the user add, remove, edit and cancel rules and conditions, and writes the
 * whole catalog back on save. Loading opens an edit on the document, builds the tag options that
 * rows draw from, fills Rules, sorts them into the scope groups and applies catalog validation.
 * Row, condition and collection events all flow into one set of handlers that mark the editor
 * dirty and set a status message, unless `_isLoading` is set during a bulk rebuild. Saving
 * validates first, stores the catalog through the edit, saves on a worker thread and then reloads
 * so the grid matches what was written. Reload and navigation away both ask for confirmation when
 * changes are unsaved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prism.Dialogs;
using Prism.Events;
using Prism.Navigation.Regions;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Enums;
using BRAVANIA.Core.Events;
using BRAVANIA.Core.Models;
using BRAVANIA.Core.Resources;
using BRAVANIA.Core.Security;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Motion.Abstractions;
using BRAVANIA.Plugin.SDK.ResourceContext;
using BRAVANIA.UI.Foundation.Dialogs;
using BRAVANIA.UI.Foundation.Localization;
using BRAVANIA.UI.Foundation.Mvvm;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace Plugin.Platform.Safety.Wpf.ViewModels;

public sealed partial class MonitorRuleCfgViewModel : CfgEditorViewModelBase,
    IDisposable,
    IConfirmNavigationRequest
{
    private readonly IMachineDocument _document;
    /// <summary>
    /// Edit session opened by each LoadAll. Saving writes through it, so SaveAllAsync fails if no
    /// load has run.
    /// </summary>
    private MachineDefinitionEdit? _edit;
    private readonly ILogService _logger;
    private readonly SubscriptionToken _languageSubscription;
    private readonly IFileDialogService? _fileDialogService;
    private readonly IHardwareHandleTable? _hardware;
    private readonly IEndpointDirectory? _endpoints;
    private readonly IMotionRuntimeService? _motionRuntime;
    private readonly IVariableService? _variableService;
    private readonly IEventAggregator? _toastService;
    private readonly IResourceContextPanelService? _contextPanelService;
    private readonly IResourceSelectionService? _resourceSelectionService;
    private readonly IDisposable? _unsavedRegistration;
    /// <summary>
    /// Set while rows are rebuilt in bulk. Change handlers still track subscriptions, but they skip
    /// MarkDirty and the per-change group rebuild.
    /// </summary>
    private bool _isLoading;
    private bool _isBusy;
    private MonitorRuleRowViewModel? _selectedRule;
    /// <summary>
    /// Rows whose row, condition-list and condition events are currently subscribed. This lets a
    /// Reset, which carries no OldItems, and Dispose still find every row to unsubscribe.
    /// </summary>
    private readonly HashSet<MonitorRuleRowViewModel> _observedRules = new();
    /// <summary>
    /// Tag list shared by all rows through GetTags. It is replaced on each LoadAll.
    /// </summary>
    private IReadOnlyList<MonitorTagOption> _tags = Array.Empty<MonitorTagOption>();
    /// <summary>
    /// Key, fallback and arguments of the last status message. They are kept so FormatStatus can
    /// render the message again in a new language.
    /// </summary>
    private string _statusKey = string.Empty;
    private string _statusFallback = string.Empty;
    private object[] _statusArgs = Array.Empty<object>();

    public MonitorRuleCfgViewModel(
        IMachineDocument document,
        ILogService logger,
        IEventAggregator eventAggregator,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        IDialogService? messageDialogService = null,
        IFileDialogService? fileDialogService = null,
        IUnsavedChangesTracker? unsavedChangesTracker = null,
        IHardwareHandleTable? hardware = null,
        IEndpointDirectory? endpoints = null,
        IEventAggregator? toastService = null,
        IVariableService? variableService = null,
        IResourceContextPanelService? contextPanelService = null,
        IResourceSelectionService? resourceSelectionService = null,
        IMotionRuntimeService? motionRuntime = null)
        : base(securityService, eventAggregator, auditService, messageDialogService)
    {
        _document = document;
        _logger = logger;
        _fileDialogService = fileDialogService;
        _hardware = hardware;
        _endpoints = endpoints;
        _motionRuntime = motionRuntime;
        _variableService = variableService;
        _toastService = toastService;
        _contextPanelService = contextPanelService;
        _resourceSelectionService = resourceSelectionService;

        Rules = new ObservableCollection<MonitorRuleRowViewModel>();
        PlatformRules = new ObservableCollection<MonitorRuleRowViewModel>();
        EquipmentRules = new ObservableCollection<MonitorRuleRowViewModel>();
        CustomRules = new ObservableCollection<MonitorRuleRowViewModel>();
        // Only Rules is observed, so the subscription must exist before LoadAll fills it and the
        // loaded rows get attached. The three group collections are rebuilt copies and are never
        // watched.
        ObserveCollection(Rules);

        ScopeOptions = BuildScopeOptions();
        EnforcementOptions = Enum.GetValues(typeof(MonitorEnforcement))
            .Cast<MonitorEnforcement>()
            .Select(e => e.ToString())
            .ToList();
        MatchModeOptions = Enum.GetNames(typeof(SafetyConditionMatchMode)).ToList();
        // The enum's default value is left out, so a new or edited rule can only pick an explicit
        // decision.
        DecisionOptions = Enum.GetValues(typeof(SafetyDecision))
            .Cast<SafetyDecision>()
            .Where(d => d != default)
            .Select(d => d.ToString())
            .ToList();
        LevelOptions = Enum.GetValues(typeof(AlarmLevel))
            .Cast<AlarmLevel>()
            .Select(l => l.ToString())
            .ToList();

        AddRuleCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(AddRule);
        RemoveRuleCommand = new AsyncRelayCommand<MonitorRuleRowViewModel>(RemoveRuleAsync);
        AddConditionCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(AddCondition);
        RemoveConditionCommand = new RelayCommand<MonitorConditionRowViewModel>(RemoveCondition);
        BrowseImageCommand = new RelayCommand<MonitorRuleRowViewModel>(BrowseImage);

        // A language change re-renders the scope labels and the current status text.
        _languageSubscription = eventAggregator.GetEvent<PubSubEvent<Language>>()
            .Subscribe(language => OnLanguageChanged(null, language));

        LoadAll();

        // Registered after the initial load, so the tracker sees the clean state LoadAll left. It
        // is disposed in Dispose.
        _unsavedRegistration = unsavedChangesTracker?.Register(
            () => IsDirty,
            () => Loc.T("MonitorRuleConfig.UnsavedScopeName", "监控规则"));
    }

    public ObservableCollection<MonitorRuleRowViewModel> Rules { get; }

    public ObservableCollection<MonitorRuleRowViewModel> PlatformRules { get; }

    public ObservableCollection<MonitorRuleRowViewModel> EquipmentRules { get; }

    public ObservableCollection<MonitorRuleRowViewModel> CustomRules { get; }

    public bool IsEmpty => Rules.Count == 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Re-queries CanPersist on both commands so they grey out during a save. The null
            // checks cover commands whose properties have not been read yet, since they are
            // created lazily.
            if (SetProperty(ref _isBusy, value))
            {
                _saveAllCommand?.RaiseCanExecuteChanged();
                _reloadCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<MonitorRuleScopeOption> ScopeOptions { get; private set; }

    public IReadOnlyList<string> EnforcementOptions { get; }

    public IReadOnlyList<string> MatchModeOptions { get; }

    public IReadOnlyList<string> DecisionOptions { get; }

    public IReadOnlyList<string> LevelOptions { get; }

    public ICommand AddRuleCommand { get; }

    public ICommand RemoveRuleCommand { get; }

    public ICommand AddConditionCommand { get; }

    public ICommand RemoveConditionCommand { get; }

    public ICommand BrowseImageCommand { get; }

    public MonitorRuleRowViewModel? SelectedRule
    {
        get => _selectedRule;
        set
        {
            // Only one row carries IsSelected at a time: the old row is cleared before the new one
            // is set. When the value is null, only the clearing happens.
            if (ReferenceEquals(_selectedRule, value))
                return;

            if (_selectedRule is not null)
                _selectedRule.IsSelected = false;

            if (SetProperty(ref _selectedRule, value) && value is not null)
                value.IsSelected = true;
        }
    }

    /// <summary>
    /// Rows receive this delegate rather than the list, so they read whatever list `_tags` holds
    /// when they call it.
    /// </summary>
    private IReadOnlyList<MonitorTagOption> GetTags() => _tags;

    private AsyncPermissionCommand<object>? _reloadCommand;
    private AsyncPermissionCommand<object>? _saveAllCommand;

    /// <summary>
    /// Created on first access. It runs only with the "Safety.Config" permission and while
    /// CanPersist allows it.
    /// </summary>
    public ICommand ReloadCommand =>
        _reloadCommand ??= new AsyncPermissionCommand<object>(_securityService, "Safety.Config", (_, _) => ReloadAsync(), CanPersist);

    public ICommand SaveAllCommand =>
        _saveAllCommand ??= new AsyncPermissionCommand<object>(_securityService, "Safety.Config", (_, _) => SaveAllAsync(), CanPersist);

    [PermissionCommand("Safety.Config", CanExecute = nameof(CanPersist))]
    private async Task ReloadAsync()
    {
        // A dirty editor asks first. If the user chose to save, the save has already reloaded, so
        // this returns without loading again.
        if (!await ConfirmReloadWhenDirtyAsync().ConfigureAwait(true))
            return;

        LoadAll();
    }

    private bool CanPersist() => !IsBusy;

    /// <summary>
    /// Discards all in-memory edits and rebuilds the editor from a fresh document edit.
    /// </summary>
    private void LoadAll()
    {
        _isLoading = true;
        try
        {
            // Clear raises a Reset, which detaches every observed row through
            // OnRulesCollectionChanged.
            Rules.Clear();
            _tags = BuildTags();
            _edit = _document.BeginEdit();
            var catalog = _edit.Definition.GetSection<MonitorRuleCatalog>(
                "MonitorRules");
            // A catalog with a null rule list loads as empty.
            foreach (var rule in catalog.Rules ?? new List<MonitorRule>())
                Rules.Add(new MonitorRuleRowViewModel(
                    rule,
                    GetTags,
                    _contextPanelService,
                    _resourceSelectionService));
            // One rebuild after all rows are added, because per-add rebuilds are suppressed while
            // loading.
            RebuildRuleGroups();
            ApplyCatalogValidation(catalog);
            SelectedRule = Rules.FirstOrDefault();
        }
        finally
        {
            _isLoading = false;
        }

        // Placed after the finally block, so dirty state and the loaded status are only reset when
        // loading did not throw.
        ClearDirty();
        SetStatus("MonitorRuleConfig.StatusLoaded", "已加载 {0} 条监控规则。", Rules.Count);
    }

    /// <summary>
    /// Tag options offered to conditions. The list always starts with the None entry, then adds
    /// endpoint I/O, then axes when a hardware table is present, then variables.
    /// </summary>
    private IReadOnlyList<MonitorTagOption> BuildTags()
    {
        var tags = new List<MonitorTagOption> { MonitorTagOption.None };
        if (_endpoints is not null)
        {
            foreach (var entry in _endpoints.Entries)
            {
                // Digital points compare as Bool and analog points as Double. Any other endpoint
                // kind gets an empty prefix and is skipped below. For example, a DigitalInput
                // named Door with key X1 becomes the label "Door [X1]" with the value "DI:X1".
                var (typePrefix, varType, category) = entry.Kind switch
                {
                    EndpointKind.DigitalInput => ("DI", MonitorVarType.Bool,
                        Loc.T("MonitorRuleConfig.CatDi", "数字输入")),
                    EndpointKind.DigitalOutput => ("DO", MonitorVarType.Bool,
                        Loc.T("MonitorRuleConfig.CatDo", "数字输出")),
                    EndpointKind.AnalogInput => ("AI", MonitorVarType.Double,
                        Loc.T("MonitorRuleConfig.CatAi", "模拟输入")),
                    EndpointKind.AnalogOutput => ("AO", MonitorVarType.Double,
                        Loc.T("MonitorRuleConfig.CatDa", "模拟输出")),
                    _ => (string.Empty, MonitorVarType.Bool, string.Empty)
                };
                if (typePrefix.Length == 0) continue;
                tags.Add(new MonitorTagOption(
                    $"{entry.Name} [{entry.Key}]",
                category,
                MonitorConditionKind.Hardware,
                $"{typePrefix}:{entry.Key}",
                string.Empty,
                varType));
            }
        }
        if (_hardware is not null)
            AddHardwareTags(tags, "Axis", MonitorVarType.Double,
                Loc.T("MonitorRuleConfig.CatAxis", "运动轴"));

        // 变量树：每条叶子一条；仅暴露可在报警条件比较语义下评估的类型
        if (_variableService is not null)
        {
            var variableCategory = Loc.T("MonitorRuleConfig.CatVariable", "变量");
            foreach (var snapshot in _variableService.GetAll())
            {
                var def = _variableService.GetDef(snapshot.Path);
                if (string.IsNullOrWhiteSpace(snapshot.Path) || def is null) continue;
                if (!TryMapVarType(def.Type, out var varType)) continue;

                // A blank display name falls back to the last segment of the path. A non-blank one
                // is trimmed.
                var display = def.DisplayName;

                tags.Add(new MonitorTagOption(
                    string.IsNullOrWhiteSpace(display) ? VariablePath.ExtractLeaf(snapshot.Path) : display.Trim(),
                    variableCategory,
                    MonitorConditionKind.Variable,
                    string.Empty,
                    snapshot.Path,
                    varType)
                {
                    ResourcePath = snapshot.Path
                });
            }
        }

        return tags;
    }

    private void AddHardwareTags(
        List<MonitorTagOption> tags,
        string resourceId,
        MonitorVarType varType,
        string category)
    {
        // Every option for the given resource kind becomes a Hardware tag, and its value also
        // becomes its resource path. The caller only calls this when `_hardware` is not null.
        foreach (var option in MonitorHardwareOptions.ByKind(_hardware!, resourceId))
        {
            tags.Add(new MonitorTagOption(
                option.Label,
                category,
                MonitorConditionKind.Hardware,
                option.Value,
                string.Empty,
                varType)
            {
                ResourcePath = option.Value
            });
        }
    }

    /// <summary>
    /// Float and Double both map to the Double compare type. Any other variable type returns false
    /// and produces no tag. The Bool assigned in that case is only there to satisfy the out
    /// parameter.
    /// </summary>
    private static bool TryMapVarType(VarType type, out MonitorVarType varType)
    {
        switch (type)
        {
            case VarType.Bool:
                varType = MonitorVarType.Bool;
                return true;
            case VarType.Int:
                varType = MonitorVarType.Int;
                return true;
            case VarType.Float:
            case VarType.Double:
                varType = MonitorVarType.Double;
                return true;
            case VarType.Enum:
                varType = MonitorVarType.Enum;
                return true;
            case VarType.String:
                varType = MonitorVarType.String;
                return true;
            default:
                varType = MonitorVarType.Bool;
                return false;
        }
    }

    [PermissionCommand("Safety.Config", CanExecute = nameof(CanPersist))]
    private async Task SaveAllAsync()
    {
        try
        {
            // Old catalog issues are cleared first, so only the row's own ValidationMessage can
            // stop the first check.
            ClearCatalogValidationIssues();
            // First gate: the first row that reports its own validation message blocks the save. A
            // rule with a blank Id is shown with a placeholder label.
            var invalid = Rules.FirstOrDefault(r => !string.IsNullOrEmpty(r.ValidationMessage));
            if (invalid is not null)
            {
                var ruleLabel = string.IsNullOrWhiteSpace(invalid.Id) ? "(未命名)" : invalid.Id;
                SetStatus("MonitorRuleConfig.StatusValidationFailed",
                    "校验未通过：规则 {0} — {1}", ruleLabel, invalid.ValidationMessage);
                _toastService?.PublishToast(
                    StatusText,
                    ToastLevel.Warning);
                return;
            }

            // Second gate: the rows as they now stand are checked as a whole catalog, which also
            // writes each rule's issues back onto its row.
            var catalog = new MonitorRuleCatalog
            {
                SchemaVersion = 2,
                Rules = Rules.Select(r => r.ToModel()).ToList()
            };

            var firstError = ApplyCatalogValidation(catalog);
            if (firstError is not null)
            {
                SetStatus("MonitorRuleConfig.StatusValidationFailed",
                    "校验未通过：规则 {0} — {1}", firstError.RuleId, firstError.Message);
                _toastService?.PublishToast(
                    StatusText,
                    ToastLevel.Warning);
                return;
            }

            // Busy is set only after both validation gates pass. The finally block still resets it
            // on the early returns, which is harmless.
            IsBusy = true;
            SetStatus("MonitorRuleConfig.StatusSavingDocument", "正在保存 {0} 条规则…", catalog.Rules.Count);
            // Yields once so the busy state and saving status can render before the document is
            // written.
            await Task.Yield();

            var edit = _edit
                ?? throw new InvalidOperationException("请先加载设备文档。");
            edit.Definition.SetSection(
                "MonitorRules",
                catalog);
            // The save runs on the thread pool. ConfigureAwait(true) brings the rest of the method
            // back to the UI thread, because LoadAll changes bound collections.
            await Task.Run(() => _document.Save(edit)).ConfigureAwait(true);
            // Reloading gives a fresh edit and a clean dirty state that match the saved document.
            // The status that LoadAll sets is then replaced by the saved message, which shows the
            // local time as HH:mm:ss and the rule count.
            LoadAll();
            SetStatus("MonitorRuleConfig.StatusSavedPendingActivation",
                "已保存（{0}）：{1} 条规则，重启整机后生效。",
                DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture), catalog.Rules.Count);
            _toastService?.PublishToast(
                    StatusText,
                    ToastLevel.Success);
            _logger.Info("[MonitorRuleConfig] 已保存设备文档，等待整机重新激活");
        }
        catch (Exception ex)
        {
            // Any failure, including a missing edit session, is reported through the status, a
            // toast and a log entry. The in-memory edits are left as they were.
            SetStatus("MonitorRuleConfig.StatusSaveFailed", "保存失败：{0}", ex.Message);
            _toastService?.PublishToast(
                    StatusText,
                    ToastLevel.Error);
            _logger.Warn("[MonitorRuleConfig] 保存失败: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validates the catalog and writes the issue text onto matching rows. Returns the first issue
    /// with Error severity, or null if there is none.
    /// </summary>
    private MonitorRuleValidationIssue? ApplyCatalogValidation(MonitorRuleCatalog catalog)
    {
        var issues = MonitorRuleCatalogValidator.Validate(catalog, BuildHardwareExistsCheck());
        // Issues are grouped by rule id ignoring case, and repeated messages are dropped. For
        // example, issues "A", "A" and "B" for rule_001 become two bulleted lines. Issues with no
        // rule id group under the empty key, so rows with a blank Id show them.
        var byRuleId = issues
            .GroupBy(i => i.RuleId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => string.Join(
                    Environment.NewLine,
                    g.Select(i => "• " + i.Message).Distinct(StringComparer.Ordinal)),
                StringComparer.OrdinalIgnoreCase);

        foreach (var row in Rules)
        {
            var id = row.Id?.Trim() ?? string.Empty;
            // Rows with no issues get an empty message, which clears any stale text. The row
            // handler ignores changes to this property, so it does not mark the editor dirty.
            row.ExternalIssueMessage = byRuleId.TryGetValue(id, out var message) ? message : string.Empty;
        }

        return issues.FirstOrDefault(i => i.Severity == MonitorRuleValidationSeverity.Error);
    }

    /// <summary>
    /// Returns a predicate that tells the validator whether a referenced hardware tag exists. It
    /// returns null when the motion runtime is present but not initialized, or when neither the
    /// hardware table nor the endpoint directory is available.
    /// </summary>
    private Func<string, bool>? BuildHardwareExistsCheck()
    {
        if (_motionRuntime is { IsInitialized: false })
            return null;

        if (_hardware is null && _endpoints is null)
            return null;

        // Both sources are read once, here. The predicate checks against these captured values,
        // not against live state.
        var resources = MonitorHardwareOptions.Snapshot(_hardware);
        var endpointEntries = _endpoints?.Entries ?? Array.Empty<EndpointDirectoryEntry>();
        return text =>
        {
            var tag = text?.Trim() ?? string.Empty;
            // Resource keys must match an endpoint entry on both the key and the kind name,
            // ignoring case. Anything else is only accepted if it parses as an axis reference
            // found in the snapshot.
            if (MonitorRuleCatalogValidator.TryParseResourceKey(tag, out var kind, out var key))
            {
                return endpointEntries.Any(entry =>
                    string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.Kind.ToString(), kind, StringComparison.OrdinalIgnoreCase));
            }
            return MonitorRuleCatalogValidator.TryParseAxisRef(tag, out var axis)
                && resources.Contains(axis);
        };
    }

    private void AddRule()
    {
        // A new rule is Custom scope, enabled, with one default Bool variable condition. Adding it
        // marks the editor dirty and selects it.
        var row = new MonitorRuleRowViewModel(new MonitorRule
        {
            Id = NextRuleId(),
            Name = string.Empty,
            Scope = MonitorRuleScope.Custom,
            Enabled = true,
            Enforcement = MonitorEnforcement.ActiveSafetyInput,
            MatchMode = SafetyConditionMatchMode.All,
            Conditions = new List<MonitorCondition>
            {
                new()
                {
                    ConditionId = "condition_001",
                    Kind = MonitorConditionKind.Variable,
                    VarType = MonitorVarType.Bool,
                    TriggerState = true,
                    Precision = 0.001d
                }
            },
            Safety = new SafetyReaction
            {
                Decision = SafetyDecision.ChangeToAuto,
                Message = string.Empty,
            }
        }, GetTags, _contextPanelService, _resourceSelectionService);
        Rules.Add(row);
        SelectedRule = row;
    }

    private async Task RemoveRuleAsync(MonitorRuleRowViewModel? row)
    {
        // With no row passed, the command acts on the selected rule.
        row ??= SelectedRule;
        if (row is null)
            return;

        var name = string.IsNullOrWhiteSpace(row.Name) ? row.Id : row.Name;
        var message = string.Format(
            CultureInfo.CurrentCulture,
            Loc.T("MonitorRuleConfig.ConfirmDeleteMessage",
                "确定要删除规则“{0}”吗？删除将在点击“保存并应用”后生效。"),
            name);
        // Without a dialog service the rule is kept, because deletion is never done without
        // confirmation.
        if (_dialogService is null)
        {
            SetStatus("MonitorRuleConfig.StatusDialogUnavailable",
                "确认对话框不可用，未删除规则。");
            return;
        }

        var result = await _dialogService.ShowConfirmAsync(
            message,
            Loc.T("MonitorRuleConfig.Title", "监控规则配置"))
            .ConfigureAwait(true);
        if (result.Result != ButtonResult.OK)
            return;

        var index = Rules.IndexOf(row);
        Rules.Remove(row);
        // Selection stays at the same position, or moves to the new last row. For example,
        // removing index 2 of three rows leaves two, and Min(2, 1) selects index 1.
        SelectedRule = Rules.Count == 0
            ? null
            : Rules[Math.Min(index, Rules.Count - 1)];
    }

    /// <summary>
    /// Reverts one rule edit. A new row is removed, and an existing row is replaced at its index by
    /// a fresh row built from the snapshot. The previous dirty flag is then restored, so cancelling
    /// does not leave the editor dirty by itself.
    /// </summary>
    public void CancelRuleEdit(
        MonitorRuleRowViewModel row,
        MonitorRule snapshot,
        bool isNew,
        bool wasDirty)
    {
        // Suppresses MarkDirty from the removal or replacement. Because of this, the groups and
        // validation are refreshed by hand below.
        _isLoading = true;
        try
        {
            if (isNew)
            {
                var index = Rules.IndexOf(row);
                Rules.Remove(row);
                SelectedRule = Rules.Count == 0
                    ? null
                    : Rules[Math.Min(Math.Max(index, 0), Rules.Count - 1)];
            }
            else
            {
                var index = Rules.IndexOf(row);
                if (index >= 0)
                {
                    var restored = new MonitorRuleRowViewModel(
                        snapshot,
                        GetTags,
                        _contextPanelService,
                        _resourceSelectionService);
                    // The indexer raises a Replace event, so the old row is detached and the
                    // restored row attached.
                    Rules[index] = restored;
                    SelectedRule = restored;
                }
            }
            RebuildRuleGroups();
            ApplyCatalogValidation(new MonitorRuleCatalog
            {
                SchemaVersion = 2,
                Rules = Rules.Select(rule => rule.ToModel()).ToList()
            });
        }
        finally
        {
            _isLoading = false;
        }

        IsDirty = wasDirty;
        SetStatus("MonitorRuleConfig.StatusEditCanceled", "已取消本次规则编辑。");
    }

    private void AddCondition()
    {
        var rule = SelectedRule;
        if (rule is null)
            return;

        // The new condition is numbered one past the current count.
        rule.Conditions.Add(MonitorConditionRowViewModel.CreateDefault(
            GetTags,
            rule.Conditions.Count + 1,
            _contextPanelService,
            _resourceSelectionService));
    }

    private void RemoveCondition(MonitorConditionRowViewModel? condition)
    {
        if (condition is null || SelectedRule is null)
            return;
        // Only removes from the selected rule. A condition belonging to another rule is ignored.
        SelectedRule.Conditions.Remove(condition);
    }

    private void BrowseImage(MonitorRuleRowViewModel? row)
    {
        if (row is null)
            return;

        var paths = _fileDialogService?.ShowOpenFileDialog(
            Loc.T("MonitorRuleConfig.BrowseImageTitle", "选择报警图片"),
            Loc.T("MonitorRuleConfig.BrowseImageFilter",
                "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*"));
        // A cancelled dialog or a missing dialog service leaves the image path unchanged. With
        // multiple files, only the first path is used.
        if (paths is { Length: > 0 })
        {
            row.ImagePath = paths[0];
        }
    }

    /// <summary>
    /// Proposes "rule_" plus a three-digit number, starting at count + 1 and skipping ids already
    /// in use, ignoring case and surrounding spaces. For example, with rule_001 and rule_003, count
    /// + 1 = 3 is taken, so rule_004 is returned.
    /// </summary>
    private string NextRuleId()
    {
        var index = Rules.Count + 1;
        while (true)
        {
            var candidate = "rule_" + index.ToString("D3", CultureInfo.InvariantCulture);
            if (!Rules.Any(r => string.Equals(
                r.Id?.Trim(), candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
            index++;
        }
    }

    private void ObserveCollection(ObservableCollection<MonitorRuleRowViewModel> rules)
    {
        rules.CollectionChanged += OnRulesCollectionChanged;
    }

    private void OnRulesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // A Reset carries no OldItems, so every observed row is detached. A Replace falls through
        // both branches and detaches old rows before attaching new ones.
        if (args.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (var row in _observedRules.ToArray())
                DetachRuleRow(row);
        }
        else if (args.OldItems is not null)
        {
            foreach (var row in args.OldItems.OfType<MonitorRuleRowViewModel>())
                DetachRuleRow(row);
        }

        if (args.NewItems is not null)
        {
            foreach (var row in args.NewItems.OfType<MonitorRuleRowViewModel>())
                AttachRuleRow(row);
        }

        // IsEmpty is raised even while loading, so the empty-state view updates after a reload.
        OnPropertyChanged(nameof(IsEmpty));
        if (_isLoading)
            return;
        RebuildRuleGroups();
        MarkDirty("MonitorRuleConfig.StatusCollectionChanged",
            "监控规则集合已修改，点击顶部「保存并应用」后才会生效。");
    }

    private void OnRuleRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A scope change always regroups, even during loading, so rows land in the right group.
        if (e.PropertyName == nameof(MonitorRuleRowViewModel.Scope))
            RebuildRuleGroups();

        // Derived and selection properties are not user edits, so they do not mark the editor
        // dirty.
        if (_isLoading
            || e.PropertyName is nameof(MonitorRuleRowViewModel.ExternalIssueMessage)
                or nameof(MonitorRuleRowViewModel.ValidationMessage)
                or nameof(MonitorRuleRowViewModel.IsSelected))
        {
            return;
        }

        // A real edit makes the catalog issue stale, so it is cleared. That assignment raises this
        // handler again, and the ExternalIssueMessage check returns early.
        if (sender is MonitorRuleRowViewModel row
            && !string.IsNullOrEmpty(row.ExternalIssueMessage))
            row.ExternalIssueMessage = string.Empty;

        MarkDirty(
            "MonitorRuleConfig.StatusRuleModified",
            "监控规则配置已修改，点击顶部「保存并应用」后才会生效。");
    }

    private void RebuildRuleGroups()
    {
        PlatformRules.Clear();
        EquipmentRules.Clear();
        CustomRules.Clear();

        foreach (var rule in Rules)
        {
            // Any scope other than Platform or Equipment, including one that cannot be parsed,
            // goes to the custom group.
            var target = rule.ParsedScope switch
            {
                MonitorRuleScope.Platform => PlatformRules,
                MonitorRuleScope.Equipment => EquipmentRules,
                _ => CustomRules
            };
            target.Add(rule);
        }
    }

    /// <summary>
    /// Keeps property subscriptions in step as conditions are added to or removed from a rule, and
    /// counts the list change itself as an edit.
    /// </summary>
    private void OnConditionsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (args.OldItems is not null)
        {
            foreach (var item in args.OldItems.OfType<INotifyPropertyChanged>())
                item.PropertyChanged -= OnConditionPropertyChanged;
        }
        if (args.NewItems is not null)
        {
            foreach (var item in args.NewItems.OfType<INotifyPropertyChanged>())
                item.PropertyChanged += OnConditionPropertyChanged;
        }

        if (_isLoading)
            return;
        MarkDirty(
            "MonitorRuleConfig.StatusRuleModified",
            "监控规则配置已修改，点击顶部「保存并应用」后才会生效。");
    }

    private void OnConditionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isLoading)
            return;
        MarkDirty(
            "MonitorRuleConfig.StatusRuleModified",
            "监控规则配置已修改，点击顶部「保存并应用」后才会生效。");
    }

    private void AttachRuleRow(MonitorRuleRowViewModel row)
    {
        // The set makes attaching idempotent, so a row is never subscribed twice.
        if (!_observedRules.Add(row))
            return;
        row.PropertyChanged += OnRuleRowPropertyChanged;
        row.Conditions.CollectionChanged += OnConditionsChanged;
        foreach (var condition in row.Conditions.OfType<INotifyPropertyChanged>())
            condition.PropertyChanged += OnConditionPropertyChanged;
    }

    private void DetachRuleRow(MonitorRuleRowViewModel row)
    {
        // Rows that were never attached are ignored, so unsubscribing twice is harmless.
        if (!_observedRules.Remove(row))
            return;
        row.PropertyChanged -= OnRuleRowPropertyChanged;
        row.Conditions.CollectionChanged -= OnConditionsChanged;
        foreach (var condition in row.Conditions.OfType<INotifyPropertyChanged>())
            condition.PropertyChanged -= OnConditionPropertyChanged;
    }

    private void ClearCatalogValidationIssues()
    {
        foreach (var row in Rules.Where(r => !string.IsNullOrEmpty(r.ExternalIssueMessage)))
            row.ExternalIssueMessage = string.Empty;
    }

    private void MarkDirty(string key, string fallback, params object[]? args)
    {
        MarkDirty();
        SetStatus(key, fallback, args);
    }

    private async Task<bool> ConfirmReloadWhenDirtyAsync()
    {
        if (!IsDirty)
            return true;
        if (_dialogService is null)
        {
            SetStatus("MonitorRuleConfig.StatusUnsavedNoDialog",
                "存在未保存更改，请先点击「保存并应用」，或确认后再重新加载。");
            return false;
        }

        var message = Loc.T(
            "MonitorRuleConfig.ConfirmReloadMessage",
            "当前监控规则有未保存更改。\n是：先保存并应用\n否：放弃未保存更改并重新加载\n取消：保留当前编辑");
        var title = Loc.T("MonitorRuleConfig.Title", "监控规则配置");
        // Yes saves first and No discards the edits and reloads. Any other result, such as Cancel
        // or closing the dialog, keeps the edits.
        var choice = await _dialogService.ShowYesNoCancelAsync(message, title)
            .ConfigureAwait(true);

        switch (choice.Result)
        {
            case ButtonResult.Yes:
                await SaveAllAsync().ConfigureAwait(true);
                return false; // Save 后已重载
            case ButtonResult.No:
                return true;
            default: // Cancel
                SetStatus("MonitorRuleConfig.StatusReloadCanceled",
                    "已取消重新加载，当前未保存更改仍保留。");
                return false;
        }
    }

    /// <summary>
    /// A null args array is stored as empty, so FormatStatus returns the text as-is without
    /// formatting.
    /// </summary>
    private void SetStatus(string key, string fallback, params object[]? args)
    {
        _statusKey = key;
        _statusFallback = fallback;
        _statusArgs = args ?? Array.Empty<object>();
        StatusText = FormatStatus();
    }

    private string FormatStatus()
    {
        // With no key yet set, the status is blank.
        if (string.IsNullOrWhiteSpace(_statusKey))
            return string.Empty;

        var text = Loc.T(_statusKey, _statusFallback);
        return _statusArgs.Length == 0
            ? text
            : string.Format(CultureInfo.CurrentCulture, text, _statusArgs);
    }

    /// <summary>
    /// Scope labels are rebuilt because they are localized. Rows that are already built are not
    /// refreshed here.
    /// </summary>
    private void OnLanguageChanged(object? sender, Language language)
    {
        ScopeOptions = BuildScopeOptions();
        OnPropertyChanged(nameof(ScopeOptions));
        StatusText = FormatStatus();
    }

    private static IReadOnlyList<MonitorRuleScopeOption> BuildScopeOptions() => new[]
    {
        new MonitorRuleScopeOption(MonitorRuleScope.Platform.ToString(),
            Loc.T("MonitorRuleConfig.ScopePlatform", "平台级")),
        new MonitorRuleScopeOption(MonitorRuleScope.Equipment.ToString(),
            Loc.T("MonitorRuleConfig.ScopeEquipment", "设备级")),
        new MonitorRuleScopeOption(MonitorRuleScope.Custom.ToString(),
            Loc.T("MonitorRuleConfig.ScopeCustom", "自定义"))
    };

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedTo(NavigationContext navigationContext)
    {
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// Prism calls this before leaving the view. The callback is always invoked exactly once, and a
    /// dialog failure counts as a refusal.
    /// </summary>
    public async void ConfirmNavigationRequest(
        NavigationContext navigationContext,
        Action<bool> continuationCallback)
    {
        ArgumentNullException.ThrowIfNull(continuationCallback);

        var allow = !IsDirty;
        // When changes are unsaved and there is no dialog, navigation is refused and the status
        // explains why.
        if (!allow && _dialogService is null)
        {
            SetStatus(
                "MonitorRuleConfig.StatusUnsavedNoDialog",
                "存在未保存更改，请先点击「保存并应用」后再切换任务。");
        }
        else if (!allow)
        {
            try
            {
                var result = await _dialogService!.ShowConfirmAsync(
                    Loc.T("MonitorRuleConfig.ConfirmLeaveMessage",
                        "当前监控规则有未保存更改。继续切换将丢失这些更改，确定继续吗？"),
                    Loc.T("MonitorRuleConfig.Title", "监控规则配置"))
                    .ConfigureAwait(true);
                allow = result.Result == ButtonResult.OK;
            }
            catch
            {
                allow = false;
            }
        }

        continuationCallback(allow);
    }

    /// <summary>
    /// Releases the tracker registration, the collection and row subscriptions and the language
    /// subscription. Rows are detached through a copy of the set, because detaching changes it.
    /// </summary>
    public void Dispose()
    {
        _unsavedRegistration?.Dispose();
        Rules.CollectionChanged -= OnRulesCollectionChanged;
        foreach (var row in _observedRules.ToArray())
            DetachRuleRow(row);
        _languageSubscription.Dispose();
    }
}
