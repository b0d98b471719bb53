using Avalonia.Controls.ApplicationLifetimes;
using CytaVex.Ai;
using CytaVex.Apps.MVVM.Controls.ViewModels;
using CytaVex.Apps.MVVM.Controls.Views;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.Services.Realtime;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Authorization;
using CytaVex.Entities;
using CytaVex.Infrastructure;
using CytaVex.Modularity;
using CytaVex.Print.Documents;
using CytaVex.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace Platform.UI.Example;

/// <summary>The host's part at start: services, sign-in and the realtime bus.</summary>
public static class ExampleServices
{
    public static readonly Guid CompanyId = new("6f1c2a52-3b7e-4d0a-9c1e-5a8b7c6d5e4f");

    public static async Task StartAsync()
    {
        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .Build();
        string userName = configuration["ExampleUser:UserName"], password = configuration["ExampleUser:Password"];

        var services = new ServiceCollection();
        LoggingRegistrar.Register(services);
        services.AddSingleton(configuration);
        services.AddSingleton(new LoginService((new User { Id = 1, TenantId = 1, UserName = userName }, password)));
        services.AddSingleton<IUserAppService, ExampleUserAppService>();
        services.AddSingleton<IEntityUi, ExampleEntityUi>();
        services.AddSingleton<ICompanyDocumentService, ExampleCompanyDocuments>();
        services.AddSingleton<IAiQuickAction, VisitReminderSms>();
        services.AddSingleton<AiQuickActionRegistry>();
        ApplicationServiceProvider.ServiceProvider = services.BuildServiceProvider();

        var login = await LoginHelper.GetLoginResultAsync(ApplicationServiceProvider.ResolveService<LoginService>(), userName, password);
        if (login?.Status != LoginStatus.Successful)
            throw new InvalidOperationException("The example user could not sign in: see ExampleUser in appsettings.json.");
        ApplicationLocalDataProvider.LoginResult = login;
        await LoginHelper.SetUserIntoSessionAsync(login);

        var bus = new SignalRRealtimeBus(configuration, new DatabaseSetupService());
        await bus.StartAsync(login.User.Id, login.User.UserName, CompanyId);
        RealtimeBusAccess.Current = bus;
    }

    public static Task AlertAsync(string message)
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!;
        return new AlertWindow { DataContext = new AlertWindowViewModel(message) }.ShowDialog(desktop.MainWindow!);
    }
}

public sealed record City(string Name);

/// <summary>A sample record: a customer and their next visit, with its record trail.</summary>
public class Customer : ReactiveObject
{
    public const string EntityName = "customer";

    private string _name, _phone;
    private City _city;
    private DateTime? _nextVisit;

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }
    public string Phone { get => _phone; set => this.RaiseAndSetIfChanged(ref _phone, value); }
    public City City { get => _city; set => this.RaiseAndSetIfChanged(ref _city, value); }
    public DateTime? NextVisit { get => _nextVisit; set => this.RaiseAndSetIfChanged(ref _nextVisit, value); }

    public DateTime CreatedAt { get; init; }
    public string CreatedBy { get; init; }
    public DateTime? ModifiedAt { get; set; }
    public string ModifiedBy { get; set; }

    public Customer Copy() => new() { Id = Id, Name = Name, Phone = Phone, City = City, NextVisit = NextVisit };

    public void CopyFrom(Customer other) => (Name, Phone, City, NextVisit) = (other.Name, other.Phone, other.City, other.NextVisit);
}

public static class ExampleData
{
    public static readonly IReadOnlyList<City> Cities =
        new[] { "Lyon", "Marseille", "Nantes", "Lille", "Bordeaux", "Toulouse", "Nice", "Rennes" }.Select(name => new City(name)).ToList();

    public static readonly List<Customer> Customers = Enumerable.Range(0, 30).Select(i => new Customer
    {
        Name = $"{new[] { "Alice", "Bruno", "Chloé", "David", "Emma", "Farid" }[i % 6]} {new[] { "Martin", "Bernard", "Petit", "Durand", "Leroy" }[i / 6]}",
        Phone = $"+33 6 12 34 56 {i:00}",
        City = Cities[i % Cities.Count],
        NextVisit = DateTime.Today.AddDays(3 + i),
        CreatedAt = DateTime.Today.AddDays(-90 + i),
        CreatedBy = "admin",
    }).ToList();

    public static Customer? Find(Guid id) => Customers.FirstOrDefault(customer => customer.Id == id);
}

public class ExampleUserAppService : IUserAppService
{
    public Task<RecordTrailDto> GetRecordTrailAsync(string entityName, string id)
    {
        var customer = ExampleData.Find(Guid.Parse(id));
        return Task.FromResult(customer is null ? new RecordTrailDto() : new RecordTrailDto
        {
            CreatedAt = customer.CreatedAt,
            CreatedBy = customer.CreatedBy,
            ModifiedAt = customer.ModifiedAt,
            ModifiedBy = customer.ModifiedBy,
        });
    }
}

public class ExampleEntityUi : IEntityUi
{
    public bool CanOpen(string entityType) => entityType == RecordTrailViewModel.JournalEntityType;

    public Task OpenDetailAsync(EntityRef entity, string context)
        => ExampleServices.AlertAsync($"The audit journal of {context} {entity.Id} opens here.");
}

public class ExampleCompanyDocuments : ICompanyDocumentService
{
    public Task<IReadOnlyList<CompanyDocumentRow>> ForSubjectAsync(string subjectKey)
        => Task.FromResult<IReadOnlyList<CompanyDocumentRow>>(
            [new("licence", "Trade licence"), new("insurance", "Insurance certificate")]);
}

/// <summary>The example's own SMS action: a visit reminder composed from the record, no language model.</summary>
public class VisitReminderSms : IAiQuickAction
{
    public string TitleKey => "Visit reminder (SMS)";
    public AiActionChannel Channel => AiActionChannel.Sms;
    public string EntityType => Customer.EntityName;

    public Task<AiQuickActionResult> RunAsync(Guid entityId)
    {
        var customer = ExampleData.Find(entityId) ?? throw new InvalidOperationException("No such customer.");
        var visit = customer.NextVisit?.ToString("d") ?? "-";
        return Task.FromResult(new AiQuickActionResult(true,
            $"Hello {customer.Name}, this is a reminder of your visit on {visit}. Reply to this message to move it.",
            new Dictionary<string, string> { ["Name"] = customer.Name, ["Next visit"] = visit }));
    }
}
