// Runs the startup handler with CorePlugin as its only plugin.
await Moonlight.Api.StartupHandler.RunAsync(args, [new Moonlight.Api.CorePlugin()]);
