using System.Net;
using System.Net.Mail;
using Application;
using Application.Abstractions;

namespace Api.Services;

/// <summary>
/// Sends mail over SMTP from the "Email" settings section. When Email:PickupDirectory is set (the
/// development settings), each message is written there as an .eml file instead.
/// </summary>
public sealed class EmailService(IConfiguration configuration, IHostEnvironment environment) : IEmailService
{
    public Task SendPinCodeAsync(string email, string pinCode) =>
        SendAsync(email, $"Пин-код для входа в {BrandInfo.ProductName}",
            $"Ваш пин-код для входа в {BrandInfo.ProductName}: {pinCode}\n\n" +
            "Он действует 15 минут. Если вы не запрашивали вход, просто удалите это письмо.",
            isHtml: false);

    public Task SendTestEmailAsync(string to, string subject, string htmlBody) =>
        SendAsync(to, subject, htmlBody, isHtml: true);

    private async Task SendAsync(string to, string subject, string body, bool isHtml)
    {
        var section = configuration.GetSection("Email");
        using var message = new MailMessage(section["From"] ?? "no-reply@localhost", to, subject, body)
        {
            IsBodyHtml = isHtml,
        };
        using var client = new SmtpClient();
        var pickup = section["PickupDirectory"];
        if (!string.IsNullOrWhiteSpace(pickup))
        {
            var directory = Path.GetFullPath(pickup, environment.ContentRootPath);
            Directory.CreateDirectory(directory);
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = directory;
        }
        else
        {
            client.Host = section["Host"] ?? "localhost";
            client.Port = section.GetValue("Port", 25);
            client.EnableSsl = section.GetValue("EnableSsl", false);
            if (!string.IsNullOrEmpty(section["UserName"]))
            {
                client.Credentials = new NetworkCredential(section["UserName"], section["Password"]);
            }
        }

        await client.SendMailAsync(message);
    }
}
