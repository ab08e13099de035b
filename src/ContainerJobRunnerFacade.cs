/*
 * Debug requests are routed by job name to one of four local runners, and run requests go to the
 * Container Apps job runner. A debug request looks up its job definition by name, picks a runner
 * by mode, and checks that the settings that runner needs are present before calling it. A run
 * request is checked against the request and the current options, and the job's resource ID is
 * derived from the environment ID. The debug job map is built once, when the instance is
 * constructed, while RunAsync rereads the options on every call.
 */
using Azure.Core;
using Microsoft.Extensions.Options;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Implementation of IContainerJobRunnerFacade that selects the appropriate IContainerJobRunner based on the job name.
/// </summary>
sealed class ContainerJobRunnerFacade(
	IOptionsMonitor<ContainerJobRunnerOptions> options,
	DotNetProcessRunner dotNetProcessRunner,
	LocalContainerRunner localContainerRunner,
	LocalContainerImageRunner localContainerImageRunner,
	RemoteContainerImageRunner remoteContainerImageRunner,
	AcaJobRunner acaJobRunner
	) : IContainerJobRunnerFacade
{
	/// <summary>
	/// A null DebugJobs list yields an empty map, and entries with a blank JobName are dropped.
	/// Keys ignore case, so two entries named "Import" and "import" make ToDictionary throw during
	/// construction.
	/// </summary>
	private readonly IReadOnlyDictionary<string, DebugJobDefinition> debugJobs = (options.CurrentValue.DebugJobs ?? [])
		.Where(w => !string.IsNullOrWhiteSpace(w.JobName))
		.ToDictionary(w => w.JobName!, StringComparer.OrdinalIgnoreCase);
	private readonly DotNetProcessRunner dotNetProcessRunner = dotNetProcessRunner;
	private readonly LocalContainerRunner localContainerRunner = localContainerRunner;
	private readonly LocalContainerImageRunner localContainerImageRunner = localContainerImageRunner;
	private readonly RemoteContainerImageRunner remoteContainerImageRunner = remoteContainerImageRunner;
	private readonly AcaJobRunner acaJobRunner = acaJobRunner;

	/// <inheritdoc/>
	public Task DebugAsync(ContainerJobDebugRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		// The lookup ignores case, so "Importer" finds an entry configured as "importer". A null
		// JobName makes the dictionary lookup throw ArgumentNullException rather than reach the
		// error below.
		if (!this.debugJobs.TryGetValue(request.JobName!, out var definition))
		{
			throw new InvalidOperationException(
				$"JobName '{request.JobName}' is not configured. " +
				$"Add an entry with JobName='{request.JobName}' to {nameof(ContainerJobRunnerOptions.DebugJobs)}. " +
				$"Available jobs: [{string.Join(", ", this.debugJobs.Keys)}]");
		}

		// Each helper checks that the mode's own settings section is configured before delegating.
		// An enum value with no matching case throws ArgumentOutOfRangeException.
		return request.Mode switch
		{
			DebugJobMode.DotNetWorkerServiceProject => RunDotNetProcessAsync(definition, request.Payload, request.EnvironmentVariables, request.Arguments, cancellationToken),
			DebugJobMode.LocalContainer => RunLocalContainerAsync(definition, request.Payload, request.EnvironmentVariables, request.Arguments, cancellationToken),
			DebugJobMode.LocalContainerImage => RunLocalContainerImageAsync(definition, request.Payload, request.EnvironmentVariables, request.Arguments, cancellationToken),
			DebugJobMode.RemoteContainerImage => RunRemoteContainerImageAsync(definition, request.Payload, request.EnvironmentVariables, request.Arguments, cancellationToken),
			_ => throw new ArgumentOutOfRangeException(nameof(request), request.Mode, null),
		};
	}

	/// <inheritdoc/>
	public Task RunAsync(ContainerJobRunRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		if (string.IsNullOrWhiteSpace(request.ContainerJobName))
		{
			throw new ArgumentException($"{nameof(request.ContainerJobName)} must be provided.", nameof(request));
		}

		if (string.IsNullOrWhiteSpace(request.ContainerImage))
		{
			throw new ArgumentException($"{nameof(request.ContainerImage)} must be provided.", nameof(request));
		}

		// CurrentValue is read on each call, so reloaded options apply to the next run.
		var jobOptions = options.CurrentValue;

		if (string.IsNullOrWhiteSpace(jobOptions.AcaEnvironmentId))
		{
			throw new InvalidOperationException(
				$"Cannot create container job '{request.ContainerJobName}': {nameof(ContainerJobRunnerOptions.AcaEnvironmentId)} is not configured in {nameof(ContainerJobRunnerOptions)}.");
		}

		// Only the Gpu size needs a workload profile name. Every other size passes this check with
		// that name unset.
		if (request.ContainerSize == ContainerJobSize.Gpu && string.IsNullOrWhiteSpace(jobOptions.GpuWorkloadProfileName))
		{
			throw new InvalidOperationException(
				$"Cannot create container job '{request.ContainerJobName}' with {nameof(ContainerJobSize)}.{nameof(ContainerJobSize.Gpu)}: {nameof(ContainerJobRunnerOptions.GpuWorkloadProfileName)} is not configured in {nameof(ContainerJobRunnerOptions)}.");
		}

		// The name is lowercased for the resource ID only, so "NightlyImport" becomes
		// "nightlyimport". The original casing is still passed to the runner below.
		var jobName = request.ContainerJobName.ToLowerInvariant();

		var acaEnvironmentResourceId = new ResourceIdentifier(jobOptions.AcaEnvironmentId);
		// The job is placed in the environment's subscription and resource group. For example, an
		// environment ID of
		// /subscriptions/abc/resourceGroups/rg1/providers/Microsoft.App/managedEnvironments/env1
		// gives /subscriptions/abc/resourceGroups/rg1/providers/Microsoft.App/jobs/nightlyimport.
		var jobResourceId = $"/subscriptions/{acaEnvironmentResourceId.SubscriptionId}/resourceGroups/{acaEnvironmentResourceId.ResourceGroupName}/providers/Microsoft.App/jobs/{jobName}";

		// Per-request values and the shared registry and environment settings are combined into
		// one context, so the runner needs no other access to the options.
		var acaJobContext = new AcaJobContext()
		{
			JobResourceId = jobResourceId,
			ContainerImage = request.ContainerImage,
			RegistryServer = jobOptions.RegistryServer,
			RegistryUsername = jobOptions.RegistryUsername,
			RegistryPassword = jobOptions.RegistryPassword,
			ContainerSize = request.ContainerSize,
			AcaEnvironmentId = jobOptions.AcaEnvironmentId,
			GpuWorkloadProfileName = jobOptions.GpuWorkloadProfileName,
		};

		return acaJobRunner.RunAsync(acaJobContext, request.ContainerJobName, request.Payload, request.EnvironmentVariables, request.Arguments, cancellationToken);
	}

	private Task RunDotNetProcessAsync(
		DebugJobDefinition definition,
		JobPayload payload,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken)
	{
		// The null-conditional rejects both a missing DotNetProcess section and a blank
		// AssemblyPath. This lets the runner dereference both without checks.
		if (string.IsNullOrWhiteSpace(definition.DotNetProcess?.AssemblyPath))
		{
			throw new InvalidOperationException(
				$"Deploy type '{nameof(DebugJobMode.DotNetWorkerServiceProject)}' is not supported for worker '{definition.JobName}': " +
				$"{nameof(DebugJobDefinition.DotNetProcess)}.{nameof(DotNetProcessOptions.AssemblyPath)} is not configured.");
		}

		return dotNetProcessRunner.RunAsync(definition, payload, environmentVariables, arguments, cancellationToken);
	}

	private Task RunLocalContainerAsync(
		DebugJobDefinition definition,
		JobPayload payload,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(definition.LocalContainer?.DockerfilePath))
		{
			throw new InvalidOperationException(
				$"Deploy type '{nameof(DebugJobMode.LocalContainer)}' is not supported for worker '{definition.JobName}': " +
				$"{nameof(DebugJobDefinition.LocalContainer)}.{nameof(LocalContainerOptions.DockerfilePath)} is not configured.");
		}

		// No null-conditional is needed here because the previous check already proved
		// LocalContainer is non-null.
		if (string.IsNullOrWhiteSpace(definition.LocalContainer.BuildContext))
		{
			throw new InvalidOperationException(
				$"Deploy type '{nameof(DebugJobMode.LocalContainer)}' is not supported for worker '{definition.JobName}': " +
				$"{nameof(DebugJobDefinition.LocalContainer)}.{nameof(LocalContainerOptions.BuildContext)} is not configured.");
		}

		return localContainerRunner.RunAsync(definition, payload, environmentVariables, arguments, cancellationToken);
	}

	private Task RunLocalContainerImageAsync(
		DebugJobDefinition definition,
		JobPayload payload,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken)
	{
		// A missing section or a blank ImageName is rejected. DockerfilePath and BuildContext are
		// optional for this mode.
		if (string.IsNullOrWhiteSpace(definition.LocalContainerImage?.ImageName))
		{
			throw new InvalidOperationException(
				$"Deploy type '{nameof(DebugJobMode.LocalContainerImage)}' is not supported for worker '{definition.JobName}': " +
				$"{nameof(DebugJobDefinition.LocalContainerImage)}.{nameof(LocalContainerImageOptions.ImageName)} is not configured.");
		}

		return localContainerImageRunner.RunAsync(definition, payload, environmentVariables, arguments, cancellationToken);
	}

	private Task RunRemoteContainerImageAsync(
		DebugJobDefinition definition,
		JobPayload payload,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken)
	{
		// A missing RemoteContainerImage section or a blank ImageName is rejected before the
		// remote runner is called.
		if (string.IsNullOrWhiteSpace(definition.RemoteContainerImage?.ImageName))
		{
			throw new InvalidOperationException(
				$"Deploy type '{nameof(DebugJobMode.RemoteContainerImage)}' is not supported for worker '{definition.JobName}': " +
				$"{nameof(DebugJobDefinition.RemoteContainerImage)}.{nameof(RemoteContainerImageOptions.ImageName)} is not configured.");
		}

		return remoteContainerImageRunner.RunAsync(definition, payload, environmentVariables, arguments, cancellationToken);
	}
}
