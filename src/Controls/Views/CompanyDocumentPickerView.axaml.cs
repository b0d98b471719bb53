/*
 * Code-behind for a reactive user control typed to CompanyDocumentPickerViewModel; it only loads
 * its markup.
 */
using Avalonia.ReactiveUI;
using CytaVex.Apps.MVVM.Controls.ViewModels;

namespace CytaVex.Apps.MVVM.Controls.Views;

/// <summary>
/// 公司证件选择弹窗视图。
/// </summary>
public partial class CompanyDocumentPickerView : ReactiveUserControl<CompanyDocumentPickerViewModel>
{
    /// <summary>
    /// 初始化公司证件选择弹窗视图。
    /// </summary>
    public CompanyDocumentPickerView()
    {
        // Builds the control tree from the paired .axaml markup; without this call the view stays
        // empty.
        InitializeComponent();
    }
}
