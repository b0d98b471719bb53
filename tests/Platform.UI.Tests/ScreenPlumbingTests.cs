/*
 * Exercises the view-model and service bases that screens build on: paging over a list of numbers,
 * and the page size kept in the shared settings and read again by a fresh copy of the library. It
 * also covers lazy loading shown by LazyLoadingPanel, load errors, sliding panels and a per-key
 * debouncer. Small private subclasses act as screens; each starts its load from its constructor
 * through BeginLoading and counts its loads. Tests that change the shared settings or the
 * sliding-content singleton put them back, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Controls;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.ViewModels;
using Xunit;

namespace Platform.UI.Tests;

/// <summary>The bases every screen stands on: paging, the saved page size, lazy loading, sliding panels.</summary>
public class ScreenPlumbingTests
{
    /// <summary>A list of numbered rows, as a host's list screen pages through its search results.</summary>
    public sealed class NumberList : PagedListViewModelBase
    {
        public List<int> Rows { get; set; } = Enumerable.Range(0, 30).ToList();

        public List<int> Page { get; private set; } = new();

        public int Loads { get; private set; }

        public NumberList() => BeginLoading();

        /// <summary>
        /// Serves one page from Rows using the base's skip count and page size. It then reports the
        /// total row count and this page's row count, from which the base derives pages, texts and
        /// navigation.
        /// </summary>
        protected override Task LoadPageAsync()
        {
            Loads++;
            Page = Rows.Skip(PageSkipCount).Take(PageSize).ToList();
            UpdatePagingTotals(Rows.Count, Page.Count);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The default page size is written to the shared settings first, because a new list takes its
    /// initial size from there.
    /// </summary>
    private static NumberList NewList(int savedPageSize)
    {
        AppSettingsManager.Instance.Settings.DefaultPageSize = savedPageSize;
        return new NumberList();
    }

    [AvaloniaFact]
    public async Task A_list_pages_through_its_rows_and_steps_back_when_its_page_empties()
    {
        var list = NewList(12);
        Assert.True(list.IsLoaded);
        // 30 rows at 12 per page make three pages, of 12, 12 and 6 rows.
        Assert.Equal(3, list.TotalPages);
        Assert.Equal(Enumerable.Range(0, 12), list.Page);
        Assert.False(list.CanGoToPreviousPage);

        await list.NextPageCommand.Execute();
        await list.NextPageCommand.Execute();
        Assert.Equal(3, list.CurrentPage);
        Assert.Equal(Enumerable.Range(24, 6), list.Page);
        Assert.Equal("3 of 3", list.PaginationText);
        Assert.Equal("Showing 6 of 30", list.TotalItems);
        Assert.False(list.CanGoToNextPage);
        // Next on the last page leaves the current page unchanged.
        await list.NextPageCommand.Execute();
        Assert.Equal(3, list.CurrentPage);

        await list.PreviousPageCommand.Execute();
        Assert.Equal(Enumerable.Range(12, 12), list.Page);

        // The rows shrank under the last page: the list falls back to the last page that has rows.
        await list.NextPageCommand.Execute();
        // 20 rows at 12 per page leave only two pages, of 12 and 8 rows.
        list.Rows = list.Rows.Take(20).ToList();
        await list.PreviousPageCommand.Execute();
        await list.NextPageCommand.Execute();
        Assert.Equal(2, list.CurrentPage);
        Assert.Equal(Enumerable.Range(12, 8), list.Page);
    }

    [AvaloniaFact]
    public void A_picked_page_size_becomes_every_lists_default_also_after_a_restart()
    {
        var first = NewList(12);
        first.SelectedPageSize = 25;

        // A newly built manager reads the settings again, so this shows that the pick was saved
        // and not only held in memory.
        Assert.Equal(25, new AppSettingsManager().Settings.DefaultPageSize);
        var second = new NumberList();
        Assert.Equal(25, second.SelectedPageSize);
        // 30 rows at 25 per page give pages of 25 and 5.
        Assert.Equal(2, second.TotalPages);

        // A saved size that is not one of the list's options is ignored.
        Assert.Equal(12, NewList(13).SelectedPageSize);
        // Restores the default of 12 and saves it, so later tests and the settings file start from
        // it.
        AppSettingsManager.Instance.Settings.DefaultPageSize = 12;
        AppSettingsManager.Instance.SaveSettings();
    }

    [Fact]
    public void A_restarted_program_starts_from_the_saved_settings()
    {
        // A settings folder of its own, and the library loaded anew as a restarted program loads it.
        var home = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, "CytaVex"));
        File.WriteAllText(Path.Combine(home, "CytaVex", "settings.json"), "{\"DefaultPageSize\": 50}");
        var userHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // On Unix, .NET resolves the per-user application data folder from XDG_CONFIG_HOME, so
        // this points the settings lookup at the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            // A separate collectible load context loads a second copy of the assembly. Its static
            // Instance is created anew and so reads the file, unlike the copy already loaded in
            // this process.
            var restarted = new AssemblyLoadContext("restart", isCollectible: true)
                .LoadFromAssemblyPath(typeof(AppSettingsManager).Assembly.Location);
            // dynamic is needed because the type from the other load context is not the type this
            // test compiles against.
            dynamic instance = restarted.GetType(typeof(AppSettingsManager).FullName!)!.GetProperty("Instance")!.GetValue(null)!;
            Assert.Equal(50, (int)instance.Settings.DefaultPageSize);
        }
        finally
        {
            // Restores the previous value; if the variable was unset, setting it to null removes
            // it again.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userHome);
        }
    }

    private sealed class SlowScreen : LazyLoadedViewModelBase
    {
        /// <summary>
        /// Loading stays pending until the test completes this source, so the in-between state can
        /// be checked.
        /// </summary>
        public readonly TaskCompletionSource Finish = new();

        public int Loads { get; private set; }

        public SlowScreen() => BeginLoading();

        protected override async Task OnLoadAsync()
        {
            Loads++;
            await Finish.Task;
        }
    }

    [AvaloniaFact]
    public void A_lazy_screen_loads_once_and_its_panel_shows_it_loaded()
    {
        var screen = new SlowScreen();
        var content = new Border { DataContext = screen };
        var panel = new LazyLoadingPanel { Content = content };
        var window = new Window { Content = panel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The placeholder is the only TextBlock in the panel, since the content is an empty
        // Border.
        var placeholder = panel.GetVisualDescendants().OfType<TextBlock>().Single();
        Assert.DoesNotContain(":loaded", panel.Classes);
        Assert.Equal("Loading…", placeholder.Text);
        Assert.True(placeholder.IsEffectivelyVisible);
        Assert.False(content.IsEffectivelyVisible);

        screen.Finish.SetResult();
        Dispatcher.UIThread.RunJobs();
        Assert.True(screen.IsLoaded);
        Assert.Contains(":loaded", panel.Classes);
        Assert.False(placeholder.IsEffectivelyVisible);
        Assert.True(content.IsEffectivelyVisible);
        Assert.Equal(1, screen.Loads);

        // Only the current model of the current child counts: an earlier model that finishes
        // later, or the replaced child's new model, leaves the state alone.
        var earlier = new SlowScreen();
        content.DataContext = earlier;
        content.DataContext = new SlowScreen();
        earlier.Finish.SetResult();
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(":loaded", panel.Classes);

        // A new child whose model has already loaded shows as loaded at once.
        panel.Content = new Border { DataContext = screen };
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(":loaded", panel.Classes);
        // The old Border is no longer the panel's child, so giving it a new, unloaded model does
        // not clear the state.
        content.DataContext = new SlowScreen();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(":loaded", panel.Classes);
        window.Close();
    }

    private sealed class FailingScreen : LazyLoadedViewModelBase
    {
        public FailingScreen() => BeginLoading();

        /// <summary>
        /// Throws before any task is returned, so the base has to handle a synchronous throw as
        /// well as a faulted task.
        /// </summary>
        protected override Task OnLoadAsync() => throw new InvalidOperationException("Database offline");
    }

    [AvaloniaFact]
    public void A_failing_first_load_is_shown_on_the_screen_not_thrown()
    {
        var screen = new FailingScreen();
        // Asserted without pumping the dispatcher, so the failure is recorded while the
        // constructor runs.
        Assert.True(screen.IsLoaded);
        Assert.Equal("Database offline", screen.LoadErrorText);
    }

    [AvaloniaFact]
    public async Task Sliding_content_opens_and_closes_by_instance_and_by_type()
    {
        var sliding = SlidingContentService.Instance;
        var first = new SlowScreen();
        var second = new NumberList();

        var firstClosed = sliding.OpenSlidingContentAsync(first, false, false, true, true);
        await sliding.OpenSlidingContentAsync(second, true, true, false, false);
        Assert.Equal(new object[] { first, second }, sliding.Contents.Select(content => content.ContentVm));
        Assert.True(sliding.Contents[1].IsHorizontallyStretched);
        // This task completes only once the first panel is closed, as the next asserts show.
        Assert.False(firstClosed.IsCompleted);

        sliding.CloseSlidingContent(first);
        Assert.True(firstClosed.IsCompleted);
        sliding.CloseSlidingContent<NumberList>();
        Assert.Empty(sliding.Contents);

        // Without keeping what is open, a new panel replaces it.
        await sliding.OpenSlidingContentAsync(first, false, false, true, false);
        await sliding.OpenSlidingContentAsync(second, false, false, true, false);
        Assert.Same(second, Assert.Single(sliding.Contents).ContentVm);
        // Leaves the shared singleton with no open panels for other tests.
        sliding.CloseSlidingContent(second);
    }

    [Fact]
    public async Task A_burst_of_triggers_runs_once_per_key()
    {
        // Four triggers fall inside one 50 ms window: three for "a" and one for "b".
        var debouncer = new KeyedDebouncer<string>(TimeSpan.FromMilliseconds(50));
        var runs = new List<string>();
        foreach (var key in new[] { "a", "a", "b", "a" })
            debouncer.Trigger(key, k => { lock (runs) runs.Add(k); return Task.CompletedTask; });

        await Task.Delay(300);
        // Sorted, because the order in which the two keys run is not fixed.
        Assert.Equal(new[] { "a", "b" }, runs.OrderBy(k => k));
    }
}
