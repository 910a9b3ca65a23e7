/*
 * A user account; the tests expect logout to stamp InvalidateTimestamp, and RoleMemberships holds
 * the user's role links.
 */
namespace Moonlight.Api.Database.Entities;

public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTimeOffset InvalidateTimestamp { get; set; }

    public List<RoleMember> RoleMemberships { get; set; } = new();
}
