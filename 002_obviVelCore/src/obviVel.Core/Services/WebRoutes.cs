namespace obviVel.Core.Services;

/// <summary>Pages of the obviVel web site, under <see cref="IApiSettings.WebBaseUrl"/>.</summary>
public static class WebRoutes
{
    public static string CreditPurchaseUrl(IApiSettings settings) => settings.WebBaseUrl.TrimEnd('/') + "/credits";
}
