/*
 * Starts one execution of an Azure Container Apps job through the ARM management plane. RunAsync
 * first checks whether the job exists via JobExistsAsync. When it is missing, CreateJobAsync
 * provisions a manual-trigger job in the environment's region. RunAsync then reads the job
 * definition and builds an execution override for its first container, carrying the JSON payload,
 * extra environment variables and arguments. Start returns once the ARM operation has begun, not
 * when the worker finishes. The only shared state is the ArmClient and logger set in the
 * constructor.
 */
using System.Diagnostics;
using System.Text.Json;
using Azure;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.AppContainers;
using Azure.ResourceManager.AppContainers.Models;
using Azure.ResourceManager.Resources;
using Microsoft.Extensions.Logging;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Creates or starts an ACA Job execution and injects the worker payload via
/// the <c>WORKER_PAYLOAD</c> environment variable.
/// </summary>
internal sealed class AcaJobRunner
{
    /// <summary>
    /// Source of every resource handle; getting a handle by id makes no network call, only the
    /// later Get/Start/Create calls do.
    /// </summary>
    private readonly ArmClient armClient;
    private readonly ILogger<AcaJobRunner> logger;

    /// <summary>
    /// Constructs a new <see cref="AcaJobRunner"/>.
    /// </summary>
    /// <param name="armClient">ARM client used to interact with the Azure Container Apps management plane.</param>
    /// <param name="logger">Logger for diagnostics.</param>
    public AcaJobRunner(
        ArmClient armClient,
        ILogger<AcaJobRunner> logger)
    {
        this.armClient = armClient;
        this.logger = logger;
    }

