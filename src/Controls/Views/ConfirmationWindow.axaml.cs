/*
 * Window that loads its markup and lets a pointer press drag it around.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace CytaVex.Apps.MVVM.Controls.Views;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow()
    {
        InitializeComponent();
    }

    private void MoveWindow(object? sender, PointerPressedEventArgs e)
    {
        // The platform moves the window with the pointer until it is released.
        BeginMoveDrag(e);
    }
}
