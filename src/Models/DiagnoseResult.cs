/*
 * Immutable record holding one diagnosis finding: its level, text, tags and links.
 */
namespace Moonlight.Api.Models;

public record DiagnoseResult(
    DiagnoseLevel Level,
    string Title,
    string[] Tags,
    string Message,
    string StackStrace,
    string SolutionUrl,
    string ReportUrl
);
