/*
 * Immutable record carrying one boolean, NoBuildCache, as a rebuild request payload.
 */
namespace Moonlight.Api.Http.Services.ContainerHelper.Requests;

public record RequestRebuildDto(bool NoBuildCache);
