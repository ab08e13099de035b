// The example worker host: `run FILE` calls RunAsync and `debug FILE` calls DebugAsync with the
// request in the JSON file FILE; settings come from appsettings.json and the arguments after FILE.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Substantive.Infrastructure.ContainerJobRunner;

// Started as the worker (the DotNetWorkerServiceProject entry runs this program): print and exit.
var workerPayload = Environment.GetEnvironmentVariable("WORKER_PAYLOAD");
if (workerPayload is not null)
{
	Console.WriteLine($"Worker payload: {workerPayload}");
	Console.WriteLine($"Worker arguments: {string.Join(' ', args)}");
	return;
}

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args[2..], ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddContainerJobRunner(options => builder.Configuration.GetSection("ContainerJobRunner").Bind(options));

using var host = builder.Build();
await host.StartAsync();

var facade = host.Services.GetRequiredService<IContainerJobRunnerFacade>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var request = File.ReadAllText(args[1]);

if (args[0] == "run")
{
	await facade.RunAsync(JsonSerializer.Deserialize<ContainerJobRunRequest>(request, json)!);
}
else
{
	await facade.DebugAsync(JsonSerializer.Deserialize<ContainerJobDebugRequest>(request, json)!);
}

// The debug runners go on in the background and log as they go: run until Ctrl+C.
await host.WaitForShutdownAsync();
