using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CytaVex.Apps.MVVM.Models;

namespace CytaVex.Apps.MVVM.Services.Data;

/// <summary>
/// The panels that slide in over the window. A host view shows <see cref="Contents"/>, each
/// item's view found from its ContentVm, stretched or not, closed by a double tap outside it when
/// the item says so.
/// </summary>
public class SlidingContentService
{
    public static SlidingContentService Instance { get; } = new();

    private readonly Dictionary<SlidingContent, TaskCompletionSource> _closings = new();

    /// <summary>What is open, the newest last.</summary>
    public ObservableCollection<SlidingContent> Contents { get; } = new();

    /// <summary>
    /// Opens <paramref name="contentVm"/>. Unless <paramref name="keepOpenContent"/>, what is open
    /// closes first, so the new panel replaces it. With <paramref name="waitUntilClosed"/> the task
    /// completes once this panel closes, otherwise at once.
    /// </summary>
    public Task OpenSlidingContentAsync(object contentVm, bool isHorizontallyStretched, bool keepOpenContent,
        bool isCloseWithDoubleTabOfOutsideContent, bool waitUntilClosed)
    {
        if (!keepOpenContent)
            Close(_ => true);

        var content = new SlidingContent
        {
            ContentVm = contentVm,
            IsHorizontallyStretched = isHorizontallyStretched,
            IsCloseWithDoubleTabOfOutsideContent = isCloseWithDoubleTabOfOutsideContent,
        };
        var closing = new TaskCompletionSource();
        _closings[content] = closing;
        Contents.Add(content);
        return waitUntilClosed ? closing.Task : Task.CompletedTask;
    }

    /// <summary>Closes every open panel whose view model is a <typeparamref name="T"/>.</summary>
    public void CloseSlidingContent<T>() => Close(content => content.ContentVm is T);

    /// <summary>Closes the panel of that view model instance.</summary>
    public void CloseSlidingContent(object contentVm) => Close(content => ReferenceEquals(content.ContentVm, contentVm));

    private void Close(Func<SlidingContent, bool> which)
    {
        foreach (var content in Contents.Where(which).ToList())
        {
            Contents.Remove(content);
            if (_closings.Remove(content, out var closing))
                closing.TrySetResult();
        }
    }
}
