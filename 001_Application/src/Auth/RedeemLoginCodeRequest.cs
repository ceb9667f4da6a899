/*
 * MediatR request carrying the raw login code for RedeemLoginCodeHandler to redeem.
 */
using MediatR;

namespace Application.Auth;

public sealed class RedeemLoginCodeRequest : IRequest<RedeemLoginCodeResponse>
{
    public string Code { get; set; } = string.Empty;
}
