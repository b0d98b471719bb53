using System;
using CytaVex.Entities;

namespace CytaVex.Apps.MVVM.ViewModels.Interfaces;

/// <summary>
/// Identity and name of a supplier that was just created by the inline
/// supplier-creation flow, so the caller can pre-select it without re-querying.
/// </summary>
public sealed record CreatedSupplier(Guid Id, string Name);
