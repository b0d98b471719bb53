using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;

namespace CytaVex.Ai;

/// <summary>The quick actions the host registers, found by the entity type they target.</summary>
public class AiQuickActionRegistry(IEnumerable<IAiQuickAction> actions)
{
    private readonly IReadOnlyList<IAiQuickAction> _actions = actions.ToList();

    public IReadOnlyList<IAiQuickAction> For(string entityType)
        => _actions.Where(action => string.Equals(action.EntityType, entityType, StringComparison.Ordinal)).ToList();

    /// <summary>Runs the action for the entity; a failure comes back as a failed result, never a throw.</summary>
    public async Task<AiQuickActionResult> RunAsync(IAiQuickAction action, Guid entityId)
    {
        try
        {
            return await action.RunAsync(entityId);
        }
        catch (Exception ex)
        {
            AppLog.Warning(ex, "AI action {Action} failed for {Entity}.", action.TitleKey, entityId);
            return new AiQuickActionResult(false, LanguageLocalizer.Instance["AiActionFailed"],
                new Dictionary<string, string>());
        }
    }
}
