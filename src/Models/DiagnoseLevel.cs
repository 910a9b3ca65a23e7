/*
 * Three diagnosis outcomes, numbered from Error as 0 through Healthy as 2.
 */
namespace Moonlight.Api.Models;

public enum DiagnoseLevel
{
    Error,
    Warning,
    Healthy
}
