/*
 * Test host for the whole API, shared by every test class in the App collection. It adds two
 * deletion hooks and one logout hook that record each call in Calls and act on users whose names
 * start with deny. It also gives helpers that insert entities through the real repository. The
 * database and Calls persist across tests, so tests tag names with GUIDs and check Calls by
 * membership, never as an exact list.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Moonlight.Api.Database;
using Moonlight.Api.Database.Entities;
using Moonlight.Api.Interfaces;

namespace Moonlight.Api.Tests;

// The started program, shared by all tests, with the hooks a plugin would register.
public class App : WebApplicationFactory<MoonlightPlugin>
{
    /// <summary>
    /// ConcurrentBag has no order, so tests ask only whether an entry is present.
    /// </summary>
    public readonly ConcurrentBag<string> Calls = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
        {
            // Registration order is kept when all hooks are resolved, so first comes before
            // second; the deletion tests rely on first refusing before second is asked.
            services.AddSingleton<IUserDeletionHook>(new Hook(this, "first"));
            services.AddSingleton<IUserDeletionHook>(new Hook(this, "second"));
            services.AddSingleton<IUserLogoutHook>(new Hook(this, "logout"));
        });
    }

    public async Task<T> AddAsync<T>(T entity) where T : class
    {
        // Each insert gets its own scope and DataContext, so the returned entity is not tracked by
        // any context a test opens later.
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DatabaseRepository<T>>().AddAsync(entity);
    }

    public async Task<User> AddUserAsync(string username, string email = "")
        => await AddAsync(new User { Username = username, Email = email });

    // A user whose name starts with "deny" is refused by the first deletion hook and fails the logout hook.
    private class Hook : IUserDeletionHook, IUserLogoutHook
    {
        private readonly App App;
        private readonly string Name;

        public Hook(App app, string name)
        {
            App = app;
            Name = name;
        }

        public Task<bool> ValidateAsync(User user, List<string> errorMessages)
        {
            App.Calls.Add($"{Name}:validate:{user.Id}");
            errorMessages.Add($"{Name}:{user.Id}");
            // Only the first hook refuses, and only for deny names: first with deny-x returns
            // false, second with deny-x and first with user-x return true. A message is added on
            // every call, even when allowing.
            return Task.FromResult(Name != "first" || !user.Username.StartsWith("deny"));
        }

        public Task ExecuteAsync(User user)
        {
            App.Calls.Add($"{Name}:execute:{user.Id}");
            // Only the logout hook throws, so ExecuteAsync during deletion never fails.
            if (Name == "logout" && user.Username.StartsWith("deny"))
                throw new InvalidOperationException("Logout refused");
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// Test classes tagged with this collection share one App instance and do not run in parallel with
/// each other.
/// </summary>
[CollectionDefinition(nameof(App))]
public class AppCollection : ICollectionFixture<App>;