    /// <summary>
    /// Runs the ACA Job execution corresponding to <paramref name="acaJobOptions"/> and
    /// <paramref name="payload"/>.
    /// </summary>
    /// <param name="acaJobOptions">Options describing the target ACA Job.</param>
    /// <param name="acaJobName">Job name for logging/diagnostics.</param>
    /// <param name="payload">Payload to inject into the container as <c>WORKER_PAYLOAD</c>.</param>
    /// <param name="environmentVariables">Optional extra container environment variables (for example telemetry settings).</param>
    /// <param name="arguments">Optional extra container arguments.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task RunAsync(
        AcaJobContext acaJobOptions,
        string acaJobName,
        JobPayload payload,
        IReadOnlyDictionary<string, string>? environmentVariables,
        IReadOnlyList<string>? arguments,
        CancellationToken cancellationToken = default)
    {
        // Only the options and payload are checked; null environmentVariables or arguments simply
        // mean none are added.
        ArgumentNullException.ThrowIfNull(acaJobOptions);
        ArgumentNullException.ThrowIfNull(payload);

        // The Name segment of this id is the job name used for logging and, if needed, creation.
        var jobResourceId = new ResourceIdentifier(acaJobOptions.JobResourceId);
        var jobResource = armClient.GetContainerAppJobResource(jobResourceId);

        // Ensure the container job exists; if not, provision it on the fly.
        var exists = await JobExistsAsync(jobResource, cancellationToken).ConfigureAwait(false);
        // A missing job is created before starting; any other lookup failure has already thrown
        // from JobExistsAsync.
        if (!exists)
        {
            logger.LogAcaJobProvisioning(jobResourceId.Name, acaJobName, payload.JobId);

            // Throws InvalidOperationException if the environment id or image is blank, so the run
            // fails before any execution is started.
            await CreateJobAsync(acaJobOptions, jobResourceId, cancellationToken).ConfigureAwait(false);

            logger.LogAcaJobProvisioned(jobResourceId.Name, acaJobName, payload.JobId);

            // Refresh handle after creation.
            jobResource = armClient.GetContainerAppJobResource(jobResourceId);
        }

        // Reads the current definition so the override matches the job's real container, whether
        // it already existed or was just created.
        var jobGetResult = await jobResource.GetAsync(cancellationToken).ConfigureAwait(false);
        // Only the first container is overridden; the template or its container list may be null,
        // hence the null-conditional chain.
        var containerTemplate = jobGetResult.Value.Data.Template?.Containers?.FirstOrDefault();

        // A job created by CreateJobAsync has a container named "container-job", so that name is
        // used here rather than the "worker" fallback.
        var containerName = containerTemplate?.Name ?? "worker";
        // The requested image wins over the job's own: a job defined with worker:1.0 runs 1.2 when
        // ContainerImage says worker:1.2; the job's image serves only when none is requested.
        var desiredImage = string.IsNullOrWhiteSpace(acaJobOptions.ContainerImage) ? containerTemplate?.Image : acaJobOptions.ContainerImage;

        var executionTemplate = new ContainerAppJobExecutionTemplate();

        var containerOverride = new JobExecutionContainer
        {
            Name = containerName,
            Image = desiredImage
        };

        // Serialized with default System.Text.Json options, so property names appear as declared
        // on JobPayload.
        containerOverride.Env.Add(
            new ContainerAppEnvironmentVariable
            {
                Name = "WORKER_PAYLOAD",
                Value = JsonSerializer.Serialize(payload)
            });

        // Caller variables are appended after WORKER_PAYLOAD; a key equal to WORKER_PAYLOAD adds a
        // second entry with that name rather than replacing the first.
        if (environmentVariables is not null)
        {
            foreach (var kvp in environmentVariables)
            {
                containerOverride.Env.Add(
                    new ContainerAppEnvironmentVariable
                    {
                        Name = kvp.Key,
                        Value = kvp.Value
                    });
            }
        }

        // Arguments are appended in list order.
        if (arguments is not null)
        {
            foreach (var argument in arguments)
            {
                containerOverride.Args.Add(argument);
            }
        }

        executionTemplate.Containers.Add(containerOverride);

        logger.LogAcaJobStarting(
            acaJobName,
            acaJobOptions.JobResourceId,
            payload.JobId);

        // Wait until the ARM operation has started; we don't block on job completion.
        await jobResource.StartAsync(
                WaitUntil.Started,
                executionTemplate,
                cancellationToken)
            .ConfigureAwait(false);

        // Logged once the start request is accepted; a worker failure later on is not reported by
        // this method.
        logger.LogAcaJobExecutionStarted(payload.JobId);

        logger.LogAcaJobLogAnalyticsHint(acaJobOptions.JobResourceId);
    }

    /// <summary>
    /// Only a 404 maps to false; any other failed status propagates out of RunAsync.
    /// </summary>
    private static async Task<bool> JobExistsAsync(
        ContainerAppJobResource jobResource,
        CancellationToken cancellationToken)
    {
        try
        {
            // The response is discarded; RunAsync fetches the definition again afterwards.
            _ = await jobResource.GetAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return false;
        }
    }

    private async Task CreateJobAsync(
        AcaJobContext acaJobOptions,
        ResourceIdentifier jobResourceId,
        CancellationToken cancellationToken)
    {
        // Both settings are checked before any network call is made.
        if (string.IsNullOrWhiteSpace(acaJobOptions.AcaEnvironmentId))
        {
            throw new InvalidOperationException(
                $"ACA Job '{jobResourceId.Name}' does not exist and cannot be provisioned on the fly: {nameof(AcaJobContext.AcaEnvironmentId)} is not configured.");
        }

        if (string.IsNullOrWhiteSpace(acaJobOptions.ContainerImage))
        {
            throw new InvalidOperationException(
                $"ACA Job '{jobResourceId.Name}' does not exist and cannot be provisioned on the fly: {nameof(AcaJobContext.ContainerImage)} is not configured.");
        }

        var environmentResource = armClient.GetContainerAppManagedEnvironmentResource(
            new ResourceIdentifier(acaJobOptions.AcaEnvironmentId));

        var envResponse = await environmentResource.GetAsync(cancellationToken).ConfigureAwait(false);
        // The job is created in the same region as its managed environment.
        var location = envResponse.Value.Data.Location;

        // Manual trigger means the job runs only when started; each replica may run up to 600
        // seconds.
        var configuration = new ContainerAppJobConfiguration(
            ContainerAppJobTriggerType.Manual,
            replicaTimeout: 600);

        // The password is stored as the job secret "registry-password" and the registry entry
        // refers to it by name; username and password are passed as given, even when null.
        if (!string.IsNullOrWhiteSpace(acaJobOptions.RegistryServer))
        {
            configuration.Secrets.Add(
                new ContainerAppWritableSecret
                {
                    Name = "registry-password",
                    Value = acaJobOptions.RegistryPassword
                });

            configuration.Registries.Add(
                new ContainerAppRegistryCredentials
                {
                    Server = acaJobOptions.RegistryServer,
                    Username = acaJobOptions.RegistryUsername,
                    PasswordSecretRef = "registry-password"
                });
        }

        // Maps the size to a resource preset; an enum value outside these three, such as a cast
        // integer, throws UnreachableException.
        var resources = acaJobOptions.ContainerSize switch
        {
            ContainerJobSize.Smallest => AppContainerResourcePresets.Smallest,
            ContainerJobSize.General => AppContainerResourcePresets.General,
            ContainerJobSize.Gpu => AppContainerResourcePresets.Gpu,
            var size => throw new UnreachableException(
                $"Unhandled {nameof(ContainerJobSize)} value: {size}")
        };

        // GPU containers must run on a GPU workload profile; required / policed by management.azure.com on create.
        var workloadProfileName = acaJobOptions.ContainerSize == ContainerJobSize.Gpu
            ? acaJobOptions.GpuWorkloadProfileName
            : null;

        // This name is what RunAsync later reads back as the container to override.
        var container = new ContainerAppContainer
        {
            Name = "container-job",
            Image = acaJobOptions.ContainerImage,
            Resources = resources
        };

        var jobData = new ContainerAppJobData(location)
        {
            EnvironmentId = new ResourceIdentifier(acaJobOptions.AcaEnvironmentId),
            Configuration = configuration,
            WorkloadProfileName = workloadProfileName
        };

        // The template holds the single container built above.
        jobData.Template = new ContainerAppJobTemplate();
        jobData.Template.Containers.Add(container);

        // The job is created in the subscription and resource group named in JobResourceId, under
        // the name from its last segment.
        var resourceGroupId = ResourceGroupResource.CreateResourceIdentifier(
            jobResourceId.SubscriptionId!,
            jobResourceId.ResourceGroupName!);

        var resourceGroup = armClient.GetResourceGroupResource(resourceGroupId);

        var jobs = resourceGroup.GetContainerAppJobs();

        // Waits for provisioning to complete, so the handle RunAsync refreshes afterwards points
        // at an existing job.
        await jobs.CreateOrUpdateAsync(
            WaitUntil.Completed,
            jobResourceId.Name,
            jobData,
            cancellationToken).ConfigureAwait(false);
    }
}
