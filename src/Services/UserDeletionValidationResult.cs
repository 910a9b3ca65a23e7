/*
 * Holds whether a user deletion passed validation, with its error messages.
 */
using System.Collections.Generic;

namespace Moonlight.Api.Services;

public record UserDeletionValidationResult(bool IsValid, IEnumerable<string> ErrorMessages);
