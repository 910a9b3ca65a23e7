/*
 * Runs each plugin through fixed hooks in a set order while building an ASP.NET Core app that also
 * serves Blazor WebAssembly files.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using SimplePlugin.Abstractions;
using System.Runtime.CompilerServices;

namespace Moonlight.Api;

public abstract class MoonlightPlugin : IPluginModule
{
    /// <summary>
    /// Stays null until Initialize runs; RunAsync fills it for all plugins before any hook.
    /// </summary>
    protected MoonlightPlugin[] Plugins { get; private set; } = null!;

    public void Initialize(MoonlightPlugin[] plugins) => Plugins = plugins;
    
    public virtual void PreBuild(WebApplicationBuilder builder) { }
    public virtual void PostBuild(WebApplication application) { }
    public virtual void PostMiddleware(WebApplication application) { }
}

public static class StartupHandler
{
    public static async Task RunAsync(string[] args, MoonlightPlugin[] plugins)
    {
        Console.WriteLine("Starting with: " + string.Join(", ", plugins.Select(x => x.GetType().FullName)));
        var builder = WebApplication.CreateBuilder(args);

        // Every plugin receives the full array before any PreBuild, so hooks can inspect the other
        // plugins.
        foreach (var plugin in plugins)
            plugin.Initialize(plugins);
        
        foreach (var startup in plugins)
            startup.PreBuild(builder);

        var app = builder.Build();

        foreach (var startup in plugins)
            startup.PostBuild(app);


        // These calls all follow every PostBuild and precede the Blazor framework and static file
        // middleware added below.
        foreach (var startup in plugins)
            startup.PostMiddleware(app);

        if (app.Environment.IsDevelopment())
            app.UseWebAssemblyDebugging();

        app.UseBlazorFrameworkFiles();
        app.UseStaticFiles();
        
        await app.RunAsync();
    }
}
