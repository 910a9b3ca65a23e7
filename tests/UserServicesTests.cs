/*
 * Drives UserDeletionService and UserLogoutService directly within a scope and checks their effect
 * on the hooks, the database and the hybrid cache. Each test seeds a cache entry under the key
 * these services clear, then reads it back with a factory that returns fresh, so reading fresh
 * proves the entry was removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.DependencyInjection;
using Moonlight.Api.Database;
using Moonlight.Api.Database.Entities;
using Moonlight.Api.Services;

namespace Moonlight.Api.Tests;

[Collection(nameof(App))]
public class UserServicesTests
{
    private readonly App App;

    public UserServicesTests(App app)
    {
        App = app;
    }

    /// <summary>
    /// Must match the key the user services remove, or the fresh checks would read the seeded
    /// value.
    /// </summary>
    private static string CacheKey(User user) => $"Moonlight.UserAuthService.ValidateAsync-{user.Id}";

    private async Task CacheAsync(User user)
        => await App.Services.GetRequiredService<HybridCache>().SetAsync(CacheKey(user), "cached");

    /// <summary>
    /// Returns the stored value if the key exists; otherwise the factory runs and fresh comes back.
    /// </summary>
    private async Task<string> ReadCacheAsync(User user)
        => await App.Services.GetRequiredService<HybridCache>().GetOrCreateAsync(CacheKey(user), _ => ValueTask.FromResult("fresh"));

    [Fact]
    public async Task ValidatesAndDeletesAUser()
    {
        // The allowed user is saved with a membership, so deletion also has to remove that
        // RoleMember row.
        var allowed = (await App.AddAsync(new RoleMember { Role = new Role(), User = new User { Username = $"user-{Guid.NewGuid():N}" } })).User;
        var denied = await App.AddUserAsync($"deny-{Guid.NewGuid():N}");
        await CacheAsync(allowed);

        using var scope = App.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<UserDeletionService>();

        // Validation stops at the first refusing hook: only first's message comes back, and second
        // is never asked about the deny user.
        var refused = await service.ValidateAsync(denied.Id);
        Assert.False(refused.IsValid);
        Assert.Equal(new[] { $"first:{denied.Id}" }, refused.ErrorMessages);
        Assert.DoesNotContain($"second:validate:{denied.Id}", App.Calls);

        // Both hooks add a message on this call, yet a valid result is expected to carry no
        // messages.
        var valid = await service.ValidateAsync(allowed.Id);
        Assert.True(valid.IsValid);
        Assert.Empty(valid.ErrorMessages);

        // Deleting runs the hooks, removes the user and its memberships, and drops the cache
        // entry.
        await service.DeleteAsync(allowed.Id);
        Assert.Contains($"second:execute:{allowed.Id}", App.Calls);
        var database = scope.ServiceProvider.GetRequiredService<DataContext>();
        Assert.False(await database.Users.AnyAsync(x => x.Id == allowed.Id));
        Assert.False(await database.RoleMembers.AnyAsync(x => x.User.Id == allowed.Id));
        Assert.Equal("fresh", await ReadCacheAsync(allowed));

        // A second delete of the removed user is expected to fail with an AggregateException.
        await Assert.ThrowsAsync<AggregateException>(() => service.DeleteAsync(allowed.Id));
    }

    [Fact]
    public async Task LogsAUserOut()
    {
        var user = await App.AddUserAsync($"user-{Guid.NewGuid():N}");
        var denied = await App.AddUserAsync($"deny-{Guid.NewGuid():N}");
        await CacheAsync(user);

        using (var scope = App.Services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<UserLogoutService>();
            // before is taken ahead of the logout so the new InvalidateTimestamp must lie between
            // it and now.
            var before = DateTimeOffset.UtcNow;
            await service.LogoutAsync(user.Id);
            // The logout hook throws for the deny user, and the InvalidOperationException reaches
            // the caller unwrapped.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.LogoutAsync(denied.Id));

            // AsNoTracking reads the stored row instead of an instance this context may already
            // track.
            var stamped = await scope.ServiceProvider.GetRequiredService<DataContext>().Users.AsNoTracking().FirstAsync(x => x.Id == user.Id);
            Assert.InRange(stamped.InvalidateTimestamp, before, DateTimeOffset.UtcNow);
        }

        // A new scope and context check that the failed logout stored no new timestamp.
        using (var scope = App.Services.CreateScope())
        {
            var unchanged = await scope.ServiceProvider.GetRequiredService<DataContext>().Users.FirstAsync(x => x.Id == denied.Id);
            Assert.Equal(denied.InvalidateTimestamp, unchanged.InvalidateTimestamp);
        }

        Assert.Equal("fresh", await ReadCacheAsync(user));
    }
}
