/*
 * Describes an attached file by id, path and a display name that raises change notifications.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;

namespace CytaVex.Apps.MVVM.Models;

public class AttachedFileModel : ReactiveObject
{
    public Guid Id { get; set; }

    [Reactive] public string Name { get; set; }
    public string AbsolutePath { get; set; }
}
