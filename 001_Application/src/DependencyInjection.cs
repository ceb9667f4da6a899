/*
 * Registers the application layer in the dependency injection container and returns the same
 * collection so the call can be chained. The three billing and checkout services are scoped, so
 * each scope gets its own instance.
 */
using Application.Billing;
using Application.TransformText;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // MediatR handlers and FluentValidation validators are found by scanning the assembly that
        // holds TransformTextCommand, so new ones there are picked up without editing this method.
        services.AddMediatR(cfg => { cfg.RegisterServicesFromAssembly(typeof(TransformTextCommand).Assembly); });
        services.AddValidatorsFromAssembly(typeof(TransformTextCommand).Assembly);
        services.AddScoped<SubscriptionBillingService>();
        services.AddScoped<SubscriptionCancelService>();
        services.AddScoped<CloudPaymentsCheckoutService>();
        return services;
    }
}
