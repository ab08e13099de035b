/*
 * Stand-in for the Azure.ResourceManager.AppContainers package, which the registry here does not
 * serve. Azure Resource Manager and Container Apps are a service that commands other machines; it
 * is not rebuilt. This assembly holds only what AcaJobRunner calls: jobs are kept in memory for the
 * life of the process, keyed by resource id without regard to case, and starting a job records an
 * execution instead of running a container. Each job created and each execution started is written
 * as one line to standard output. Managed environments are not kept: every one is taken to exist,
 * in the region westeurope. No call asks for a credential.
 */
using System.Collections.Concurrent;
using Azure.Core;
using Azure.ResourceManager.AppContainers.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.AppContainers
{
    /// <summary>
    /// The stand-in's state: the jobs it holds and the executions it has started.
    /// </summary>
    public static class AppContainersStandIn
    {
        /// <summary>The jobs, by resource id without regard to case.</summary>
        public static ConcurrentDictionary<string, ContainerAppJobData> Jobs { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every execution started, in order, with the id of its job.</summary>
        public static ConcurrentQueue<(ResourceIdentifier JobId, ContainerAppJobExecutionTemplate Template)> Executions { get; } = new();
    }

    /// <summary>
    /// Handles on Container Apps resources, as the package adds them to <see cref="ArmClient"/> and
    /// <see cref="ResourceGroupResource"/>.
    /// </summary>
    public static class AppContainersExtensions
    {
        public static ContainerAppJobResource GetContainerAppJobResource(this ArmClient client, ResourceIdentifier id) => new(id);

        public static ContainerAppManagedEnvironmentResource GetContainerAppManagedEnvironmentResource(this ArmClient client, ResourceIdentifier id) => new(id);

        public static ContainerAppJobCollection GetContainerAppJobs(this ResourceGroupResource resourceGroup) => new(resourceGroup.Id);
    }

    /// <summary>
    /// A Container Apps job, by its resource id.
    /// </summary>
    public class ContainerAppJobResource(ResourceIdentifier id)
    {
        public ResourceIdentifier Id { get; } = id;

        /// <summary>The stored job; only valid on a handle answered by <see cref="GetAsync"/>.</summary>
        public ContainerAppJobData Data { get; private init; } = null!;

        public Task<Response<ContainerAppJobResource>> GetAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Response.FromValue(new ContainerAppJobResource(Id) { Data = Stored() }, null!));

        public Task StartAsync(WaitUntil waitUntil, ContainerAppJobExecutionTemplate template, CancellationToken cancellationToken = default)
        {
            _ = Stored();
            AppContainersStandIn.Executions.Enqueue((Id, template));
            Console.WriteLine($"[Container Apps stand-in] started an execution of {Id}:" + string.Concat(template.Containers.Select(c =>
                $" container {c.Name} image={c.Image} env=[{string.Join(", ", c.Env.Select(e => $"{e.Name}={e.Value}"))}] args=[{string.Join(", ", c.Args)}]")));
            return Task.CompletedTask;
        }

        /// <summary>The job stored under this id, as a 404 when there is none.</summary>
        private ContainerAppJobData Stored() => AppContainersStandIn.Jobs.TryGetValue(Id.ToString(), out var data)
            ? data
            : throw new RequestFailedException(404, $"The job '{Id}' was not found.");
    }

    /// <summary>
    /// The Container Apps jobs of one resource group.
    /// </summary>
    public class ContainerAppJobCollection(ResourceIdentifier resourceGroupId)
    {
        public Task CreateOrUpdateAsync(WaitUntil waitUntil, string jobName, ContainerAppJobData data, CancellationToken cancellationToken = default)
        {
            var id = $"{resourceGroupId}/providers/Microsoft.App/jobs/{jobName}";
            AppContainersStandIn.Jobs[id] = data;
            Console.WriteLine($"[Container Apps stand-in] created the job {id}:" + string.Concat(data.Template?.Containers.Select(c =>
                $" container {c.Name} image={c.Image}") ?? []));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A managed environment; every one is taken to exist, in westeurope.
    /// </summary>
    public class ContainerAppManagedEnvironmentResource(ResourceIdentifier id)
    {
        public ResourceIdentifier Id { get; } = id;

        public ContainerAppManagedEnvironmentData Data { get; } = new() { Location = AzureLocation.WestEurope };

        public Task<Response<ContainerAppManagedEnvironmentResource>> GetAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Response.FromValue(this, null!));
    }

    public class ContainerAppManagedEnvironmentData
    {
        public AzureLocation Location { get; init; }
    }

    public class ContainerAppJobData(AzureLocation location)
    {
        public AzureLocation Location { get; } = location;
        public ResourceIdentifier? EnvironmentId { get; set; }
        public ContainerAppJobConfiguration? Configuration { get; set; }
        public ContainerAppJobTemplate? Template { get; set; }
        public string? WorkloadProfileName { get; set; }
    }
}

namespace Azure.ResourceManager.AppContainers.Models
{
    public enum ContainerAppJobTriggerType
    {
        Manual,
    }

    public class ContainerAppJobConfiguration(ContainerAppJobTriggerType triggerType, int replicaTimeout)
    {
        public ContainerAppJobTriggerType TriggerType { get; } = triggerType;
        public int ReplicaTimeout { get; } = replicaTimeout;
        public IList<ContainerAppWritableSecret> Secrets { get; } = new List<ContainerAppWritableSecret>();
        public IList<ContainerAppRegistryCredentials> Registries { get; } = new List<ContainerAppRegistryCredentials>();
    }

    public class ContainerAppWritableSecret
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    public class ContainerAppRegistryCredentials
    {
        public string? Server { get; set; }
        public string? Username { get; set; }
        public string? PasswordSecretRef { get; set; }
    }

    public class ContainerAppJobTemplate
    {
        public IList<ContainerAppContainer> Containers { get; } = new List<ContainerAppContainer>();
    }

    public class ContainerAppContainer
    {
        public string? Name { get; set; }
        public string? Image { get; set; }
        public AppContainerResources? Resources { get; set; }
    }

    public class AppContainerResources
    {
        public double? Cpu { get; set; }
        public string? Memory { get; set; }
    }

    public class ContainerAppJobExecutionTemplate
    {
        public IList<JobExecutionContainer> Containers { get; } = new List<JobExecutionContainer>();
    }

    public class JobExecutionContainer
    {
        public string? Name { get; set; }
        public string? Image { get; set; }
        public IList<ContainerAppEnvironmentVariable> Env { get; } = new List<ContainerAppEnvironmentVariable>();
        public IList<string> Args { get; } = new List<string>();
    }

    public class ContainerAppEnvironmentVariable
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }
}
