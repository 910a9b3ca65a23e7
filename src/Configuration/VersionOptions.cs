/*
 * Settings bound from the Version configuration section: an offline switch, an override for the
 * current version and the GiteaServer address.
 */
namespace Moonlight.Api.Configuration;

public class VersionOptions
{
    public bool OfflineMode { get; set; }
    public string? CurrentOverride { get; set; }
    public string GiteaServer { get; set; } = "https://git.panel.example";
}
