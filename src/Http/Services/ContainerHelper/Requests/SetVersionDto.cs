/*
 * Immutable record carrying one string, Version, as a set-version request payload.
 */
namespace Moonlight.Api.Http.Services.ContainerHelper.Requests;

public record SetVersionDto(string Version);
