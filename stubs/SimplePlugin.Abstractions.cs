// Stand-in for the SimplePlugin.Abstractions package, which is not served here: only the marker interface the plugins implement.
namespace SimplePlugin.Abstractions;

public interface IPluginModule
{
}
