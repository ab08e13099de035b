/*
 * Tests RunAsync against AppContainersStandIn. When no job exists, the facade creates a Container
 * Apps job in the resource group of the configured environment, then starts an execution that
 * carries the request. Jobs and Executions are static and shared by every host in the process, so
 * each test uses its own job name and reads executions through ExecutionsOf.
 */
using System.Text.Json;
using Azure.Core;
using Azure.ResourceManager.AppContainers;
using Azure.ResourceManager.AppContainers.Models;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

public class RunAsyncTests
{
	/// <summary>
	/// The resource-group prefix of TestHost.AcaEnvironmentId, under which the tests expect jobs to
	/// be created.
	/// </summary>
	const string ResourceGroupId = "/subscriptions/00000000-0000-0000-0000-000000000001/resourceGroups/rg-jobs";

	static ContainerJobRunRequest Request(string jobName, string image, ContainerJobSize size = ContainerJobSize.General) => new()
	{
		ContainerJobName = jobName,
		ContainerImage = image,
		ContainerSize = size,
		Payload = new JobPayload("job-1", new() { ["tenant"] = "t1", ["batch"] = "42" }),
		EnvironmentVariables = new Dictionary<string, string> { ["FIRST"] = "one", ["SECOND"] = "two" },
		Arguments = ["--alpha", "--beta"],
	};

	/// <summary>
	/// Matches ids ignoring case, like the keys of Jobs.
	/// </summary>
	static (ResourceIdentifier JobId, ContainerAppJobExecutionTemplate Template)[] ExecutionsOf(string jobId) =>
		AppContainersStandIn.Executions.Where(e => string.Equals(e.JobId.ToString(), jobId, StringComparison.OrdinalIgnoreCase)).ToArray();

	[Fact]
	public async Task RunAsync_ProvisionsAMissingJobAndStartsItWithThePayload()
	{
		var request = Request("Provisioned-Worker", "registry.example/worker:1");

		await new TestHost().Facade.RunAsync(request);

		// The job id uses the lower-cased name: "Provisioned-Worker" becomes
		// ".../jobs/provisioned-worker".
		var jobId = ResourceGroupId + "/providers/Microsoft.App/jobs/provisioned-worker";
		var job = AppContainersStandIn.Jobs[jobId];
		// ContainerAppManagedEnvironmentResource reports WestEurope for every id.
		Assert.Equal(AzureLocation.WestEurope, job.Location);
		Assert.Equal(TestHost.AcaEnvironmentId, job.EnvironmentId!.ToString());
		Assert.Null(job.WorkloadProfileName);
		Assert.Equal(ContainerAppJobTriggerType.Manual, job.Configuration!.TriggerType);
		var container = Assert.Single(job.Template!.Containers);
		// The General size maps to 2 CPU and "4Gi". The Gpu test expects 8 CPU and "56Gi".
		Assert.Equal(("container-job", "registry.example/worker:1", 2.0, "4Gi"), (container.Name, container.Image, container.Resources!.Cpu, container.Resources.Memory));
		var registry = Assert.Single(job.Configuration.Registries);
		// The registry names the secret "registry-password" rather than holding the password
		// itself. The secret carries the configured RegistryPassword value.
		Assert.Equal(("registry.example", "registry-user", "registry-password"), (registry.Server, registry.Username, registry.PasswordSecretRef));
		var secret = Assert.Single(job.Configuration.Secrets);
		Assert.Equal(("registry-password", "registry-secret"), (secret.Name, secret.Value));

		var execution = Assert.Single(ExecutionsOf(jobId));
		var started = Assert.Single(execution.Template.Containers);
		Assert.Equal(("container-job", "registry.example/worker:1"), (started.Name, started.Image));
		// WORKER_PAYLOAD comes first, followed by the request's variables in insertion order.
		Assert.Equal(
			[("WORKER_PAYLOAD", JsonSerializer.Serialize(request.Payload)), ("FIRST", "one"), ("SECOND", "two")],
			started.Env.Select(e => (e.Name, e.Value)));
		Assert.Equal(["--alpha", "--beta"], started.Args);
		Assert.Contains("\"tenant\":\"t1\"", started.Env[0].Value);
	}

	[Fact]
	public async Task RunAsync_OnAnExistingJob_StartsTheRequestedImageWithoutCreatingTheJobAgain()
	{
		var host = new TestHost();

		await host.Facade.RunAsync(Request("Rerun-Worker", "registry.example/worker:1"));
		await host.Facade.RunAsync(Request("Rerun-Worker", "registry.example/worker:2"));

		var jobId = ResourceGroupId + "/providers/Microsoft.App/jobs/rerun-worker";
		// The job keeps the first image, and only one 70030 event appears across both runs. The
		// second execution still carries ":2", so the image is set on each execution.
		Assert.Equal("registry.example/worker:1", Assert.Single(AppContainersStandIn.Jobs[jobId].Template!.Containers).Image);
		Assert.Single(host.Events, e => e.EventId == 70030);
		Assert.Equal(
			["registry.example/worker:1", "registry.example/worker:2"],
			ExecutionsOf(jobId).Select(e => Assert.Single(e.Template.Containers)).Select(c => c.Image));
	}

	[Fact]
	public async Task RunAsync_Gpu_CreatesTheJobOnTheGpuWorkloadProfile()
	{
		// The Gpu size requires GpuWorkloadProfileName, which is set here.
		await new TestHost(o => o.GpuWorkloadProfileName = "gpu-t4").Facade.RunAsync(Request("Gpu-Worker", "registry.example/gpu:1", ContainerJobSize.Gpu));

		var job = AppContainersStandIn.Jobs[ResourceGroupId + "/providers/Microsoft.App/jobs/gpu-worker"];
		Assert.Equal("gpu-t4", job.WorkloadProfileName);
		var resources = Assert.Single(job.Template!.Containers).Resources!;
		Assert.Equal((8.0, "56Gi"), (resources.Cpu, resources.Memory));
	}

	[Fact]
	public async Task RunAsync_RefusesBeforeAnythingIsCreated()
	{
		var facade = new TestHost().Facade;
		// A whitespace-only job name and an empty image are each refused with ArgumentException.
		await Assert.ThrowsAsync<ArgumentException>(() => facade.RunAsync(Request(" ", "registry.example/worker:1")));
		await Assert.ThrowsAsync<ArgumentException>(() => facade.RunAsync(Request("Refused-Worker", "")));

		var noEnvironment = await Assert.ThrowsAsync<InvalidOperationException>(() =>
			new TestHost(o => o.AcaEnvironmentId = null).Facade.RunAsync(Request("Refused-Worker", "registry.example/worker:1")));
		Assert.Contains("AcaEnvironmentId is not configured", noEnvironment.Message);

		var noGpuProfile = await Assert.ThrowsAsync<InvalidOperationException>(() =>
			new TestHost(o => o.GpuWorkloadProfileName = " ").Facade.RunAsync(Request("Refused-Worker", "registry.example/worker:1", ContainerJobSize.Gpu)));
		Assert.Contains("GpuWorkloadProfileName is not configured", noGpuProfile.Message);

		// Matched by suffix because the resource-group prefix is not part of this check; none of
		// the four refusals may leave a job behind.
		Assert.DoesNotContain(AppContainersStandIn.Jobs.Keys, k => k.EndsWith("/jobs/refused-worker"));
	}
}
