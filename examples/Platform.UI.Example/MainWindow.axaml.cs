using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using CytaVex.Apps.MVVM.Models;
using CytaVex.Apps.MVVM.Services.Data;

namespace Platform.UI.Example;

public partial class MainWindow : Window
{
    /// <summary>A sliding panel spans the window when stretched, otherwise sits at the right.</summary>
    public static readonly IValueConverter PanelAlignment =
        new FuncValueConverter<bool, HorizontalAlignment>(stretched => stretched ? HorizontalAlignment.Stretch : HorizontalAlignment.Right);

    public MainWindow() => InitializeComponent();

    /// <summary>A double tap on the backdrop, not on the panel, closes a panel that allows it.</summary>
    private void OnOutsideDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source == sender && sender is Control { DataContext: SlidingContent { IsCloseWithDoubleTabOfOutsideContent: true } content })
            SlidingContentService.Instance.CloseSlidingContent(content.ContentVm!);
    }
}
