/*
 * Checks that each misconfiguration in Misconfigurations is rejected twice. Host.StartAsync must
 * throw OptionsValidationException, and ContainerJobRunnerOptionsValidator called directly must
 * fail. Both are checked against the same expected text, matched as a substring.
 */
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

public class OptionsValidationTests
{
	public static TheoryData<string, string> Misconfigurations => new()
	{
		{ "missing AssemblyPath", "Misconfigured: AssemblyPath is required for DotNetProcessOptions." },
		{ "JobNames differing in case", "Misconfigured: duplicate JobName 'Worker' in DebugJobs." },
		{ "registry without username", "RegistryUsername is required when RegistryServer is set." },
	};

	static void Misconfigure(string misconfiguration, ContainerJobRunnerOptions options)
	{
		// The default arm is the "registry without username" case: the entry has a RegistryServer
		// and a password but no RegistryUsername.
		options.DebugJobs = misconfiguration switch
		{
			"missing AssemblyPath" => [new() { JobName = "Worker", DotNetProcess = new() { ExecutablePath = "dotnet" } }],
			"JobNames differing in case" => [new() { JobName = "Worker" }, new() { JobName = "worker" }],
			_ => [new() { JobName = "Worker", RemoteContainerImage = new() { ImageName = "registry.example/worker:1", RegistryServer = "registry.example", RegistryPassword = "secret" } }],
		};
	}

	[Theory]
	[MemberData(nameof(Misconfigurations))]
	public async Task AMisconfiguredDebugJobStopsTheHostFromStarting(string misconfiguration, string message)
	{
		var host = new TestHost(o => Misconfigure(misconfiguration, o)).Host;

		var exception = await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
		Assert.Contains(message, exception.Message);

		// The top-level registry settings match those TestHost fills in, so only the debug job
		// entries can cause the failure.
		var options = new ContainerJobRunnerOptions { RegistryServer = "registry.example", RegistryUsername = "user", RegistryPassword = "secret" };
		Misconfigure(misconfiguration, options);
		// The options name is passed as null.
		var result = new ContainerJobRunnerOptionsValidator().Validate(null, options);
		Assert.True(result.Failed);
		Assert.Contains(message, result.FailureMessage);
	}
}
