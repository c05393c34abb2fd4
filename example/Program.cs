using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Serilog;
using Weltetor.Wildcat.Authentication.AuthenticationHandler;
using Weltetor.Wildcat.Authentication.AuthenticationHandler.Deliverect;
using Weltetor.Wildcat.Authentication.AuthenticationHandler.Lockers.Penguin;
using Weltetor.Wildcat.Authentication.AuthenticationHandler.PreOrder;
using Weltetor.Wildcat.Authentication.AuthorizationHandlers;
using Weltetor.Wildcat.Authentication.Constants;
using Weltetor.Wildcat.Authentication.Example;
using Weltetor.Wildcat.Authentication.Firebase;
using Weltetor.Wildcat.Authentication.HttpContexts;
using Weltetor.Wildcat.Authentication.Services;
using Weltetor.Wildcat.Domain.Abstractions.Models.ApiTokens;
using Weltetor.Wildcat.Domain.Abstractions.Services.AuthenticationProviders;
using Weltetor.Wildcat.Domain.Abstractions.Services.HttpContexts;
using AuthenticationOptions = Weltetor.Wildcat.Authentication.AuthenticationOptions;

Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton(Log.Logger);
builder.Services.Configure<AuthenticationOptions>(builder.Configuration.GetSection("Authentication"));
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IBasicAuthenticationService, AppSettingsBasicAuthenticationService>();
builder.Services.AddSingleton<IApiTokenArchiveRepository, ConfigurationApiTokenRepository>();
builder.Services.AddSingleton<IAuthenticationProviderService, FirebaseAuthenticationService>();
builder.Services.AddScoped<IHttpContextService, HttpContextService>();
builder.Services.AddScoped<IAuthorizationHandler, ClaimRequirementHandler>();
builder.Services.AddScoped<IAuthorizationHandler, UserRequirementHandler>();

// Basic is the default scheme, so a refused request gets its WWW-Authenticate challenge.
builder.Services.AddAuthentication(BasicAuthenticationDefaults.Scheme)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationDefaults.Scheme, null)
    .AddScheme<AuthenticationSchemeOptions, ApiTokenAuthenticationHandler>(ApiTokenAuthenticationDefaults.Scheme, null)
    .AddScheme<AuthenticationSchemeOptions, DeliverectHmacAuthenticationHandler>(DeliverectHmacAuthenticationDefaults.Scheme, null)
    .AddScheme<AuthenticationSchemeOptions, PenguinLockersAuthenticationHandler>(PenguinLockersAuthenticationDefaults.Scheme, null)
    .AddScheme<AuthenticationSchemeOptions, PreOrderAuthenticationHandler>(PreOrderAuthenticationDefaults.Scheme, null);

builder.Services.AddAuthorization(options =>
{
    options.AddPolicy(nameof(Claims.TenantUser), policy => policy.AddRequirements(new ClaimsRequirement(Claims.TenantUser)));
    options.AddPolicy("DefaultUser", policy => policy.AddRequirements(new UserRequirement("DefaultUser")));
});

var app = builder.Build();

// The Deliverect HMAC is computed by a synchronous read of the body, which is then rewound.
app.Use((context, next) =>
{
    context.Features.Get<IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
    context.Request.EnableBuffering();
    return next(context);
});
app.UseAuthentication();
app.UseAuthorization();

string? NameOf(ClaimsPrincipal user) => user.Identity?.Name;

app.MapGet("/api-token", NameOf).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = ApiTokenAuthenticationDefaults.Scheme });
app.MapGet("/basic", NameOf).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = BasicAuthenticationDefaults.Scheme });
app.MapPost("/deliverect", NameOf).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = DeliverectHmacAuthenticationDefaults.Scheme });
app.MapGet("/penguin-lockers", NameOf).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = PenguinLockersAuthenticationDefaults.Scheme });
app.MapGet("/pre-order", (ClaimsPrincipal user) => new
{
    name = user.Identity?.Name,
    email = user.FindFirstValue(PreOrderClaimTypes.Email),
    pin = user.FindFirstValue(PreOrderClaimTypes.Pin),
    host = user.FindFirstValue(PreOrderClaimTypes.Host)
}).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = PreOrderAuthenticationDefaults.Scheme });
app.MapGet("/tenant-user", () => nameof(Claims.TenantUser)).RequireAuthorization(nameof(Claims.TenantUser));
app.MapGet("/default-user", NameOf).RequireAuthorization("DefaultUser");

// Only the DefaultUser account gets past the middleware; /internal/hc needs no credentials.
app.Map("/internal", internalApp =>
{
    internalApp.UseMiddleware<Weltetor.Wildcat.Authentication.BasicAuthMiddleware>();
    internalApp.Run(context => context.Response.WriteAsync($"internal {context.Request.Path}"));
});

app.Run();
