/*
 * Hook called with the user when that user is logged out.
 */
using Moonlight.Api.Database.Entities;

namespace Moonlight.Api.Interfaces;

public interface IUserLogoutHook
{
    public Task ExecuteAsync(User user);
}
