using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace CytaVex.Users
{
    /// <summary>The host's user services, as the record trail needs them.</summary>
    public interface IUserAppService
    {
        Task<RecordTrailDto> GetRecordTrailAsync(string entityName, string id);
    }

    /// <summary>Who created and last modified a record, and when.</summary>
    public class RecordTrailDto
    {
        public DateTime? CreatedAt { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? ModifiedAt { get; set; }

        public string ModifiedBy { get; set; }

        /// <summary>True once the trail holds at least one stamp.</summary>
        public bool HasTrail => CreatedAt.HasValue || ModifiedAt.HasValue;
    }
}

namespace CytaVex.Modularity
{
    /// <summary>The host's registry of screens that open an entity.</summary>
    public interface IEntityUi
    {
        bool CanOpen(string entityType);

        Task OpenDetailAsync(EntityRef entity, string context);
    }

    public sealed record EntityRef(string EntityType, Guid Id);
}

namespace CytaVex.Print.Documents
{
    /// <summary>The host's company documents (licences, certificates...) that can be printed for a subject.</summary>
    public interface ICompanyDocumentService
    {
        Task<IReadOnlyList<CompanyDocumentRow>> ForSubjectAsync(string subjectKey);
    }

    public sealed record CompanyDocumentRow(string Key, string Name);
}

namespace CytaVex.Company
{
    /// <summary>The active agency's currency format. The host sets it; until then it follows the current culture.</summary>
    public sealed record CurrencyFormat(string Symbol)
    {
        private static CurrencyFormat _current;

        public static CurrencyFormat Current
        {
            get => _current ?? new CurrencyFormat(CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol);
            set => _current = value;
        }
    }
}

namespace CytaVex.Domain
{
    /// <summary>The signed-in user of this process.</summary>
    public static class AppSession
    {
        public static int? TenantId { get; set; }

        public static long? UserId { get; set; }

        public static CytaVex.Entities.User CurrentUser { get; set; }
    }
}
