/*
 * Immutable record with a version identifier, two release flags and creation time.
 */
namespace Moonlight.Api.Models;

public record MoonlightVersion(
    string Identifier,
    bool IsPreRelease,
    bool IsDevelopment,
    DateTimeOffset CreatedAt
);
