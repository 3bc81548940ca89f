// The example host: a stand-in for the platform's host program (runs on Windows only). It does the
// host's part and no more: builds the container with the stand-in services and a simulated
// machine, loads SafetyModule, drives the runtime participants, and shows the settings views.
using System.Windows;
using System.Windows.Controls;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Navigation;
using BRAVANIA.StandIn;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Safety;
using Prism.Dialogs;
using Prism.Ioc;

namespace Host;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var host = new StandInHost(AppContext.BaseDirectory);
        host.Machine.AddAxis("X", "X 轴", 12.5);
        host.Machine.AddEndpoint(EndpointKind.DigitalInput, "DoorClosed", "安全门关闭", true);
        host.Machine.AddEndpoint(EndpointKind.DigitalOutput, "Lamp", "报警灯", false);
        host.Machine.AddEndpoint(EndpointKind.AnalogInput, "AirPressure", "气压 (MPa)", 0.6);
        var services = host.HostServices().AddSingleton<IDialogService, MessageBoxDialogService>();
        var container = new ServiceCollectionContainer();
        container.Populate(services);

        var module = new SafetyModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);

        var participants = container.Resolve<IEnumerable<IBravaniaRuntimeParticipant>>().ToList();
        foreach (var participant in participants)
        {
            participant.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
            participant.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            participant.OnApplicationReadyAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        var views = new ListBox
        {
            ItemsSource = container.Resolve<IEnumerable<SettingViewRegistration>>().OrderBy(v => v.Definition.Order).ToList(),
            DisplayMemberPath = "Definition.SettingName",
            Width = 180
        };
        var content = new ContentControl();
        views.SelectionChanged += (_, _) =>
            content.Content = (views.SelectedItem as SettingViewRegistration)?.ViewFactory(container.Provider);
        var panel = new DockPanel();
        DockPanel.SetDock(views, Dock.Left);
        panel.Children.Add(views);
        panel.Children.Add(content);
        var window = new Window { Title = "Safety 插件示例宿主", Width = 1100, Height = 700, Content = panel };
        window.Closed += (_, _) =>
        {
            foreach (var participant in Enumerable.Reverse(participants))
                participant.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        };
        new Application().Run(window);
    }
}

/// <summary>The host's dialogs as message boxes, and a small window that asks for a justification.</summary>
internal sealed class MessageBoxDialogService : IDialogService
{
    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
    {
        var message = parameters.GetValueOrDefault("message") as string ?? string.Empty;
        var title = parameters.GetValueOrDefault("title") as string ?? "Safety";
        switch (name)
        {
            case BRAVANIA.UI.Foundation.Dialogs.DialogNames.Justification:
                callback(AskJustification(parameters.GetValueOrDefault("action") as string ?? string.Empty));
                break;
            case BRAVANIA.UI.Foundation.Dialogs.DialogNames.YesNoCancel:
                callback(new DialogResult(MessageBox.Show(message, title, MessageBoxButton.YesNoCancel) switch
                {
                    MessageBoxResult.Yes => ButtonResult.Yes,
                    MessageBoxResult.No => ButtonResult.No,
                    _ => ButtonResult.Cancel
                }));
                break;
            default:
                callback(new DialogResult(MessageBox.Show(message, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK
                    ? ButtonResult.OK : ButtonResult.Cancel));
                break;
        }
    }

    private static IDialogResult AskJustification(string action)
    {
        var text = new TextBox { Margin = new Thickness(8), MinWidth = 320 };
        var ok = new Button { Content = "确定", IsDefault = true, Margin = new Thickness(8), Width = 80 };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "请输入操作理由：" + action, Margin = new Thickness(8) });
        panel.Children.Add(text);
        panel.Children.Add(ok);
        var window = new Window { Title = "操作理由", Content = panel, SizeToContent = SizeToContent.WidthAndHeight };
        ok.Click += (_, _) => window.DialogResult = true;
        var confirmed = window.ShowDialog() == true;
        var result = new DialogResult(confirmed ? ButtonResult.OK : ButtonResult.Cancel);
        result.Parameters[BRAVANIA.UI.Foundation.Dialogs.DialogNames.JustificationText] = text.Text;
        return result;
    }
}
