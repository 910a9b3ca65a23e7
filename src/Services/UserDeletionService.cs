/*
 * Checks whether a user may be deleted and deletes them, letting each registered deletion hook
 * veto the deletion or act on the user first. Both methods load the user by id and throw
 * AggregateException when none matches. DeleteAsync does not run validation itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Moonlight.Api.Database;
using Moonlight.Api.Database.Entities;
using Moonlight.Api.Interfaces;

namespace Moonlight.Api.Services;

public class UserDeletionService
{
    private readonly DatabaseRepository<User> Repository;
    private readonly IEnumerable<IUserDeletionHook> Hooks;
    private readonly HybridCache HybridCache;

    public UserDeletionService(
        DatabaseRepository<User> repository,
        IEnumerable<IUserDeletionHook> hooks,
        HybridCache hybridCache)
    {
        Repository = repository;
        Hooks = hooks;
        HybridCache = hybridCache;
    }

    public async Task<UserDeletionValidationResult> ValidateAsync(int userId)
    {
        User user = await Repository.Query().FirstOrDefaultAsync(x => x.Id == userId) ?? throw new AggregateException($"User with id {userId} not found");
        
        List<string> errorMessages = new();
        foreach (var deletionHook in Hooks)
        {
            // Hooks run in sequence and share one message list. The first to return false stops
            // the loop and the messages so far are returned; on success an empty array is returned
            // instead.
            if (!await deletionHook.ValidateAsync(user, errorMessages))
                return new UserDeletionValidationResult(false, errorMessages);
        }

        return new UserDeletionValidationResult(true, Array.Empty<string>());
    }

    public async Task DeleteAsync(int userId)
    {
        User user = await Repository.Query().FirstOrDefaultAsync(x => x.Id == userId) ?? throw new AggregateException($"User with id {userId} not found");

        // Hooks run before the row is removed, so a hook that throws leaves the user in place.
        foreach (var deletionHook in Hooks)
            await deletionHook.ExecuteAsync(user);
        
        await Repository.RemoveAsync(user);
        
        await HybridCache.RemoveAsync($"Moonlight.UserAuthService.ValidateAsync-{user.Id}");
    }
}
