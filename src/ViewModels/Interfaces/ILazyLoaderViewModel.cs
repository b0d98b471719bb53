using System;

namespace CytaVex.Apps.MVVM.ViewModels.Interfaces;

/// <summary>A screen that loads after it opens; LazyLoadingPanel shows its placeholder until IsLoaded.</summary>
public interface ILazyLoaderViewModel
{
    bool IsLoaded { get; }

    /// <summary>Raised whenever IsLoaded is set, loaded or not.</summary>
    event EventHandler LoadedEvent;
}
