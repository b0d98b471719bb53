using Avalonia.Headless.XUnit;
using CytaVex.Apps.MVVM.Controls;
using Xunit;

namespace Platform.UI.Tests;

public class SmokeTests
{
    [AvaloniaFact]
    public void Builds()
    {
        Assert.NotNull(new ListViewToggle());
    }
}
