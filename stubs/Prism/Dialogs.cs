// Stand-in for Prism's dialog and navigation contracts (Prism.Dialogs, Prism.Navigation.Regions).
namespace Prism.Dialogs
{
    /// <summary>
    /// Prism's ButtonResult also has Abort, Retry and Ignore; this stub keeps only these five
    /// values.
    /// </summary>
    public enum ButtonResult { None, OK, Cancel, Yes, No }

    public sealed class DialogParameters : Dictionary<string, object?>
    {
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
        DialogParameters Parameters { get; }
    }

    public sealed record DialogResult(ButtonResult Result, DialogParameters Parameters) : IDialogResult
    {
        public DialogResult(ButtonResult result) : this(result, new DialogParameters()) { }
    }

    public interface IDialogService
    {
        /// <summary>Shows the named dialog; the callback receives the result when it closes.</summary>
        void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback);
    }
}

namespace Prism.Navigation.Regions
{
    public sealed class NavigationContext
    {
        public NavigationContext(Uri uri) => Uri = uri;

        public Uri Uri { get; }
    }

    public interface IConfirmNavigationRequest
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }
}
