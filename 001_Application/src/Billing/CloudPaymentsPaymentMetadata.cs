/*
 * Builds the payment metadata JSON, writing the plan and billing period as their integer enum
 * values under subPlan and subPeriod.
 */
using System.Text.Json;
using Domain;

namespace Application.Billing;

/// <summary>
/// JSON-метаданные платежа CloudPayments.
/// </summary>
public static class CloudPaymentsPaymentMetadata
{
    public static string BuildJson(PlanType planType, BillingPeriod billingPeriod) =>
        JsonSerializer.Serialize(new { subPlan = (int)planType, subPeriod = (int)billingPeriod });
}
