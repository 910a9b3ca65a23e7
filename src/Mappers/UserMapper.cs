/*
 * Mapperly generates a query projection from User to UserDto, so only the mapped columns are
 * selected; every UserDto member must have a source.
 */
using Moonlight.Api.Database.Entities;
using Moonlight.Shared.Http.Responses.Admin.Users;
using Riok.Mapperly.Abstractions;

namespace Moonlight.Api.Mappers;

[Mapper(RequiredMappingStrategy = RequiredMappingStrategy.Target)]
public static partial class UserMapper
{
    public static partial IQueryable<UserDto> ProjectToDto(this IQueryable<User> users);
}
