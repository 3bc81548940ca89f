using Plugin.Platform.Safety.Wpf.ViewModels;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Safety.Wpf.Views;

/// <summary>
/// 耗材更换管理独立界面：滤芯/粉碳等「用耗项」按规则 id 汇聚，
/// ListView 展示已用/阈值/进度 + 复位按钮；更换 = 运行态计 0，规则只读不落盘。
/// XAML 由 MSBuild（MarkupCompilePass1）生成 InitializeComponent。
/// </summary>
public partial class ConsumableManagementView : ThemedUserControl
{
    public ConsumableManagementView()
    {
        InitializeComponent();
    }

    /// <summary>注入式构造（Prism RegisterForNavigation 宿主使用）。</summary>
    public ConsumableManagementView(ConsumableManagementViewModel viewModel)
        : this()
    {
        // Setting DataContext after InitializeComponent lets bindings declared in XAML resolve
        // against the view model.
        DataContext = viewModel;
    }
}
