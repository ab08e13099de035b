using System.Text.Json;
using Azure.Core;
using Azure.ResourceManager.AppContainers;
using Azure.ResourceManager.AppContainers.Models;

namespace Substantive.Infrastructure.ContainerJobRunner.Tests;

public class RunAsyncTests
{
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

	static (ResourceIdentifier JobId, ContainerAppJobExecutionTemplate Template)[] ExecutionsOf(string jobId) =>
		AppContainersStandIn.Executions.Where(e => string.Equals(e.JobId.ToString(), jobId, StringComparison.OrdinalIgnoreCase)).ToArray();

	[Fact]
	public async Task RunAsync_ProvisionsAMissingJobAndStartsItWithThePayload()
	{
		var request = Request("Provisioned-Worker", "registry.example/worker:1");

		await new TestHost().Facade.RunAsync(request);

		var jobId = ResourceGroupId + "/providers/Microsoft.App/jobs/provisioned-worker";
		var job = AppContainersStandIn.Jobs[jobId];
		Assert.Equal(AzureLocation.WestEurope, job.Location);
		Assert.Equal(TestHost.AcaEnvironmentId, job.EnvironmentId!.ToString());
		Assert.Null(job.WorkloadProfileName);
		Assert.Equal(ContainerAppJobTriggerType.Manual, job.Configuration!.TriggerType);
		var container = Assert.Single(job.Template!.Containers);
		Assert.Equal(("container-job", "registry.example/worker:1", 2.0, "4Gi"), (container.Name, container.Image, container.Resources!.Cpu, container.Resources.Memory));
		var registry = Assert.Single(job.Configuration.Registries);
		Assert.Equal(("registry.example", "registry-user", "registry-password"), (registry.Server, registry.Username, registry.PasswordSecretRef));
		var secret = Assert.Single(job.Configuration.Secrets);
		Assert.Equal(("registry-password", "registry-secret"), (secret.Name, secret.Value));

		var execution = Assert.Single(ExecutionsOf(jobId));
		var started = Assert.Single(execution.Template.Containers);
		Assert.Equal(("container-job", "registry.example/worker:1"), (started.Name, started.Image));
		Assert.Equal(
			[("WORKER_PAYLOAD", JsonSerializer.Serialize(request.Payload)), ("FIRST", "one"), ("SECOND", "two")],
			started.Env.Select(e => (e.Name, e.Value)));
		Assert.Equal(["--alpha", "--beta"], started.Args);
		Assert.Contains("\"tenant\":\"t1\"", started.Env[0].Value);
	}
}
