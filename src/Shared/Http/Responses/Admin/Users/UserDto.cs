/*
 * User shape returned by the admin endpoints: key, name and email.
 */
namespace Moonlight.Shared.Http.Responses.Admin.Users;

public record UserDto(int Id, string Username, string Email);
