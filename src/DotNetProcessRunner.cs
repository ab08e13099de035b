/*
 * The worker is launched as a child process, with its assembly path as the first argument and the
 * payload passed as JSON in WORKER_PAYLOAD. The returned task completes once the process has
 * started, not when it exits. A background task then forwards each line of stdout and stderr to
 * the logger, logs the exit code and disposes the process.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// Runs the target worker as a console .NET process.
/// Used for debugging in Visual Studio.
/// </summary>
sealed class DotNetProcessRunner(
	IHostEnvironment hostEnvironment,
	ILogger<DotNetProcessRunner> logger
	) : IContainerJobRunner
{
	/// <inheritdoc/>
	public Task RunAsync(DebugJobDefinition definition, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string>? arguments, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(payload);

		// The null-forgiving operator relies on the facade having already confirmed that
		// DotNetProcess and AssemblyPath are set.
		var dotNetProcess = definition.DotNetProcess!;

		var startInfo = new ProcessStartInfo
		{
			FileName = dotNetProcess.ExecutablePath,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};

		// ArgumentList quotes each entry on its own. The assembly goes first so the executable
		// runs it, and caller arguments follow it.
		startInfo.ArgumentList.Add(dotNetProcess.AssemblyPath!);

		if (arguments is not null)
		{
			foreach (var arg in arguments)
			{
				startInfo.ArgumentList.Add(arg);
			}
		}

		startInfo.Environment["DOTNET_ENVIRONMENT"] = hostEnvironment.EnvironmentName;
		startInfo.Environment["WORKER_PAYLOAD"] = JsonSerializer.Serialize(payload);

		// Caller variables are applied after the two defaults, so they override DOTNET_ENVIRONMENT
		// or WORKER_PAYLOAD when they share a key.
		if (environmentVariables is not null)
		{
			foreach (KeyValuePair<string, string> environmentVariable in environmentVariables)
			{
				startInfo.Environment[environmentVariable.Key] = environmentVariable.Value;
			}
		}

		var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start the worker process.");

		logger.LogJobProcessStarted(process.Id, definition.JobName, dotNetProcess.AssemblyPath!, payload.JobId);

		_ = Task.Run(async () =>
		{
			// Handlers must be attached before BeginOutputReadLine. A null Data value marks the
			// end of a stream and is skipped.
			process.OutputDataReceived += (_, e) =>
			{
				if (e.Data is not null)
				{
					logger.LogJobProcessStdout(e.Data);
				}
			};
			process.ErrorDataReceived += (_, e) =>
			{
				if (e.Data is not null)
				{
					logger.LogJobProcessStderr(e.Data);
				}
			};

			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			// Waiting with CancellationToken.None keeps the exit logging and disposal from being
			// skipped.
			await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);

			logger.LogJobProcessExited(process.Id, process.ExitCode, definition.JobName, payload.JobId);
			// The process is disposed only after ExitCode and Id have been read for the log entry.
			process.Dispose();
		}, CancellationToken.None);

		return Task.CompletedTask;
	}
}
