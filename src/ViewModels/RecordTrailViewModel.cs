using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Settings;
using CytaVex.Users;

namespace CytaVex.Apps.MVVM.ViewModels;

/// <summary>
/// The "record trail" strip shared by master records and documents: who
/// created a record and when, who last modified it and when, plus a shortcut to
/// the audit journal. Keyed on the (EntityName, EntityId) pair alone, so it
/// serves master records and documents without any per-entity code; entities
/// without a trail simply show none.
/// </summary>
public class RecordTrailViewModel : ReactiveObject
{
    /// <summary>
    /// The audit journal's EntityName, used to open it through the entity UI registry.
    /// </summary>
    public const string JournalEntityType = "auditjournal";

    private readonly string _entityName;
    private readonly Guid _entityId;

    public RecordTrailViewModel(string entityName, Guid entityId)
    {
        Summary = string.Empty;
        _entityName = entityName;
        _entityId = entityId;

        // The journal button stays disabled until LoadAsync reports a trail, and again after a
        // failed load.
        OpenJournalCommand = ReactiveCommand.CreateFromTask(
            OpenJournalAsync,
            this.WhenAnyValue(vm => vm.HasTrail));
    }

    // Initialised in the constructor so an early binding read never sees null.
    [Reactive]
    public string Summary { get; private set; }

    /// <summary>False until the trail holds at least one stamp - the strip hides on entities without one.</summary>
    [Reactive]
    public bool HasTrail { get; private set; }

    public ReactiveCommand<Unit, Unit> OpenJournalCommand { get; }

    /// <summary>
    /// Loads the stamps. Failure leaves the strip empty rather than blocking the
    /// record form - the trail is informational, never required to use it.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            RecordTrailDto trail = await ApplicationServiceProvider
                .CreatePerCallService<IUserAppService>()
                .GetRecordTrailAsync(_entityName, _entityId.ToString());

            Summary = Describe(trail);
            HasTrail = trail.HasTrail;
        }
        catch (Exception ex)
        {
            AppLog.Warning("Record trail unavailable for {Entity} {Id}: {Message}",
                _entityName, _entityId, ex.Message);
            // Both values are reset, so a failed reload after a successful one doesn't leave the
            // old stamps showing.
            Summary = string.Empty;
            HasTrail = false;
        }
    }

    /// <summary>
    /// <c>"Created by … on …"</c> plus, once the record has a modification stamp,
    /// <c>" · Modified by … on …"</c>. Parts whose stamp is missing are
    /// omitted; the by-user falls back to a "deleted user" wording when the stamp
    /// carries no name.
    /// </summary>
    public static string Describe(RecordTrailDto trail)
    {
        LanguageLocalizer loc = LanguageLocalizer.Instance;
        // At most two parts are added: the creation stamp and the modification stamp.
        var parts = new List<string>(2);
        if (trail.CreatedAt is { } createdAt)
        {
            parts.Add(string.Format(loc["RecordTrailCreatedFormat"],
                BareUser(trail.CreatedBy, loc), createdAt.ToString("dd/MM/yyyy")));
        }

        if (trail.ModifiedAt is { } modifiedAt)
        {
            parts.Add(string.Format(loc["RecordTrailModifiedFormat"],
                BareUser(trail.ModifiedBy, loc), modifiedAt.ToString("dd/MM/yyyy")));
        }

        // No stamps gives an empty string, and a single stamp gives no separator.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Opens the record's journal through the entity UI registry, checking
    /// <c>CanOpen</c> first so nothing happens when no journal UI is registered.
    /// </summary>
    private async Task OpenJournalAsync()
    {
        try
        {
            CytaVex.Modularity.IEntityUi ui = ApplicationServiceProvider.ResolveService<CytaVex.Modularity.IEntityUi>();
            if (!ui.CanOpen(JournalEntityType))
            {
                return; // no journal UI registered this session - the button is then effectively inert
            }

            // The reference carries the journal's entity type together with this record's id; the
            // record's entity name is passed separately.
            await ui.OpenDetailAsync(new CytaVex.Modularity.EntityRef(JournalEntityType, _entityId), _entityName);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Could not open the journal for {Entity} {Id}: {Message}",
                _entityName, _entityId, ex.Message);
        }
    }

    private static string BareUser(string name, LanguageLocalizer loc)
    {
        // Null, empty and whitespace-only names all count as missing.
        return !string.IsNullOrWhiteSpace(name)
            ? name
            : loc["RecordTrailDeletedUser"];
    }
}
