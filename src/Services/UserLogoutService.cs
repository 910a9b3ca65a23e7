/*
 * Logs a user out by running every logout hook, stamping the user with the current UTC time,
 * saving it and dropping the hybrid cache entry whose key holds the user's id. An unknown id
 * throws AggregateException.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Moonlight.Api.Database;
using Moonlight.Api.Database.Entities;
using Moonlight.Api.Interfaces;

namespace Moonlight.Api.Services;

public class UserLogoutService
{
    private readonly DatabaseRepository<User> Repository;
    private readonly IEnumerable<IUserLogoutHook> Hooks;
    private readonly HybridCache HybridCache;

    public UserLogoutService(
        DatabaseRepository<User> repository,
        IEnumerable<IUserLogoutHook> hooks,
        HybridCache hybridCache)
    {
        Repository = repository;
        Hooks = hooks;
        HybridCache = hybridCache;
    }

    public async Task LogoutAsync(int userId)
    {
        User user = await Repository.Query().FirstOrDefaultAsync(x => x.Id == userId) ?? throw new AggregateException($"User with id {userId} not found");
        
        foreach (var logoutHook in Hooks)
            await logoutHook.ExecuteAsync(user);

        // The stamp is saved only after all hooks finish, so a hook that throws leaves it
        // unchanged.
        user.InvalidateTimestamp = DateTimeOffset.UtcNow;
        await Repository.UpdateAsync(user);
        
        await HybridCache.RemoveAsync($"Moonlight.UserAuthService.ValidateAsync-{user.Id}");
    }
}
