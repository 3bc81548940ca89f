// Stand-in for the platform SDK's localization and dialog helpers (BRAVANIA.UI.Foundation.Localization,
// BRAVANIA.UI.Foundation.Dialogs).
using System.Reflection;
using Prism.Dialogs;
using Prism.Events;

namespace BRAVANIA.UI.Foundation.Localization
{
    /// <summary>Payload of the language-changed event.</summary>
    public sealed record Language(string CultureName);

    public interface ILocalizationService
    {
        void RegisterResourceProviders(string name, Assembly assembly);
    }

    public static class Loc
    {
        /// <summary>The translation of <paramref name="key"/>; the fallback while none is registered.</summary>
        public static string T(string key, string fallback) => fallback;
    }
}

namespace BRAVANIA.UI.Foundation.Dialogs
{
    public enum ToastLevel { Success, Warning, Error }

    public sealed record Toast(string Text, ToastLevel Level);

    /// <summary>The dialog names and parameter keys that the helpers below use.</summary>
    public static class DialogNames
    {
        public const string Confirm = "Confirm";
        public const string YesNoCancel = "YesNoCancel";
        public const string Justification = "Justification";
        public const string JustificationText = "justification";
    }

    public static class DialogServiceExtensions
    {
        public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogService, string message, string? title = null)
            => Show(dialogService, DialogNames.Confirm, message, title);

        public static Task<IDialogResult> ShowYesNoCancelAsync(this IDialogService dialogService, string message, string? title = null)
            => Show(dialogService, DialogNames.YesNoCancel, message, title);

        public static void PublishToast(this IEventAggregator eventAggregator, string text, ToastLevel level)
            => eventAggregator.GetEvent<PubSubEvent<Toast>>().Publish(new Toast(text, level));

        private static Task<IDialogResult> Show(IDialogService dialogService, string name, string message, string? title)
        {
            var completion = new TaskCompletionSource<IDialogResult>();
            dialogService.ShowDialog(name, new DialogParameters { ["message"] = message, ["title"] = title },
                result => completion.TrySetResult(result));
            return completion.Task;
        }
    }
}
