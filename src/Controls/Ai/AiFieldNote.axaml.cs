using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;

namespace CytaVex.Apps.MVVM.Controls.Ai;

/// <summary>La pastille discrète d'un résultat d'IA : un chip « deviné » quand la donnée est une
/// hypothèse, une note discrète, et un encadré qui explique pourquoi il y a lieu de relire.
/// Chaque partie se replie quand il n'y a rien à dire.</summary>
public partial class AiFieldNote : UserControl
{
    public AiFieldNote()
    {
        InitializeComponent();
    }

    #region Propriétés de dépendance

    /// <summary>Vrai quand la donnée est une hypothèse — le chip appelle la relecture.</summary>
    public static readonly StyledProperty<bool> IsGuessedProperty =
        AvaloniaProperty.Register<AiFieldNote, bool>(nameof(IsGuessed));

    /// <summary>L'explication affichée dans l'encadré d'avertissement — vide, l'encadré se replie.</summary>
    public static readonly StyledProperty<string?> WarningProperty =
        AvaloniaProperty.Register<AiFieldNote, string?>(nameof(Warning));

    /// <summary>Une note discrète, affichée au-dessus de l'avertissement ; vide, elle se replie.</summary>
    public static readonly StyledProperty<string?> NoteProperty =
        AvaloniaProperty.Register<AiFieldNote, string?>(nameof(Note));

    /// <summary><inheritdoc cref="IsGuessedProperty"/></summary>
    public bool IsGuessed
    {
        // The view binds IsGuessed, Note and Warning by name through ReflectionBinding, so
        // renaming one of these properties breaks its binding at run time, not at compile time.
        get => GetValue(IsGuessedProperty);
        set => SetValue(IsGuessedProperty, value);
    }

    /// <summary><inheritdoc cref="WarningProperty"/></summary>
    public string? Warning
    {
        // The view hides the box only for null or empty text, through
        // StringConverters.IsNotNullOrEmpty, so a Warning of spaces alone still shows it.
        get => GetValue(WarningProperty);
        set => SetValue(WarningProperty, value);
    }

    /// <summary><inheritdoc cref="NoteProperty"/></summary>
    public string? Note
    {
        get => GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    #endregion
}
