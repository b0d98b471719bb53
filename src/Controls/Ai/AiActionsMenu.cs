using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Modularity;
using ReactiveUI;

namespace CytaVex.Apps.MVVM.Controls.Ai;

/// <summary>
/// The AI actions menu: it lists every quick action that targets the entity,
/// and picking one opens its panel in the sliding content. When the action
/// registry cannot be resolved, the menu lists no actions.
/// </summary>
public sealed class AiActionsMenu
{
    /// <summary>
    /// Private so every menu is built through For, which decides between a full and an empty menu.
    /// </summary>
    private AiActionsMenu(System.Collections.Generic.IReadOnlyList<AiActionEntry> entries)
    {
        Entries = new ObservableCollection<AiActionEntry>(entries);
    }

    /// <summary>
    /// The menu for one entity, carrying every action that targets the
    /// entity type. The host's insert and print handlers travel with the
    /// menu into each panel it opens.
    /// </summary>
    /// <param name="entityType">The type name the actions are registered for.</param>
    /// <param name="entityId">The entity the actions read the fields of.</param>
    /// <param name="insert">
    /// The host's hand-back for an insert, called with the action and the
    /// writing when the operator keeps it.
    /// </param>
    /// <param name="print">
    /// The host's hand-back for the print action, called with the panel
    /// title and the writing.
    /// </param>
    public static AiActionsMenu For(
        string entityType,
        System.Guid entityId,
        System.Func<IAiQuickAction, string, System.Threading.Tasks.Task>? insert = null,
        System.Func<string, string, System.Threading.Tasks.Task>? print = null)
    {
        // An unresolved service is the empty menu, not a throw.
        AiQuickActionRegistry? registry;

        // Any failure to resolve the registry, thrown or null, becomes an empty menu so a host can
        // still build its app bar.
        try
        {
            registry = ApplicationServiceProvider.ResolveService<AiQuickActionRegistry>();
        }
        catch (System.Exception)
        {
            registry = null;
        }

        if (registry is null)
        {
            return new AiActionsMenu(System.Array.Empty<AiActionEntry>());
        }

        // Materialized once, so each entry is created a single time and the collection doesn't
        // re-run the registry query.
        var entries = registry.For(entityType)
            .Select(action => new AiActionEntry(registry, action, entityId, insert, print))
            .ToList();

        return new AiActionsMenu(entries);
    }

    /// <summary>The actions the menu lists.</summary>
    public ObservableCollection<AiActionEntry> Entries
    {
        get;
    }

    /// <summary>Whether the app bar should carry the AI icon for this entity at all.</summary>
    public bool HasAny => Entries.Count > 0;
}

/// <summary>One row of the actions an App Bar hands its host: the label and the command.</summary>
public sealed class AiActionEntry
{
    private readonly AiQuickActionRegistry _registry;

    private readonly IAiQuickAction _action;

    private readonly System.Guid _entityId;

    private readonly System.Func<IAiQuickAction, string, System.Threading.Tasks.Task>? _insert;

    private readonly System.Func<string, string, System.Threading.Tasks.Task>? _print;

    public AiActionEntry(
        AiQuickActionRegistry registry,
        IAiQuickAction action,
        System.Guid entityId,
        System.Func<IAiQuickAction, string, System.Threading.Tasks.Task>? insert,
        System.Func<string, string, System.Threading.Tasks.Task>? print)
    {
        _registry = registry;
        _action = action;
        _entityId = entityId;
        _insert = insert;
        _print = print;
    }

    /// <summary>The label the app bar shows for the action.</summary>
    public string Title => LanguageLocalizer.Instance[_action.TitleKey];

    /// <summary>The command the app bar runs on a click: open the panel.</summary>
    public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RunCommand => ReactiveCommand.CreateFromTask(
        async () => await SlidingContentService.Instance.OpenSlidingContentAsync(
                        new AiActionPanelViewModel(
                            _registry,
                            _action,
                            _entityId,
                            _insert == null ? null : text => _insert(_action, text),
                            _print),
                        false,
                        false,
                        true,
                        true));
}
