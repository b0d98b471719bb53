/*
 * Avalonia window whose code only loads its layout from markup.
 */
using Avalonia.Controls;

namespace CytaVex.Apps.MVVM.Controls.Views;

public partial class AlertWindow : Window
{
    public AlertWindow()
    {
        // Without this call, the markup's controls never appear.
        InitializeComponent();
    }
}
