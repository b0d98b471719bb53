/*
 * Enables dropping files onto a border and passes each drop event, unchanged, to the bound view
 * model's file-drop command.
 */
namespace CytaVex.Apps.MVVM.Controls.Views;

using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using ViewModels;

public partial class AddEditDocumentView : ReactiveUserControl<AddEditDocumentViewModel>
{
    public AddEditDocumentView()
    {
        InitializeComponent();
        DragDrop.SetAllowDrop(DropFileBorder, true);
        // Direct and Bubble routing lets drops on the border or its children reach this handler.
        DropFileBorder.AddHandler(DragDrop.DropEvent, DropFileForDocument,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void DropFileForDocument(object sender, DragEventArgs e)
    {
        // Drops are ignored when no view model is bound.
        if (DataContext is not AddEditDocumentViewModel viewModel)
        {
            return;
        }

        viewModel.FileDropCommand.Execute(e);
    }
}
