// Stand-in for the platform SDK's MVVM bases and commands (BRAVANIA.UI.Foundation.Mvvm).
using System.Windows.Input;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.UI.Foundation.Dialogs;
using Prism.Dialogs;
using Prism.Events;

namespace BRAVANIA.UI.Foundation.Mvvm;

public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}

/// <summary>The classic WPF command: its can-execute is asked again whenever WPF requeries.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>A view model whose commands are guarded by permissions and audited.</summary>
public abstract class SecuredObservableObject : ObservableObject
{
    protected readonly ISecurityService? _securityService;
    protected readonly IEventAggregator _eventAggregator;
    protected readonly ISecurityAuditService? _audit;
    protected readonly IDialogService? _dialogService;

    protected SecuredObservableObject(ISecurityService? securityService, IEventAggregator eventAggregator,
        ISecurityAuditService? audit, IDialogService? dialogService)
    {
        _securityService = securityService;
        _eventAggregator = eventAggregator;
        _audit = audit;
        _dialogService = dialogService;
    }

    /// <summary>Asks the operator for the reason of a guarded action; false without a dialog or when cancelled.</summary>
    protected bool RequestJustification(string permission, string action, out string justification)
    {
        justification = string.Empty;
        if (_dialogService is null) return false;
        IDialogResult? result = null;
        _dialogService.ShowDialog(DialogNames.Justification,
            new DialogParameters { ["permission"] = permission, ["action"] = action }, r => result = r);
        if (result?.Result != ButtonResult.OK
            || result.Parameters.GetValueOrDefault(DialogNames.JustificationText) is not string text
            || string.IsNullOrWhiteSpace(text))
            return false;
        justification = text.Trim();
        return true;
    }
}

public abstract class CfgEditorViewModelBase : SecuredObservableObject
{
    private bool _isDirty;
    private string _statusText = string.Empty;

    protected CfgEditorViewModelBase(ISecurityService? securityService, IEventAggregator eventAggregator,
        ISecurityAuditService? audit, IDialogService? dialogService)
        : base(securityService, eventAggregator, audit, dialogService)
    {
    }

    public bool IsDirty
    {
        get => _isDirty;
        protected set => SetProperty(ref _isDirty, value);
    }

    public string StatusText
    {
        get => _statusText;
        protected set => SetProperty(ref _statusText, value);
    }

    protected void MarkDirty() => IsDirty = true;

    protected void ClearDirty() => IsDirty = false;
}

/// <summary>A command that runs only when the current user holds <c>permission</c>.</summary>
public class PermissionCommand : ICommand
{
    private readonly ISecurityService? _securityService;
    private readonly string _permission;
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public PermissionCommand(ISecurityService? securityService, string permission, Action execute, Func<bool>? canExecute = null)
    {
        _securityService = securityService;
        _permission = permission;
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => IsPermitted(_securityService, _permission) && (_canExecute?.Invoke() ?? true);

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    internal static bool IsPermitted(ISecurityService? securityService, string permission)
        => securityService?.CurrentUser is not null && securityService.HasPermission(permission);
}

/// <summary>The asynchronous <see cref="PermissionCommand"/>, with a typed parameter.</summary>
public class AsyncPermissionCommand<T> : ICommand
{
    private readonly ISecurityService? _securityService;
    private readonly string _permission;
    private readonly Func<T?, CancellationToken, Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncPermissionCommand(ISecurityService? securityService, string permission,
        Func<T?, CancellationToken, Task> execute, Func<bool>? canExecute = null)
    {
        _securityService = securityService;
        _permission = permission;
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => PermissionCommand.IsPermitted(_securityService, _permission) && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public Task ExecuteAsync(object? parameter)
        => CanExecute(parameter) ? _execute(parameter is T typed ? typed : default, CancellationToken.None) : Task.CompletedTask;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Declares a command's permission and guards (a marker only; the commands are written by hand).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class PermissionCommandAttribute : Attribute
{
    public PermissionCommandAttribute(string permission) => Permission = permission;

    public string Permission { get; }
    public string? CanExecute { get; set; }
    public bool RequireJustification { get; set; }
    public bool ConfirmBeforeExecute { get; set; }
    public string? ConfirmMessage { get; set; }
}
