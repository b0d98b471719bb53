/*
 * Avalonia ReactiveUI view typed to an AiActionPanelViewModel.
 */
using Avalonia.ReactiveUI;

namespace CytaVex.Apps.MVVM.Controls.Ai;

public partial class AiActionPanelView : ReactiveUserControl<AiActionPanelViewModel>
{
	public AiActionPanelView() {
		// Loads the paired AXAML markup into this control.
		InitializeComponent();
	}
}
