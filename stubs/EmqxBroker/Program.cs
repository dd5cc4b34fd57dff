// Runs the EMQX stand-in on its own: dotnet run --project stubs/EmqxBroker -- [mqttPort] [apiPort]; Ctrl+C stops.
var broker = new EmqxBroker.Broker();
int mqttPort = args.Length > 0 ? int.Parse(args[0]) : 1883, apiPort = args.Length > 1 ? int.Parse(args[1]) : 18083;
await broker.StartAsync(mqttPort, apiPort);
Console.WriteLine($"EMQX stand-in: mqtt://127.0.0.1:{mqttPort}, http://127.0.0.1:{apiPort}/api/v5/topics/ (Ctrl+C stops)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await broker.StopAsync();
