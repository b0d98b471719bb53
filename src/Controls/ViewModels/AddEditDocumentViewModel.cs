using System.Reactive;
using Avalonia.Input;
using CytaVex.Apps.MVVM.ViewModels;
using ReactiveUI;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

// TEMPORARY: replaced by the real view model (issue 7).
public class AddEditDocumentViewModel : LazyLoadedViewModelBase
{
    public ReactiveCommand<DragEventArgs, Unit> FileDropCommand { get; } = ReactiveCommand.Create<DragEventArgs>(_ => { });
}
public class DocumentTypeOption { public string Label { get; set; } }
