using System;

namespace CytaVex.Apps.MVVM.Controls.Ai
{
    /// <summary>A supplier on file, as far as matching a printed document needs it.</summary>
    public readonly record struct SupplierFiche(Guid Id, string Name, string TaxId);
}
