namespace CytaVex.Apps.MVVM.Controls;

/// <summary>The ways a list screen can show its rows.</summary>
public enum ListViewMode
{
    List,
    Cards,
    Plan,
    Timeline,
}
