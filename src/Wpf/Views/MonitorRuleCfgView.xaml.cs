/*
 * Code-behind for the rule configuration view; it opens the rule edit dialog and keeps the tree
 * selection in step with the view model. Adding a rule, the row edit button and double-clicking a
 * selected tree row all go through ShowRuleEditDialog. That method snapshots the row before
 * showing the modal dialog. If the result is anything but OK, it passes the snapshot and the
 * earlier dirty flag to CancelRuleEdit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plugin.Platform.Safety.Wpf.ViewModels;
using BRAVANIA.Core.Models;
using BRAVANIA.UI.Foundation;

namespace Plugin.Platform.Safety.Wpf.Views;

/// <summary>
/// 实时监控规则配置界面：
/// 工具栏启用/保存、三栏 DataGrid 各条目启用复选、阈值编辑、集中式 TreeView 规则列表（规则归属集中到右侧，面板不显示规则条目）。
/// XAML 由 MSBuild（MarkupCompilePass1）生成 InitializeComponent。
/// </summary>
public partial class MonitorRuleCfgView : ThemedUserControl
{
    public MonitorRuleCfgView()
    {
        InitializeComponent();
    }

    /// <summary>注入式构造（宿主 RegisterForNavigation 使用）。</summary>
    public MonitorRuleCfgView(MonitorRuleCfgViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    // 规则列表按钮区（TreeView 上方）：全部委托给 MonitorRuleCfgViewModel 命令。
    private void OnAddRule(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MonitorRuleCfgViewModel vm) return;
        if (!vm.AddRuleCommand.CanExecute(null)) return;
        // Read before the add command runs, so cancelling a new rule can restore the dirty state
        // from before the add.
        var wasDirty = vm.IsDirty;
        vm.AddRuleCommand.Execute(null);
        // The dialog opens only when the add command left a rule selected.
        if (vm.SelectedRule is not null)
            ShowRuleEditDialog(vm, vm.SelectedRule, isNew: true, wasDirty);
    }

    private void OnEditRule(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MonitorRuleRowViewModel row }
            || DataContext is not MonitorRuleCfgViewModel vm) return;
        vm.SelectedRule = row;
        ShowRuleEditDialog(vm, row, isNew: false, vm.IsDirty);
        e.Handled = true;
    }

    // ---- TreeView 规则列表选中/双击（规则在右侧集中展示；选中状态同步到 SelectedRule 供按钮区与对话框使用）----

    private void OnRuleTreeSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is not MonitorRuleCfgViewModel vm) return;
        // A null new value leaves the current selection unchanged.
        if (e.NewValue is MonitorRuleRowViewModel row)
            vm.SelectedRule = row;
        else if (e.NewValue is not null)
            vm.SelectedRule = null; // 规则分组节点不是规则行，清空当前选择
    }

    private void OnRuleTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var row = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)
            ?.DataContext as MonitorRuleRowViewModel;
        if (row is null || DataContext is not MonitorRuleCfgViewModel vm) return;
        // Opens only when the double-clicked row is already the selected rule.
        if (!ReferenceEquals(vm.SelectedRule, row)) return;
        ShowRuleEditDialog(vm, row, isNew: false, vm.IsDirty);
        e.Handled = true;
    }

    /// <summary>编辑规则模态窗体：OK=保留修改；Cancel=把规则主配置回退为打开前状态（集合成员/启用/新增删除不变）。</summary>
    private void ShowRuleEditDialog(MonitorRuleCfgViewModel viewModel, MonitorRuleRowViewModel row, bool isNew, bool wasDirty)
    {
        var snapshot = row.ToModel();
        // The dialog binds to the same view model, so edits go straight into the row; the snapshot
        // taken above is the only way back.
        var dialog = new MonitorRuleEditDialog(viewModel)
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog returns false or null for Cancel or for closing the window, and both trigger
        // the rollback.
        var confirmed = dialog.ShowDialog() == true;
        if (!confirmed)
            viewModel.CancelRuleEdit(row, snapshot, isNew, wasDirty);
    }
}
