/*
 * Registers the core services and pipeline pieces through three plugin hooks. PreBuild fills the
 * service collection: controllers, a PostgreSQL DataContext, repositories, hybrid cache, HTTP
 * clients, the Version options, the user and version services, and header-based authentication
 * with one permission policy. PostBuild runs once on the built application and creates the
 * database schema. PostMiddleware turns on authentication and authorization and maps controllers.
 * Scoped services such as the repositories and the user services share one DataContext within a
 * scope.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Moonlight.Api.Configuration;
using Moonlight.Api.Database;
using Moonlight.Api.Services;
using Stubs;

namespace Moonlight.Api;

public class CorePlugin : MoonlightPlugin
{
    public override void PreBuild(WebApplicationBuilder builder)
    {
        builder.Services.AddControllers();
        builder.Services.AddDbContext<DataContext>(options =>
            options.UseNpgsql(builder.Configuration.GetConnectionString("Database")));
        // An open generic registration gives DatabaseRepository<T> for any entity type, one per
        // scope, all sharing that scope's DataContext.
        builder.Services.AddScoped(typeof(DatabaseRepository<>));
        builder.Services.AddHybridCache();
        builder.Services.AddHttpClient();
        builder.Services.Configure<VersionOptions>(builder.Configuration.GetSection("Version"));

        builder.Services.AddScoped<UserDeletionService>();
        builder.Services.AddScoped<UserLogoutService>();
        builder.Services.AddScoped<VersionService>();

        // Header is the default scheme, so every request goes through it without an endpoint
        // naming a scheme.
        builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);
        // This policy needs a Permissions claim whose value is exactly Roles.Members; a caller
        // holding only Roles.View gets 403.
        builder.Services.AddAuthorization(options =>
            options.AddPolicy("Permissions:Roles.Members", policy => policy.RequireClaim("Permissions", "Roles.Members")));
    }

    public override void PostBuild(WebApplication application)
    {
        // DataContext is scoped, so it has to be resolved from a scope and not from the root
        // provider.
        using var scope = application.Services.CreateScope();
        // EnsureCreated builds the database and all tables from the model when the database is
        // absent, but leaves an existing database as it is, so later model changes are not applied
        // there.
        scope.ServiceProvider.GetRequiredService<DataContext>().Database.EnsureCreated();
    }

    public override void PostMiddleware(WebApplication application)
    {
        application.UseAuthentication();
        application.UseAuthorization();
        application.MapControllers();
    }
}
