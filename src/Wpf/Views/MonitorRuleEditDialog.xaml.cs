/*
 * Modal rule editor bound to the shared configuration view model. Its buttons only set
 * DialogResult (true for done, false for cancel), which closes the window and leaves any rollback
 * to the caller.
 */
using BRAVANIA.UI.Foundation;
using Plugin.Platform.Safety.Wpf.ViewModels;

namespace Plugin.Platform.Safety.Wpf.Views;

/// <summary>
/// 规则编辑模态窗体：OK 保留修改、Cancel 回退为打开前状态（回退由
/// MonitorRuleCfgView 基于打开前快照完成，本窗体仅负责关闭）。XAML 由 MSBuild（MarkupCompilePass1）生成 InitializeComponent。
/// </summary>
public partial class MonitorRuleEditDialog : ThemedWindow
{
    public MonitorRuleEditDialog(MonitorRuleCfgViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

    private void OnDone(object sender, System.Windows.RoutedEventArgs e) => DialogResult = true;
}
