/*
 * Deletion hook: ValidateAsync can refuse and add error messages, and ExecuteAsync acts on the
 * user.
 */
using Moonlight.Api.Database.Entities;

namespace Moonlight.Api.Interfaces;

public interface IUserDeletionHook
{
    public Task<bool> ValidateAsync(User user, List<string> errorMessages);
    public Task ExecuteAsync(User user);
}
