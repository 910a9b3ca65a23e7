/*
 * Immutable record holding two frontend strings, a name and theme CSS.
 */
namespace Moonlight.Api.Models;

public record FrontendConfiguration(string Name, string ThemeCss);
