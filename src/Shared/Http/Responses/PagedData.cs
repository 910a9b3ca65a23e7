/*
 * One page of items plus the total count across all pages.
 */
namespace Moonlight.Shared.Http.Responses;

public record PagedData<T>(T[] Items, int TotalCount);
