// Runs the plugin in the example host; settings come from appsettings.json and the command line.
await FavoriteActors.Example.ExampleHost.Build(args).RunAsync();
