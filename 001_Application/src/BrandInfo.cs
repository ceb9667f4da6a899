namespace Application;

/// <summary>
/// Product name shown to users.
/// </summary>
public static class BrandInfo
{
    /// <summary>
    /// Changing this value changes the product name every user sees.
    /// </summary>
    public const string ProductName = "SayPlus";
}
