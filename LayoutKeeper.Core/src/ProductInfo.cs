namespace LayoutKeeper.Core;

/// <summary>Facts about the product as sold.</summary>
public static class ProductInfo
{
    /// <summary>
    /// The Polar benefits a licence key must grant, as GUID text; empty checks no benefit. None are
    /// configured here, like the product id they go with.
    /// </summary>
    public static readonly IReadOnlyList<string> PolarBenefitIds = [];

    /// <summary>The product's website, whose api/ takes problem reports, reviews and emailed passcode codes.</summary>
    public static readonly Uri Website = new(Environment.GetEnvironmentVariable("LAYOUTKEEPER_WEBSITE") ?? "https://vendor.example/");
}
