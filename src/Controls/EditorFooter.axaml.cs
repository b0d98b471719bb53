/*
 * A footer control for editor forms that exposes bindable styled properties for a primary, a
 * secondary and a cancel button, plus a record trail view model. On attaching to the visual tree
 * it finds the nearest enclosing UserControl and hooks a tunnelling KeyDown handler on it, which
 * it unhooks on detach. A bare Enter pressed while focus is in the form's last field, as judged by
 * KeyboardEditing.IsTheLastField, runs the primary command and marks the key handled. The cancel
 * caption starts as the localized "Cancel" entry.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.ViewModels;
using ReactiveUI;

namespace CytaVex.Apps.MVVM.Controls;

public partial class EditorFooter : UserControl
{
  public static readonly StyledProperty<RecordTrailViewModel?> TrailProperty =
    AvaloniaProperty.Register<EditorFooter, RecordTrailViewModel?>(nameof(Trail));

  public static readonly StyledProperty<string> PrimaryTextProperty =
    AvaloniaProperty.Register<EditorFooter, string>(nameof(PrimaryText), string.Empty);

  public static readonly StyledProperty<ICommand?> PrimaryCommandProperty =
    AvaloniaProperty.Register<EditorFooter, ICommand?>(nameof(PrimaryCommand));

  /// <summary>
  /// Defaults to true, so Enter can run the primary command unless a binding turns this off.
  /// </summary>
  public static readonly StyledProperty<bool> IsPrimaryEnabledProperty =
    AvaloniaProperty.Register<EditorFooter, bool>(nameof(IsPrimaryEnabled), true);

  public static readonly StyledProperty<ICommand?> CancelCommandProperty =
    AvaloniaProperty.Register<EditorFooter, ICommand?>(nameof(CancelCommand));

  public static readonly StyledProperty<ICommand?> SecondaryCommandProperty =
    AvaloniaProperty.Register<EditorFooter, ICommand?>(nameof(SecondaryCommand));

  public static readonly StyledProperty<string> SecondaryTextProperty =
    AvaloniaProperty.Register<EditorFooter, string>(nameof(SecondaryText),
      string.Empty); // Fallback vermeiden, da keine LanguageLocalizer Lösung möglich (Default Wert muss als Konstante eingetragen werden)

  public static readonly StyledProperty<string?> SecondaryToolTipProperty =
    AvaloniaProperty.Register<EditorFooter, string?>(nameof(SecondaryToolTip));

  public static readonly StyledProperty<string?> CancelTextProperty =
    AvaloniaProperty.Register<EditorFooter, string?>(nameof(CancelText));

  /// <summary>
  /// The ancestor that holds the key handler; null while detached or when no enclosing UserControl
  /// exists.
  /// </summary>
  private UserControl? _form;

  public EditorFooter()
  {
    AvaloniaXamlLoader.Load(this);

    // Runs right after the XAML load, so values set by the parent later still replace this
    // localized default.
    if (string.IsNullOrEmpty(CancelText))
    {
      CancelText = LanguageLocalizer.Instance["Cancel"];
    }
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);

    _form = this.FindAncestorOfType<UserControl>();
    // Tunnel routing lets the form see Enter before the focused input control can consume it.
    _form?.AddHandler(KeyDownEvent, OnFormKeyDown, RoutingStrategies.Tunnel);
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);

    // Clearing the field makes the next attach look up the ancestor again instead of reusing a
    // stale one.
    _form?.RemoveHandler(KeyDownEvent, OnFormKeyDown);
    _form = null;
  }

  private void OnFormKeyDown(object? sender, KeyEventArgs e)
  {
    // Any modifier, such as Shift or Ctrl, lets the key pass through untouched.
    if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
    {
      return;
    }

    if (_form == null)
    {
      return;
    }

    var topLevel = TopLevel.GetTopLevel(this);
    // Without a top level, focused is null and is passed on as null to the last-field check.
    var focused = topLevel?.FocusManager?.GetFocusedElement();

    // In any other field, Enter is left unhandled for the focused control to process.
    if (!KeyboardEditing.IsTheLastField(_form, focused))
    {
      return;
    }

    // A local copy makes the check and the execute use the same command, even if the property
    // changes in between. A primary button disabled through IsPrimaryEnabled is not run by Enter
    // either.
    var primaryCommand = PrimaryCommand;
    if (!IsPrimaryEnabled || primaryCommand?.CanExecute(null) != true)
    {
      return;
    }

    primaryCommand.Execute(null);
    // Handled is set only after a run, so a refused Enter still reaches the focused control.
    e.Handled = true;
  }

  public RecordTrailViewModel? Trail
  {
    get => GetValue(TrailProperty);
    set => SetValue(TrailProperty, value);
  }

  public string PrimaryText
  {
    get => GetValue(PrimaryTextProperty);
    set => SetValue(PrimaryTextProperty, value);
  }

  /// <summary>
  ///   Command für den primären Button (z. B. „Neu" / „Speichern“).
  /// </summary>
  public ICommand? PrimaryCommand
  {
    get => GetValue(PrimaryCommandProperty);
    set => SetValue(PrimaryCommandProperty, value);
  }

  /// <summary>
  /// Steuert die Aktivierung des primären Buttons in der UI (optional).
  /// </summary>
  public bool IsPrimaryEnabled
  {
    get => GetValue(IsPrimaryEnabledProperty);
    set => SetValue(IsPrimaryEnabledProperty, value);
  }

  /// <summary>
  ///   Command für den Abbrechen-Button. Optional.
  /// </summary>
  public ICommand? CancelCommand
  {
    get => GetValue(CancelCommandProperty);
    set => SetValue(CancelCommandProperty, value);
  }

  public ICommand? SecondaryCommand
  {
    get => GetValue(SecondaryCommandProperty);
    set => SetValue(SecondaryCommandProperty, value);
  }

  public string SecondaryText
  {
    get => GetValue(SecondaryTextProperty);
    set => SetValue(SecondaryTextProperty, value);
  }

  public string? SecondaryToolTip
  {
    get => GetValue(SecondaryToolTipProperty);
    set => SetValue(SecondaryToolTipProperty, value);
  }

  /// <summary>
  ///   Texte, können optional mit Werten überschrieben werden.
  /// </summary>
  public string? CancelText
  {
    // The localized fallback applies only at construction; setting null afterwards leaves the
    // caption null.
    get => GetValue(CancelTextProperty);
    set => SetValue(CancelTextProperty, value);
  }
}
