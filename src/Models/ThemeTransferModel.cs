/*
 * Holds a theme's name, version, author and CSS content as a YAML-serializable transfer object.
 */
using VYaml.Annotations;

namespace Moonlight.Api.Models;

[YamlObject]
public partial class ThemeTransferModel
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string? CssContent { get; set; }
}
