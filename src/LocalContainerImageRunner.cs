using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Runs the target worker in a pre-built Docker container image specified by
/// <see cref="LocalContainerImageOptions"/>.
///
/// If the image does not exist locally and both <see cref="LocalContainerImageOptions.DockerfilePath"/>
/// and <see cref="LocalContainerImageOptions.BuildContext"/> are configured, the runner attempts to
/// build the image before running:
///
///   1. docker image inspect [image] --> exists? skip build
///   2. (if missing) docker build -t [image] -f [dockerfile] [buildContext]
///   3. docker run --rm [image]
///
/// Used for local integration testing against the same image that will be deployed.
/// </summary>
sealed class LocalContainerImageRunner(
	IHostEnvironment hostEnvironment,
	ILogger<LocalContainerImageRunner> logger
	) : IContainerJobRunner
{
	/// <inheritdoc/>
	public Task RunAsync(DebugJobDefinition definition, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string>? arguments, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(payload);

		var localContainerImage = definition.LocalContainerImage!;

		logger.LogContainerRunScheduled(definition.JobName, localContainerImage.ImageName, payload.JobId);

		_ = Task.Run(() => RunContainerAsync(
			localContainerImage,
			definition.JobName,
			payload,
			environmentVariables,
			arguments), CancellationToken.None);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Checks if the image exists locally. If it doesn't and a Dockerfile is configured,
	/// builds the image. Then runs it.
	/// </summary>
	private async Task RunContainerAsync(
		LocalContainerImageOptions localContainerImage,
		string jobName,
		JobPayload payload,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string>? arguments)
	{
		try
		{
			// Check if image exists locally
			var imageExists = await ImageExistsAsync(localContainerImage.ImageName).ConfigureAwait(false);

			if (!imageExists)
			{
				// Need to build - requires Dockerfile and build context
				if (string.IsNullOrWhiteSpace(localContainerImage.DockerfilePath) ||
					string.IsNullOrWhiteSpace(localContainerImage.BuildContext))
				{
					throw new InvalidOperationException(
						$"Image '{localContainerImage.ImageName}' does not exist locally and no Dockerfile is configured for worker '{jobName}'. " +
						$"Set LocalContainerImage.DockerfilePath and BuildContext to enable automatic build fallback.");
				}

				logger.LogContainerImageMissing(localContainerImage.ImageName, localContainerImage.DockerfilePath, jobName, payload.JobId);

				await RunDockerAsync([
					"build",
					"-t", localContainerImage.ImageName,
					"-f", localContainerImage.DockerfilePath,
					localContainerImage.BuildContext
				]).ConfigureAwait(false);

				logger.LogContainerImageCached(localContainerImage.ImageName, jobName);
			}

			// Run the container - --rm removes it on exit
			var runArgs = new List<string>
			{
				"run",
				"--rm",
				"-e", $"DOTNET_ENVIRONMENT={hostEnvironment.EnvironmentName}",
				"-e", $"WORKER_PAYLOAD={JsonSerializer.Serialize(payload)}",
			};

			if (environmentVariables is not null)
			{
				foreach (KeyValuePair<string, string> environmentVariable in environmentVariables)
				{
					runArgs.Add("-e");
					runArgs.Add($"{environmentVariable.Key}={environmentVariable.Value}");
				}
			}

			if (localContainerImage.EnableDebugPort)
			{
				runArgs.AddRange(["-p", $"{localContainerImage.DebugPort}:{localContainerImage.DebugPort}", "-e", "WAIT_FOR_DEBUGGER=1"]);
			}

			runArgs.Add(localContainerImage.ImageName);

			if (arguments is not null)
			{
				runArgs.AddRange(arguments);
			}

			logger.LogContainerImageRunning(localContainerImage.ImageName, jobName, payload.JobId);

			await RunDockerAsync(runArgs.ToArray(), captureOutput: true).ConfigureAwait(false);

			logger.LogContainerCompleted(jobName, payload.JobId);
		}
		catch (Exception ex)
		{
			logger.LogContainerRunFailed(ex, jobName, localContainerImage.ImageName, payload.JobId);
		}
	}

	/// <summary>
	/// Checks if a Docker image exists locally by inspecting it.
	/// </summary>
	private async Task<bool> ImageExistsAsync(string imageName)
	{
		// docker image inspect exits 0 if image exists, non-zero if not
		var psi = new ProcessStartInfo
		{
			FileName = "docker",
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};

		psi.ArgumentList.Add("image");
		psi.ArgumentList.Add("inspect");
		psi.ArgumentList.Add("--format");
		psi.ArgumentList.Add("{{.Id}}");
		psi.ArgumentList.Add(imageName);

		using var process = Process.Start(psi)
			?? throw new InvalidOperationException("Failed to start the docker process.");

		await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

		// Exit code 0 = image exists, anything else = doesn't exist
		return process.ExitCode == 0;
	}

	/// <summary>
	/// Runs a docker command, streams output, and throws if exit code is non-zero.
	/// </summary>
	private async Task RunDockerAsync(string[] args, bool captureOutput = false)
	{
		var psi = new ProcessStartInfo
		{
			FileName = "docker",
			UseShellExecute = false,
			RedirectStandardOutput = captureOutput,
			RedirectStandardError = captureOutput,
		};

		foreach (var arg in args)
		{
			psi.ArgumentList.Add(arg);
		}

		using var process = Process.Start(psi)
			?? throw new InvalidOperationException("Failed to start the docker process.");

		if (captureOutput)
		{
			var stdoutTask = process.StandardOutput.ReadToEndAsync();
			var stderrTask = process.StandardError.ReadToEndAsync();

			await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

			var stdout = await stdoutTask.ConfigureAwait(false);
			var stderr = await stderrTask.ConfigureAwait(false);

			if (!string.IsNullOrWhiteSpace(stdout))
			{
				logger.LogDockerStdout(args[0], stdout.TrimEnd());
			}

			if (!string.IsNullOrWhiteSpace(stderr))
			{
				logger.LogDockerStderr(args[0], stderr.TrimEnd());
			}
		}
		else
		{
			await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
		}

		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException($"docker {args[0]} failed with exit code {process.ExitCode}.");
		}
	}
}
