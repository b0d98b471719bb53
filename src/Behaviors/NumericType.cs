namespace CytaVex.Apps.MVVM.Behaviors;

/// <summary>What a numeric field accepts. Every member after Integer allows a decimal separator.</summary>
public enum NumericType
{
    Integer,
    Double,
}
