using System;
using CytaVex.Apps.MVVM.Services.Localization;

namespace CytaVex.Apps.MVVM.Controls.ViewModels;

/// <summary>
/// One entry of an "In" scope combo: <b>everything</b> (<see cref="IsAny"/>), a <b>project's own listings</b>
/// (<see cref="IsListings"/>), or one project (<see cref="ProjectId"/>).
/// </summary>
public sealed class ScopeOption
{
    /// <summary>
    /// Exactly one of the three kinds is set by each factory, and the private init keeps other code
    /// from creating mixed entries.
    /// </summary>
    public static ScopeOption Any() => new() { IsAny = true };
    public static ScopeOption OwnListings() => new() { IsListings = true };
    public static ScopeOption ForProject(Guid id, string name) => new() { ProjectId = id, ProjectName = name };

    public bool IsAny { get; private init; }
    public bool IsListings { get; private init; }
    public Guid? ProjectId { get; private init; }
    private string? ProjectName { get; init; }

    /// <summary>
    /// Any wins over Listings, which wins over a project name; a project option without a name
    /// shows an empty label.
    /// </summary>
    public string Label => IsAny ? LanguageLocalizer.Instance["AnyProject"]
        : IsListings ? LanguageLocalizer.Instance["Listings"]
        : ProjectName ?? string.Empty;
}
