/*
 * A role entity holding only its database-generated key; members link through RoleMember.
 */
namespace Moonlight.Api.Database.Entities;

public class Role
{
    public int Id { get; set; }
}
