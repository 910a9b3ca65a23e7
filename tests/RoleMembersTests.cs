/*
 * Exercises the role member endpoints over HTTP as a client holding the Roles.Members permission.
 * It covers adding and removing members, paging, search by username or email, and the list of
 * users outside the role. It also checks the status codes for a missing login, a missing
 * permission, bad paging values, unknown ids and a duplicate member.
 */
using System.Net;
using System.Net.Http.Json;
using Moonlight.Api.Database.Entities;
using Moonlight.Shared.Http.Responses;
using Moonlight.Shared.Http.Responses.Admin.Users;

namespace Moonlight.Api.Tests;

[Collection(nameof(App))]
public class RoleMembersTests
{
    private readonly App App;
    private readonly HttpClient Client;

    public RoleMembersTests(App app)
    {
        App = app;
        Client = app.CreateClient();
        // The header handler splits on commas and trims entries, so the space before Roles.Members
        // does no harm and Other is just an extra claim.
        Client.DefaultRequestHeaders.Add("X-Permissions", "Other, Roles.Members");
    }

    [Fact]
    public async Task ManagesTheMembersOfARole()
    {
        // A GUID tag keeps these users apart from rows left by other tests in the shared database,
        // so a search on the tag matches only them.
        var tag = Guid.NewGuid().ToString("N");
        var role = await App.AddAsync(new Role());
        var alice = await App.AddUserAsync($"alice-{tag}", $"a-{tag}@example.test");
        var bob = await App.AddUserAsync($"bob-{tag}", $"Robert-{tag}@Example.test");
        var carol = await App.AddUserAsync($"carol-{tag}", $"c-{tag}@example.test");
        var url = $"api/admin/roles/{role.Id}/members";

        Assert.Equal(HttpStatusCode.NoContent, (await Client.PutAsync($"{url}/{alice.Id}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PutAsync($"{url}/{bob.Id}", null)).StatusCode);

        // The test expects alice before bob: startIndex=1 with length=1 skips alice and returns
        // only bob, while TotalCount still counts both members.
        var secondPage = await Client.GetFromJsonAsync<PagedData<UserDto>>($"{url}?startIndex=1&length=1");
        Assert.Equal(2, secondPage!.TotalCount);
        Assert.Equal(new UserDto(bob.Id, bob.Username, bob.Email), Assert.Single(secondPage.Items));

        var byUsername = await Client.GetFromJsonAsync<PagedData<UserDto>>($"{url}?length=10&searchTerm=ALICE-{tag}");
        Assert.Equal(alice.Id, Assert.Single(byUsername!.Items).Id);
        var byEmail = await Client.GetFromJsonAsync<PagedData<UserDto>>($"{url}?length=10&searchTerm=robert-{tag}");
        Assert.Equal(bob.Id, Assert.Single(byEmail!.Items).Id);

        // The available list holds users outside the role, so searching the tag leaves only carol,
        // since alice and bob are members.
        var available = await Client.GetFromJsonAsync<PagedData<UserDto>>($"{url}/available?length=100&searchTerm={tag}");
        Assert.Equal(1, available!.TotalCount);
        Assert.Equal(carol.Id, Assert.Single(available.Items).Id);

        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"{url}/{alice.Id}")).StatusCode);
        var members = await Client.GetFromJsonAsync<PagedData<UserDto>>($"{url}?length=100");
        Assert.Equal(bob.Id, Assert.Single(members!.Items).Id);
    }

    [Fact]
    public async Task RejectsBadCalls()
    {
        var role = await App.AddAsync(new Role());
        var user = await App.AddUserAsync($"erin-{Guid.NewGuid():N}");
        var url = $"api/admin/roles/{role.Id}/members";

        var anonymous = App.CreateClient();
        // Without X-Permissions the handler gives no result, hence 401; with only Roles.View the
        // caller is signed in but fails the policy, hence 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"{url}?length=10")).StatusCode);
        anonymous.DefaultRequestHeaders.Add("X-Permissions", "Roles.View");
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync($"{url}?length=10")).StatusCode);

        // A negative start, length 0 and length 101 are all refused, so the accepted length runs
        // from 1 to 100; the available list checks length as well.
        foreach (var query in new[] { "?startIndex=-1&length=10", "?length=0", "?length=101", "/available?length=0" })
            Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync(url + query)).StatusCode);

        // An unknown role, an unknown user, and removing a user who is not a member each give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PutAsync($"api/admin/roles/{int.MaxValue}/members/{user.Id}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PutAsync($"{url}/{int.MaxValue}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync($"{url}/{user.Id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await Client.PutAsync($"{url}/{user.Id}", null)).StatusCode);
        // Adding the same user twice is refused with 400 instead of creating a second membership.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PutAsync($"{url}/{user.Id}", null)).StatusCode);
    }
}
