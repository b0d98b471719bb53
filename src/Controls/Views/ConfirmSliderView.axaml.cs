/*
 * Code-behind for a Border-based view whose constructor loads the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Xaml.Interactions.Custom;
using CytaVex.Apps.MVVM.Extensions;

namespace CytaVex.Apps.MVVM.Controls.Views;

public partial class ConfirmSliderView : Border
{
    public ConfirmSliderView()
    {
        // Builds the child controls declared in the markup.
        this.InitializeComponent();
    }
}
