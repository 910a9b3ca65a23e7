/*
 * Serves admin endpoints that list, add and remove the users belonging to one role, with the role
 * chosen by the route's roleId. The two list endpoints share the same steps: check the paging
 * arguments, build a user query, optionally narrow it by a search term, then return one ordered
 * page along with the total match count. Adding a member first confirms that the role and the user
 * exist and that they are not yet linked, then stores a new join row. Removing a member looks up
 * that join row and deletes it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Moonlight.Api.Database;
using Moonlight.Api.Database.Entities;
using Moonlight.Api.Mappers;
using Moonlight.Shared.Http.Responses;
using Moonlight.Shared.Http.Responses.Admin.Users;

namespace Moonlight.Api.Http.Controllers.Admin;

[ApiController]
[Authorize(Policy = "Permissions:Roles.Members")]
[Route("api/admin/roles/{roleId:int}/members")]
public class RoleMembersController : Controller
{
    private readonly DatabaseRepository<User> UsersRepository;
    private readonly DatabaseRepository<Role> RolesRepository;
    private readonly DatabaseRepository<RoleMember> RoleMembersRepository;
    
    public RoleMembersController(DatabaseRepository<User> usersRepository, DatabaseRepository<Role> rolesRepository, DatabaseRepository<RoleMember> roleMembersRepository)
    {
        UsersRepository = usersRepository;
        RolesRepository = rolesRepository;
        RoleMembersRepository = roleMembersRepository;
    }

    [HttpGet]
    public async Task<ActionResult<PagedData<UserDto>>> GetAsync([FromRoute] int roleId, [FromQuery] int startIndex, [FromQuery] int length, [FromQuery] string? searchTerm)
    {
        if(startIndex < 0)
            return Problem("Invalid start index specified", statusCode: 400);
        
        // Page size must be between 1 and 100, so a length of 0 or 101 is rejected before any
        // query runs.
        if(length is not (> 0 and <= 100))
            return Problem("Invalid length specified", statusCode: 400);

        // Users are reached through the join rows, so a role id that does not exist gives an empty
        // page rather than a 404.
        var queryable = RoleMembersRepository.Query().Where(x => x.Role.Id == roleId).Select(x => x.User);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // The term is wrapped in % on both sides, so it matches anywhere in the username or
            // email, ignoring case.
            queryable = queryable.Where(x => EF.Functions.ILike(x.Username, $"%{searchTerm}%") ||
                                             EF.Functions.ILike(x.Email, $"%{searchTerm}%"));
        }

        // Ordering by Id keeps paging stable. For example, startIndex 20 with length 10 returns
        // the 21st to 30th matches, while count below covers every filtered match.
        var items = queryable.OrderBy(x => x.Id).Skip(startIndex).Take(length).ProjectToDto().ToArray();
        var count = await queryable.CountAsync();

        return new PagedData<UserDto>(items, count);
    }
    
    [HttpGet("available")]
    public async Task<ActionResult<PagedData<UserDto>>> GetAvailableAsync([FromRoute] int roleId, [FromQuery] int startIndex, [FromQuery] int length, [FromQuery] string? searchTerm)
    {
        if(startIndex < 0)
            return Problem("Invalid start index specified", statusCode: 400);
        
        if(length is not (> 0 and <= 100))
            return Problem("Invalid length specified", statusCode: 400);
        
        // All() is true for users with no memberships at all, so those users also count as
        // available.
        var queryable = UsersRepository.Query()
            .Where(x => x.RoleMemberships.All(y => y.Role.Id != roleId));

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            queryable = queryable.Where(x => EF.Functions.ILike(x.Username, $"%{searchTerm}%") ||
                                             EF.Functions.ILike(x.Email, $"%{searchTerm}%"));
        }

        var items = queryable.OrderBy(x => x.Id).Skip(startIndex).Take(length).ProjectToDto().ToArray();
        var count = await queryable.CountAsync();
        
        return new PagedData<UserDto>(items, count);
    }
    
    [HttpPut("{userId:int}")]
    public async Task<ActionResult> AddMemberAsync([FromRoute] int roleId, [FromRoute] int userId)
    {
        var role = await RolesRepository.Query().FirstOrDefaultAsync(x => x.Id == roleId);

        if (role == null)
            return Problem("Role not found", statusCode: 404);

        var user = await UsersRepository.Query().FirstOrDefaultAsync(x => x.Id == userId);

        if (user == null)
            return Problem("User not found", statusCode: 404);

        // Checking for an existing link prevents a duplicate join row for the same user and role.
        var isUserInRole = await RoleMembersRepository.Query().AnyAsync(x => x.Role.Id == roleId && x.User.Id == userId);

        if (isUserInRole)
            return Problem("User is already a member of this role", statusCode: 400);

        var roleMember = new RoleMember()
        {
            Role = role,
            User = user
        };

        await RoleMembersRepository.AddAsync(roleMember);
        
        return NoContent();
    }
    
    [HttpDelete("{userId:int}")]
    public async Task<ActionResult> RemoveMemberAsync([FromRoute] int roleId, [FromRoute] int userId)
    {
        // A single lookup cannot tell a missing role, a missing user and a missing link apart,
        // which is why the 404 message names all three.
        var roleMember = await RoleMembersRepository.Query().FirstOrDefaultAsync(x => x.User.Id == userId && x.Role.Id == roleId);

        if (roleMember == null)
            return Problem("User is not a member of this role, the role does not exist or the user does not exist", statusCode: 404);

        await RoleMembersRepository.RemoveAsync(roleMember);
        return NoContent();
    }
}
