using System.Text.Json.Serialization;
using Api.Endpoints;
using Api.Services;
using Api.Web;
using Application;
using Application.Abstractions;
using Application.Billing;
using Data;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Stubs.Server;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddApplication();
// Settings are read when the services are built, so a test host can replace them.
builder.Services.AddDbContext<SayPlusDbContext>((services, options) =>
    options.UseNpgsql(services.GetRequiredService<IConfiguration>().GetConnectionString("Default")));

// Lockout agrees with ValidatePinCodeHandler: five wrong PINs lock the account for 15 minutes.
builder.Services.AddIdentityCore<AppUser>(options =>
    {
        options.Lockout.MaxFailedAccessAttempts = 5;
        options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
    })
    .AddEntityFrameworkStores<SayPlusDbContext>();

// The API takes bearer tokens; the "Cookies" scheme serves the browser pages.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer()
    .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme);
builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<IConfiguration>((options, configuration) =>
    {
        options.MapInboundClaims = false;
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = configuration["Jwt:Issuer"],
            ValidAudience = configuration["Jwt:Audience"],
            IssuerSigningKey = JwtService.GetSigningKey(configuration),
        };
    });
builder.Services.AddAuthorization();

builder.Services.Configure<CloudPaymentsOptions>(builder.Configuration.GetSection(CloudPaymentsOptions.SectionName));
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentUserService, CurrentUserService>();
builder.Services.AddSingleton<IJwtService, JwtService>();
builder.Services.AddSingleton<IEmailService, EmailService>();
builder.Services.AddSingleton<ILlmClient, StubLlmClient>();
builder.Services.AddSingleton<ISpeechRecognitionClient, StubSpeechRecognitionClient>();
builder.Services.AddWebParts(builder.Configuration);

var app = builder.Build();

// The schema is made at start; the plans come from the context's seed data.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<SayPlusDbContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.UseAuthorization();
app.MapApiEndpoints();
app.MapWebParts();

app.Run();

public partial class Program;
