// Stand-in for the ReactiveUI.Fody package, which the registry does not serve: the attribute
// that marks an auto-property of a ReactiveObject for the in-solution weaver (stubs/ReactiveUI.Fody).
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>Marks an auto-property whose setter the weaver rewrites to raise-and-set.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
