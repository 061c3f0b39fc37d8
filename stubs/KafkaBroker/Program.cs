// Stand-in for an Apache Kafka broker, for tests and local runs: keeps everything in memory and speaks
// only the part of the Kafka wire protocol this project's clients need. This file: the console entry point,
// `dotnet run --project stubs/KafkaBroker -- [port]` (default 9092, 0 picks a free port); runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using KafkaBrokerStub;

int port = 9092;
if (args.Length > 0 && (!int.TryParse(args[0], out port) || port is < 0 or > 65535))
{
    Console.Error.WriteLine($"usage: KafkaBroker [port]   (0 picks a free port; got '{args[0]}')");
    return 2;
}

using var broker = Broker.Start(port);
var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
void OnSignal(PosixSignalContext context)
{
    context.Cancel = true; // shut down through the normal path below
    stop.TrySetResult();
}
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

Console.WriteLine($"Stand-in Kafka broker listening on 127.0.0.1:{broker.Port}");
await stop.Task;
return 0;
