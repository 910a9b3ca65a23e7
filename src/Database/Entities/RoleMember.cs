/*
 * Links one user to one role, each membership row having its own key.
 */
namespace Moonlight.Api.Database.Entities;

public class RoleMember
{
    public int Id { get; set; }
    public Role Role { get; set; } = null!;
    public User User { get; set; } = null!;
}
