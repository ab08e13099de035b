using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Runs the target worker in a locally built Docker container.
///
/// The container pipeline executes three steps sequentially:
/// <list type="number">
///   <item><description>docker build [--no-cache] -t [image] -f [dockerfile] [buildContext]</description></item>
///   <item><description>docker run --rm [image]</description></item>
///   <item><description>docker rmi [image]</description></item>
/// </list>
///
/// The <c>finally</c> block in the target guarantees the image is always removed, 
/// whether the worker succeeds, fails, or throws
///
/// Used for local integration testing against the same image that will be deployed.
/// </summary>
sealed class LocalContainerRunner(
	IHostEnvironment hostEnvironment,
	ILogger<LocalContainerRunner> logger
	) : IContainerJobRunner
{
	/// <inheritdoc/>
	public Task RunAsync(DebugJobDefinition definition, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string>? arguments, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(payload);

		var localContainer = definition.LocalContainer!;

		var imageTag = $"worker-local:{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";

		logger.LogContainerPipelineScheduled(definition.JobName, imageTag, localContainer.DockerfilePath!, payload.JobId);

		_ = Task.Run(() => RunPipelineAsync(
			localContainer,
			definition.JobName,
			payload,
			imageTag,
			environmentVariables,
			arguments), CancellationToken.None);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Builds the image, runs it, and removes it while streaming all output in real time.
	/// Logs a summary on completion or failure.
	/// </summary>
	private async Task RunPipelineAsync(
		LocalContainerOptions localContainer,
		string jobName,
		JobPayload payload,
		string imageTag,
		IReadOnlyDictionary<string, string> environmentVariables,
		IReadOnlyList<string>? arguments)
	{
		try
		{
			// Build
			// docker build [--no-cache] -t [image] -f [dockerfile] [buildContext]
			logger.LogContainerImageBuilding(imageTag, jobName);

			await this.RunDockerAsync([
				"build",
				.. localContainer.NoCache ? ["--no-cache"] : Array.Empty<string>(),
				"-t", imageTag,
				"-f", localContainer.DockerfilePath!,
				localContainer.BuildContext!
			]).ConfigureAwait(false);

			// Build the argument list for docker run.
			// Env vars and the serialized payload are passed to the child container via -e flags,
			// mirroring what the parent container will do when spawning worker containers in ACA.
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

			if (localContainer.EnableDebugPort)
			{
				runArgs.AddRange(["-p", $"{localContainer.DebugPort}:{localContainer.DebugPort}", "-e", "WAIT_FOR_DEBUGGER=1"]);
			}

			runArgs.Add(imageTag);

			if (arguments is not null)
			{
				runArgs.AddRange(arguments);
			}

			logger.LogContainerRunning(imageTag, jobName, payload.JobId);

			await RunDockerAsync(runArgs.ToArray(), captureOutput: true).ConfigureAwait(false);

			logger.LogContainerCompleted(jobName, payload.JobId);
		}
		catch (Exception ex)
		{
			// Log the error but do not rethrow.
			// _ = Task.Run() so there is no caller awaiting this task who could observe the exception.
			logger.LogContainerPipelineFailed(ex, jobName, imageTag, payload.JobId);
		}
		finally
		{
			// Always remove the image — success, failure, or exception
			logger.LogContainerImageRemoving(imageTag);
			await RunDockerAsync(["rmi", "--force", imageTag]).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Runs a <c>docker</c> command and throws if the exit code is non-zero.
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
			// Read stdout and stderr concurrently to avoid pipe-buffer deadlock.
			// Both streams are fully buffered before logging so the output appears together.
			var stdoutTask = process.StandardOutput.ReadToEndAsync();
			var stderrTask = process.StandardError.ReadToEndAsync();

			await process.WaitForExitAsync().ConfigureAwait(false);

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
			await process.WaitForExitAsync().ConfigureAwait(false);
		}

		if (process.ExitCode != 0)
		{
			throw new InvalidOperationException($"docker {args[0]} failed with exit code {process.ExitCode}.");
		}
	}
}
