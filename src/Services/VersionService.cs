/*
 * Builds the list of known Moonlight versions by reading the tags and then the branches of a Gitea
 * repository, keeping only names that match the version pattern. A trailing 'b' sets the
 * prerelease flag, and branch entries are marked separately from tags. The instance version is
 * looked up in that list by its identifier. The latest version is the newest entry that is neither
 * a prerelease nor a development version. Every public call fetches from the network again unless
 * offline mode is on.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Moonlight.Api.Configuration;
using Moonlight.Api.Models;

namespace Moonlight.Api.Services;

public partial class VersionService
{
    private readonly IOptions<VersionOptions> Options;
    private readonly IHttpClientFactory HttpClientFactory;
    private const string VersionPath = "/app/version";
    private const string GiteaRepository = "Moonlight-Panel/Moonlight";

    /// <summary>
    /// Accepts names like "v2.0" or "v10.3b": a leading "v", a major version that is not exactly 1,
    /// then dot-separated alphanumeric parts. "v1.5" and "main" are rejected.
    /// </summary>
    [GeneratedRegex(@"^v(?!1(\.|$))\d+\.[A-Za-z0-9]+(\.[A-Za-z0-9]+)*$")]
    private static partial Regex RegexFilter();

    public VersionService(IOptions<VersionOptions> options, IHttpClientFactory httpClientFactory)
    {
        Options = options;
        HttpClientFactory = httpClientFactory;
    }

    public async Task<MoonlightVersion[]> GetVersionsAsync()
    {
        // With offline mode on, the list is empty, so the instance version falls back to a
        // synthesized entry and the latest version is null.
        if (Options.Value.OfflineMode)
            return [];
        
        var versions = new List<MoonlightVersion>();
        var httpClient = HttpClientFactory.CreateClient();

        await using var tagsJsonStream = await httpClient.GetStreamAsync($"{Options.Value.GiteaServer}/api/v1/repos/{GiteaRepository}/tags");
        var tagsJson = await JsonNode.ParseAsync(tagsJsonStream);
        // A JSON null body is treated as an empty list.
        var tagsArray = tagsJson?.AsArray() ?? [];

        foreach (var node in tagsArray)
        {
            if (node == null)
                continue;

            var name = node["name"]?.GetValue<string>() ?? "N/A";
            // A missing timestamp becomes MinValue, so that entry sorts last when the latest
            // version is picked.
            var createdAt = node["createdAt"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue;
            
            if(!RegexFilter().IsMatch(name))
                continue;

            versions.Add(new MoonlightVersion(name, name.EndsWith('b'), false, createdAt));
        }

        await using var branchesJsonStream = await httpClient.GetStreamAsync($"{Options.Value.GiteaServer}/api/v1/repos/{GiteaRepository}/branches");
        var branchesJson = await JsonNode.ParseAsync(branchesJsonStream);
        var branchesArray = branchesJson?.AsArray() ?? [];

        foreach (var node in branchesArray)
        {
            if (node == null)
                continue;

            var name = node["name"]?.GetValue<string>() ?? "N/A";
            var commit = node["commit"];

            if (commit == null)
                continue;

            // Branches take their date from their commit's timestamp. Branches without a commit
            // object were skipped just above.
            var createdAt = commit["timestamp"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue;

            if(!RegexFilter().IsMatch(name))
                continue;
            
            versions.Add(new MoonlightVersion(name, name.EndsWith('b'), true, createdAt));
        }

        return versions.ToArray();
    }

    public async Task<MoonlightVersion> GetInstanceVersionAsync()
    {
        var knownVersions = await GetVersionsAsync();

        string versionIdentifier;

        // A non-blank override takes precedence over the version file. Without either, the
        // identifier is "unknown".
        if (!string.IsNullOrWhiteSpace(Options.Value.CurrentOverride))
            versionIdentifier = Options.Value.CurrentOverride;
        else
        {
            if (File.Exists(VersionPath))
                versionIdentifier = await File.ReadAllTextAsync(VersionPath);
            else
                versionIdentifier = "unknown";
        }
        
        var version = knownVersions.FirstOrDefault(x => x.Identifier == versionIdentifier);

        if (version != null)
            return version;
        
        // An identifier that is not among the known versions gets both flags false and the current
        // time.
        return new MoonlightVersion(versionIdentifier, false, false, DateTimeOffset.UtcNow);
    }

    public async Task<MoonlightVersion?> GetLatestVersionAsync()
    {
        var versions = await GetVersionsAsync();

        // Dates are compared as given, so the result is the newest stable tag or branch. If
        // nothing qualifies, the result is null.
        return versions
            .Where(x => x != null && !x.IsDevelopment && !x.IsPreRelease)
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefault();
    }
}
