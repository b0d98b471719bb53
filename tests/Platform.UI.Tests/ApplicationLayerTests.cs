/*
 * Tests the record trail view, password-guarded confirmation, inline markup parsing, and how the
 * realtime hub address follows the database host. Fakes for the user service and entity screens
 * are registered through TestApp.UseServices, which replaces the process-wide provider the library
 * reads from. Views are shown in headless windows so the tests can read rendered text blocks and
 * run button commands directly, pumping the dispatcher where the work is asynchronous. The markup
 * and hub tests need no services and work on a bare TextBlock and a parsed connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CytaVex.Apps.MVVM.Controls;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Authorization;
using CytaVex.Entities;
using CytaVex.Infrastructure;
using CytaVex.Modularity;
using CytaVex.Realtime;
using CytaVex.Users;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Platform.UI.Tests;

/// <summary>Record trail, sensitive confirmation, inline markup and where the hub lives.</summary>
public class ApplicationLayerTests
{
    /// <summary>
    /// Returns the same trail whatever entity name and id are asked for.
    /// </summary>
    private sealed class Trails(RecordTrailDto trail) : IUserAppService
    {
        public Task<RecordTrailDto> GetRecordTrailAsync(string entityName, string id) => Task.FromResult(trail);
    }

    private sealed class Screens : IEntityUi
    {
        public List<(EntityRef Entity, string Context)> Opened { get; } = new();

        /// <summary>
        /// Only the journal type can be opened, which is the entity the trail's button targets.
        /// </summary>
        public bool CanOpen(string entityType) => entityType == RecordTrailViewModel.JournalEntityType;

        public Task OpenDetailAsync(EntityRef entity, string context)
        {
            Opened.Add((entity, context));
            return Task.CompletedTask;
        }
    }

    [AvaloniaFact]
    public async Task A_record_trail_reads_both_stamps_and_opens_the_journal()
    {
        var screens = new Screens();
        TestApp.UseServices(services => services
            .AddSingleton<IUserAppService>(new Trails(new RecordTrailDto
            {
                CreatedAt = new DateTime(2026, 2, 3), CreatedBy = "ann",
                ModifiedAt = new DateTime(2026, 2, 4), ModifiedBy = " ",
            }))
            .AddSingleton<IEntityUi>(screens));
        var id = Guid.NewGuid();
        var trail = new RecordTrailViewModel("client", id);
        await trail.LoadAsync();

        var window = new Window { Content = new RecordTrail { Trail = trail } };
        window.Show();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text).ToList();
        // Both stamps sit on one line, joined by a middle dot, with day/month/year dates.
        Assert.Contains("Created by ann on 03/02/2026 · Modified by a deleted user on 04/02/2026", texts);

        // The trail shows exactly one button; running its command and pumping jobs opens the
        // journal entry for the record's id, with the record's own entity type as context.
        window.GetVisualDescendants().OfType<Button>().Single().Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((new EntityRef(RecordTrailViewModel.JournalEntityType, id), "client"), Assert.Single(screens.Opened));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_sensitive_confirmation_asks_the_signed_in_users_password()
    {
        var user = new User { Id = 7, UserName = "ann" };
        // The service and the stored login use the same user and password, so the confirmation
        // checks against the signed-in user.
        TestApp.UseServices(services => services.AddSingleton(new LoginService((user, "s3cret"))));
        ApplicationLocalDataProvider.LoginResult =
            await LoginHelper.GetLoginResultAsync(new LoginService((user, "s3cret")), "ann", "s3cret");
        var confirmed = 0;
        var confirmation = new ConfirmationViewModel(() => { confirmed++; return Task.CompletedTask; },
            "Delete the record?", ConfirmationNature.Sensitive);
        var window = new ConfirmationWindow { DataContext = confirmation };
        window.Show();

        confirmation.Password = "";
        // Validation runs as the property is set: an empty password reports its error before any
        // confirm.
        Assert.Equal(["Password is required"], confirmation.GetErrors(nameof(confirmation.Password)).Cast<string>());
        confirmation.Password = "wrong";
        await confirmation.ConfirmCommand.Execute(window);
        Assert.Equal(["The password is incorrect"], confirmation.GetErrors(nameof(confirmation.Password)).Cast<string>());
        // A wrong password sets an error, skips the callback, and leaves the window open.
        Assert.True(window.IsVisible);

        confirmation.Password = "s3cret";
        // Setting the correct password clears the earlier error at once.
        Assert.Empty(confirmation.GetErrors(nameof(confirmation.Password)));
        await confirmation.ConfirmCommand.Execute(window);
        Assert.Equal(1, confirmed);
        Assert.True(confirmation.IsConfirmed);
        // Confirming runs the callback exactly once, marks the view model confirmed and closes the
        // window.
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Inline_markup_shows_bold_italic_and_named_token_chips()
    {
        var block = new TextBlock();
        InlineMarkup.SetNames(block, new Dictionary<string, string> { ["client.name"] = "Client name" });
        // Asterisks make bold spans and underscores italic ones, and {{key}} becomes a chip
        // showing the mapped name, or the key itself when no name is mapped. The lone asterisk in
        // " * 2" has no partner and stays literal text.
        InlineMarkup.SetText(block, "Dear *{{client.name}}*, _thank {{unknown}}_ * 2");

        var inlines = block.Inlines!.ToList();
        Assert.Equal("Dear ", Assert.IsType<Run>(inlines[0]).Text);
        var bold = Assert.IsType<Span>(inlines[1]);
        Assert.Equal(FontWeight.SemiBold, bold.FontWeight);
        Assert.Equal("Client name", ChipText(bold.Inlines.Single()));
        var italic = Assert.IsType<Span>(inlines[3]);
        Assert.Equal(FontStyle.Italic, italic.FontStyle);
        Assert.Equal("thank ", Assert.IsType<Run>(italic.Inlines[0]).Text);
        Assert.Equal("unknown", ChipText(italic.Inlines[1]));
        Assert.Equal(" * 2", Assert.IsType<Run>(inlines[4]).Text);

        // Null text clears every inline instead of leaving the previous ones.
        InlineMarkup.SetText(block, null);
        Assert.Empty(block.Inlines!);
    }

    /// <summary>
    /// A chip is an InlineUIContainer holding a Border that wraps a TextBlock; this digs out its
    /// text.
    /// </summary>
    private static string ChipText(Inline inline)
        => ((TextBlock)((Border)Assert.IsType<InlineUIContainer>(inline).Child).Child!).Text!;

    /// <summary>
    /// Host= and Server= forms both yield the host; the SQL port after the comma is dropped and the
    /// hub uses the given port with a /realtime path. Without a host, or without a connection
    /// string, there is no hub address.
    /// </summary>
    [Theory]
    [InlineData("Host=db.local;Database=x", "http://db.local:5601/realtime")]
    [InlineData("Server=db.local,1433;Database=x", "http://db.local:5601/realtime")]
    [InlineData("Database=x", null)]
    [InlineData(null, null)]
    public void The_hub_lives_on_the_database_host(string? connectionString, string? hub)
    {
        var host = new DatabaseSetupService().Parse(connectionString).Host;
        Assert.Equal(hub, RealtimeEndpoint.Resolve(host, 5601)?.ToString());
    }
}
