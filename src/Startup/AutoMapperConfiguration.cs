using MapsterMapper;

namespace CytaVex.Apps.MVVM.Startup;

/// <summary>
/// Static and settable; reads return null until something assigns it.
/// </summary>
public static class AutoMapperConfiguration
{
    /// <summary>
    /// The application-wide mapper shared by the ViewModels.
    /// </summary>
    public static IMapper ObjectMapper { get; set; }
}
