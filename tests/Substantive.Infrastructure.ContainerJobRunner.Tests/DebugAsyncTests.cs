/*
 * Exercises DebugAsync in each debug mode by building a TestHost with a single DebugJobs entry,
 * calling the facade, waiting for a closing log event and then comparing the event ids recorded in
 * one range with the expected sequence. DebugAsync returns before the job ends, so every test
 * waits on an event id before it asserts. The static constructor runs before any test, so each
 * mode that starts docker finds the executable under stubs/docker first and keeps its state in
 * WorkFolder.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

public class DebugAsyncTests
{
	/// <summary>
	/// Created once per test run and shared by every test in the class. It serves as build context,
	/// Dockerfile folder and DOCKER_STANDIN_HOME, so an image built by one host can still be found
	/// by a later host in the same run.
	/// </summary>
	static readonly string WorkFolder = Directory.CreateTempSubdirectory("debug-async-tests-").FullName;

	/// <summary>
	/// Puts the Docker engine's stand-in first on PATH, with its images in a folder of this run.
	/// </summary>
	static DebugAsyncTests()
	{
		// Walks up from the test binaries until a folder holds stubs/docker/docker. If no ancestor
		// does, GetDirectoryName returns null at the root and Path.Combine throws, which fails the
		// type initializer.
		var folder = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(folder, "stubs", "docker", "docker")))
		{
			folder = Path.GetDirectoryName(folder)!;
		}

		// The folder is put in front of the inherited PATH, so it is searched before any other
		// docker. Processes started later by the library inherit this process's environment.
		Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs", "docker") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		Environment.SetEnvironmentVariable("DOCKER_STANDIN_HOME", WorkFolder);
		// A minimal Dockerfile that both the LocalContainer and LocalContainerImage entries point
		// at.
		File.WriteAllText(Path.Combine(WorkFolder, "Dockerfile"), "FROM scratch\n");
	}

	/// <summary>
	/// The arguments, the FIRST variable and the payload are the values the tests later look for in
	/// the worker's output.
	/// </summary>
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
		// The script prints its arguments, the payload, DOTNET_ENVIRONMENT and FIRST, then exits
		// with 3 so that a non-zero exit code can be checked.
		var worker = Path.Combine(Path.GetTempPath(), $"worker-{Guid.NewGuid():N}.sh");
		File.WriteAllText(worker, "echo \"args=$*\"\necho \"payload=$WORKER_PAYLOAD\"\necho \"environment=$DOTNET_ENVIRONMENT first=$FIRST\"\nexit 3\n");
		// With ExecutablePath "sh" and AssemblyPath set to the script, the expected "args=--alpha
		// --beta" shows the script path is passed ahead of the request arguments: sh takes the
		// script as $0, which $* leaves out.
		var host = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", DotNetProcess = new() { ExecutablePath = "sh", AssemblyPath = worker } }]);
		var request = Request("Worker", DebugJobMode.DotNetWorkerServiceProject);

		await host.Facade.DebugAsync(request);
		await host.WaitForEventAsync(70004);

		var environmentName = host.Host.Services.GetRequiredService<IHostEnvironment>().EnvironmentName;
		// The 70002 events, in logged order, are expected to be exactly the worker's three stdout
		// lines, each prefixed with "[worker stdout] ".
		Assert.Equal(
			[
				"[worker stdout] args=--alpha --beta",
				$"[worker stdout] payload={JsonSerializer.Serialize(request.Payload)}",
				$"[worker stdout] environment={environmentName} first=one",
			],
			host.Events.Where(e => e.EventId == 70002).Select(e => e.Message));
		// The single 70004 event, the one this test waits for, reports the script's exit code.
		Assert.Contains("ExitCode=3", Assert.Single(host.Events, e => e.EventId == 70004).Message);
		File.Delete(worker);
	}

	[Fact]
	public async Task DebugAsync_RefusesAnUnknownJobAndAModeTheEntryLacks()
	{
		var facade = new TestHost(o => o.DebugJobs = [new() { JobName = "Alpha" }, new() { JobName = "Beta" }]).Facade;

		// The unknown name is refused, and the message lists the configured names in configuration
		// order.
		var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.DebugAsync(Request("Gamma", DebugJobMode.DotNetWorkerServiceProject)));
		Assert.Contains("JobName 'Gamma' is not configured", unknown.Message);
		Assert.Contains("Available jobs: [Alpha, Beta]", unknown.Message);

		// "alpha" finds the entry "Alpha", so the name lookup ignores case, and the message uses
		// the configured spelling. Neither entry sets any mode options, so every mode is missing
		// from them.
		var lacking = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.DebugAsync(Request("alpha", DebugJobMode.LocalContainer)));
		Assert.Contains("Deploy type 'LocalContainer' is not supported for worker 'Alpha'", lacking.Message);
	}

	/// <summary>
	/// Keeps the ids in logged order and includes both ends of the range, so a missing, extra or
	/// reordered step fails the comparison.
	/// </summary>
	static int[] EventsBetween(TestHost host, int first, int last) =>
		host.Events.Select(e => e.EventId).Where(id => id >= first && id <= last).ToArray();

	[Fact]
	public async Task LocalContainer_BuildsRunsAndRemovesTheImage()
	{
		var host = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", LocalContainer = new() { DockerfilePath = Path.Combine(WorkFolder, "Dockerfile"), BuildContext = WorkFolder, NoCache = true } }]);
		var request = Request("Worker", DebugJobMode.LocalContainer);

		await host.Facade.DebugAsync(request);
		await host.WaitForEventAsync(70015);

		// Expects 70010 through 70013 and then 70015, with no 70014 in between.
		Assert.Equal([70010, 70011, 70012, 70013, 70015], EventsBetween(host, 70010, 70015));
		var output = Assert.Single(host.Events, e => e.EventId == 70016).Message.Split('\n');
		Assert.Contains($"WORKER_PAYLOAD={JsonSerializer.Serialize(request.Payload)}", output);
		// The last three lines of the run's output are expected to be the request variable
		// followed by the two arguments, in order.
		Assert.Equal(["FIRST=one", "--alpha", "--beta"], output[^3..]);
	}

	[Fact]
	public async Task LocalContainerImage_BuildsAMissingImageOnceAndFailsWithoutADockerfile()
	{
		// A new Guid in the name means no earlier run has this image, so the first host has to
		// build it.
		var image = $"worker-image-{Guid.NewGuid():N}:1";
		var withDockerfile = new LocalContainerImageOptions { ImageName = image, DockerfilePath = Path.Combine(WorkFolder, "Dockerfile"), BuildContext = WorkFolder };

		var firstRun = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", LocalContainerImage = withDockerfile }]);
		await firstRun.Facade.DebugAsync(Request("Worker", DebugJobMode.LocalContainerImage));
		await firstRun.WaitForEventAsync(70013);
		// The first host logs 70020 through 70023.
		Assert.Equal([70020, 70021, 70022, 70023], EventsBetween(firstRun, 70020, 70024));

		var secondRun = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", LocalContainerImage = withDockerfile }]);
		await secondRun.Facade.DebugAsync(Request("Worker", DebugJobMode.LocalContainerImage));
		await secondRun.WaitForEventAsync(70013);
		// The second host logs only 70020 and 70023. The image built by the first host is still
		// present in the shared WorkFolder, so the build steps are skipped.
		Assert.Equal([70020, 70023], EventsBetween(secondRun, 70020, 70024));

		var withoutDockerfile = new TestHost(o => o.DebugJobs = [new() { JobName = "Worker", LocalContainerImage = new() { ImageName = "worker-image-never-built:1" } }]);
		await withoutDockerfile.Facade.DebugAsync(Request("Worker", DebugJobMode.LocalContainerImage));
		await withoutDockerfile.WaitForEventAsync(70024);
		// Without a Dockerfile, a missing image goes straight from 70020 to 70024. This case waits
		// on 70024 instead of 70013.
		Assert.Equal([70020, 70024], EventsBetween(withoutDockerfile, 70020, 70024));
	}

	[Fact]
	public async Task RemoteContainerImage_LogsInPullsAndRunsAndFailsOnAnEmptyPassword()
	{
		// The two hosts differ only in RegistryPassword.
		static TestHost Host(string password) => new(o => o.DebugJobs = [new() { JobName = "Worker", RemoteContainerImage = new()
		{
			ImageName = "registry.example/worker:1", RegistryServer = "registry.example", RegistryUsername = "user", RegistryPassword = password,
		} }]);

		var loggedIn = Host("secret");
		await loggedIn.Facade.DebugAsync(Request("Worker", DebugJobMode.RemoteContainerImage));
		await loggedIn.WaitForEventAsync(70044);
		Assert.Equal([70040, 70041, 70042, 70043, 70044], EventsBetween(loggedIn, 70040, 70045));

		var refused = Host("");
		await refused.Facade.DebugAsync(Request("Worker", DebugJobMode.RemoteContainerImage));
		await refused.WaitForEventAsync(70045);
		// With an empty password, the run stops after 70041 and never logs 70042 through 70044.
		Assert.Equal([70040, 70041, 70045], EventsBetween(refused, 70040, 70045));
	}
}
