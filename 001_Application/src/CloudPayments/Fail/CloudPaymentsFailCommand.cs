/*
 * MediatR request that wraps a failed-payment notification input for its handler.
 */
using MediatR;

namespace Application.CloudPayments.Fail;

public record CloudPaymentsFailCommand(CloudPaymentsFailInput Input) : IRequest<CloudPaymentsFailResult>;
