using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

public class DebugAsyncTests
{
	static ContainerJobDebugRequest Request(string jobName, DebugJobMode mode) => new()
	{
		JobName = jobName,
		Mode = mode,
		Payload = new JobPayload("job-7", new() { ["tenant"] = "t1", ["batch"] = "42" }),
		EnvironmentVariables = new Dictionary<string, string> { ["FIRST"] = "one" },
		Arguments = ["--alpha", "--beta"],
	};

	[Fact]
	public async Task DotNetWorkerServiceProject_RunsTheExecutableWithTheAssemblyArgumentsAndEnvironment()
	{
		var worker = Path.Combine(Path.GetTempPath(), $"worker-{Guid.NewGuid():N}.sh");
		File.WriteAllText(worker, "echo \"args=$*\"\necho \"payload=$WORKER_PAYLOAD\"\necho \"environment=$DOTNET_ENVIRONMENT first=$FIRST\"\nexit 3\n");
		var host = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", DotNetProcess = new() { ExecutablePath = "sh", AssemblyPath = worker } }]);
		var request = Request("Worker", DebugJobMode.DotNetWorkerServiceProject);

		await host.Facade.DebugAsync(request);
		await host.WaitForEventAsync(70004);

		var environmentName = host.Host.Services.GetRequiredService<IHostEnvironment>().EnvironmentName;
		Assert.Equal(
			[
				"[worker stdout] args=--alpha --beta",
				$"[worker stdout] payload={JsonSerializer.Serialize(request.Payload)}",
				$"[worker stdout] environment={environmentName} first=one",
			],
			host.Events.Where(e => e.EventId == 70002).Select(e => e.Message));
		Assert.Contains("ExitCode=3", Assert.Single(host.Events, e => e.EventId == 70004).Message);
		File.Delete(worker);
	}

	[Fact]
	public async Task DebugAsync_RefusesAnUnknownJobAndAModeTheEntryLacks()
	{
		var facade = new TestHost(o => o.DebugJobs = [new() { JobName = "Alpha" }, new() { JobName = "Beta" }]).Facade;

		var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.DebugAsync(Request("Gamma", DebugJobMode.DotNetWorkerServiceProject)));
		Assert.Contains("JobName 'Gamma' is not configured", unknown.Message);
		Assert.Contains("Available jobs: [Alpha, Beta]", unknown.Message);

		var lacking = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.DebugAsync(Request("alpha", DebugJobMode.LocalContainer)));
		Assert.Contains("Deploy type 'LocalContainer' is not supported for worker 'Alpha'", lacking.Message);
	}
}
