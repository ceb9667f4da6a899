/*
 * Sends email: a PIN code to one address, or an HTML test message.
 */
namespace Application.Abstractions;

public interface IEmailService
{
    Task SendPinCodeAsync(string email, string pinCode);
    Task SendTestEmailAsync(string to, string subject, string htmlBody);
}
