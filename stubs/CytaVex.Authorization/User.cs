// Part of the sign-in service stand-in: the user a login result carries.
namespace CytaVex.Entities;

public class User
{
    public int? TenantId { get; set; }

    public long Id { get; set; }

    public string UserName { get; set; } = string.Empty;
}
