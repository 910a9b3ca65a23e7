/*
 * EF Core context for users, roles and their memberships; one instance lives in each DI scope and
 * is shared by everything resolved there.
 */
using Microsoft.EntityFrameworkCore;
using Moonlight.Api.Database.Entities;

namespace Moonlight.Api.Database;

public class DataContext : DbContext
{
    public DbSet<User> Users { get; set; } = null!;
    public DbSet<Role> Roles { get; set; } = null!;
    public DbSet<RoleMember> RoleMembers { get; set; } = null!;

    public DataContext(DbContextOptions<DataContext> options) : base(options)
    {
    }
}
