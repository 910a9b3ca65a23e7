// Stand-in for the VYaml package, which is not served here: only the attribute that marks a YAML-serializable type.
namespace VYaml.Annotations;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class YamlObjectAttribute : Attribute
{
}
