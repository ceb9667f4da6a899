using MediatR;

namespace Application.CloudPayments.Pay;

/// <summary>
/// The Pay notice fields, wrapped for dispatch through MediatR.
/// </summary>
public record CloudPaymentsPayCommand(CloudPaymentsPayInput Input) : IRequest<CloudPaymentsPayResult>;
