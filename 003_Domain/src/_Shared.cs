/*
 * Enums shared by the plan, subscription and payment entities.
 */
namespace Domain;

/// <summary>
/// Declaration order sets the values: Trial is 0 and Free is 4.
/// </summary>
public enum PlanType {
    Trial,
    Start,
    Standard,
    Pro,
    Free,
}

public enum BillingPeriod {
    Monthly,
    Yearly,
}

public enum PaymentProvider {
    CloudPayments,
    Stripe,
}

public enum PaymentStatus {
    Pending,
    Paid,
    Failed,
    Refunded,
    Canceled,
}
