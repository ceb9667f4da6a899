using Application.Abstractions;
using Application.Billing;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Stubs.CloudPayments;

namespace Api.Web;

/// <summary>
/// The server's browser, payment and admin parts: the hand-off from the desktop, the account
/// pages, the help page, CloudPayments' notifications and the admin pages.
/// </summary>
public static class WebParts
{
    /// <summary>
    /// Browser pages authenticate with the cookie that the hand-off writes, not with the desktop's
    /// bearer token.
    /// </summary>
    internal static readonly IAuthorizeData SignedInBrowser =
        new AuthorizeAttribute { AuthenticationSchemes = CookieAuthenticationDefaults.AuthenticationScheme };

    public static IServiceCollection AddWebParts(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<AdminOptions>(configuration.GetSection(AdminOptions.SectionName));
        services.AddSingleton<ICloudPaymentsHmacValidator, CloudPaymentsHmacValidator>();
        services.AddScoped<ICloudPaymentsSubscriptionsClient, CloudPaymentsSubscriptionsStub>();
        return services;
    }

    public static IEndpointRouteBuilder MapWebParts(this IEndpointRouteBuilder app)
    {
        AccountPages.Map(app);
        HelpPage.Map(app);
        CloudPaymentsNotifications.Map(app);
        AdminPages.Map(app);
        return app;
    }
}
