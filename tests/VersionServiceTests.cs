/*
 * Tests VersionService against a fake Git server that answers the tags and branches endpoints with
 * fixed JSON and records every request URL. Start builds a separate host with the given settings,
 * routes every HttpClient through that fake and resolves the service from a new scope. The tests
 * check which entries become versions, their flags and order, the latest and instance versions, an
 * unknown override and offline mode.
 */
using System.Net;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Moonlight.Api.Models;
using Moonlight.Api.Services;

namespace Moonlight.Api.Tests;

[Collection(nameof(App))]
public class VersionServiceTests
{
    private readonly App App;

    public VersionServiceTests(App app)
    {
        App = app;
    }

    private class GiteaHandler : HttpMessageHandler
    {
        public readonly List<string> Requests = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.ToString());
            // Any path other than the two repository endpoints gets a 404 response.
            var json = request.RequestUri.AbsolutePath switch
            {
                "/api/v1/repos/Moonlight-Panel/Moonlight/tags" => """
                    [{"name": "v1.5", "createdAt": "2024-05-01T00:00:00Z"},
                     {"name": "v2.0", "createdAt": "2024-01-01T00:00:00Z"},
                     {"name": "v2.1b", "createdAt": "2024-04-01T00:00:00Z"},
                     {"name": "v10.1", "createdAt": "2024-03-01T00:00:00+02:00"},
                     {"name": "nightly", "createdAt": "2024-06-01T00:00:00Z"}]
                    """,
                "/api/v1/repos/Moonlight-Panel/Moonlight/branches" => """
                    [{"name": "v11.0", "commit": {"timestamp": "2024-07-01T00:00:00Z"}},
                     {"name": "main", "commit": {"timestamp": "2024-07-01T00:00:00Z"}}]
                    """,
                _ => null
            };
            return Task.FromResult(json == null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage { Content = new StringContent(json) });
        }
    }

    private (VersionService, GiteaHandler) Start(params (string Key, string Value)[] settings)
    {
        var handler = new GiteaHandler();
        // WithWebHostBuilder makes a separate host with these overrides, so the shared App keeps
        // its own settings.
        var app = App.WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Version:GiteaServer", "http://gitea.test");
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
            // Every HttpClient made by the factory uses this handler, so no real network call
            // leaves the test.
            builder.ConfigureTestServices(services =>
                services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => handler)));
        });
        return (app.Services.CreateScope().ServiceProvider.GetRequiredService<VersionService>(), handler);
    }

    [Fact]
    public async Task ReadsVersionsFromGitea()
    {
        var (service, handler) = Start(("Version:CurrentOverride", "v2.0"));

        var versions = await service.GetVersionsAsync();
        // Five tags and two branches leave four versions: v1.5, nightly and main are dropped,
        // v2.1b is flagged pre-release, the v11.0 branch is flagged development, and the order is
        // numeric, so v10.1 follows v2.1b.
        Assert.Equal(
            new[]
            {
                new MoonlightVersion("v2.0", false, false, DateTimeOffset.Parse("2024-01-01T00:00:00Z")),
                new MoonlightVersion("v2.1b", true, false, DateTimeOffset.Parse("2024-04-01T00:00:00Z")),
                new MoonlightVersion("v10.1", false, false, DateTimeOffset.Parse("2024-03-01T00:00:00+02:00")),
                new MoonlightVersion("v11.0", false, true, DateTimeOffset.Parse("2024-07-01T00:00:00Z"))
            },
            versions);
        // The first request goes to the configured GiteaServer and not to the default address.
        Assert.StartsWith("http://gitea.test/", handler.Requests[0]);

        // The test expects v10.1 as latest, over both the v11.0 development branch and the
        // pre-release v2.1b.
        Assert.Equal("v10.1", (await service.GetLatestVersionAsync())!.Identifier);
        // With the override v2.0, the instance version is the matching entry from the list.
        Assert.Equal(versions[0], await service.GetInstanceVersionAsync());
    }

    [Fact]
    public async Task GivesAnUnknownInstanceVersionAndStaysOffline()
    {
        var (service, _) = Start(("Version:CurrentOverride", "v9.9"));
        var instance = await service.GetInstanceVersionAsync();
        Assert.Equal(("v9.9", false, false), (instance.Identifier, instance.IsPreRelease, instance.IsDevelopment));
        // An override missing from the list still yields a plain version whose CreatedAt falls
        // within the last minute.
        Assert.InRange(instance.CreatedAt, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);

        var (offline, handler) = Start(("Version:OfflineMode", "true"));
        // With OfflineMode the service gives an empty list and no latest version, and the fake
        // records no request.
        Assert.Empty(await offline.GetVersionsAsync());
        Assert.Null(await offline.GetLatestVersionAsync());
        Assert.Empty(handler.Requests);
    }
}
