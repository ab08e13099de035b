/*
 * Runs a job in a registry image by driving the docker command line in the background. RunAsync
 * logs, hands the work to a thread-pool task and returns at once, so callers see neither the job
 * finishing nor it failing. RunContainerAsync logs in when a registry server is set, pulls the
 * image, then runs it with the payload serialized as JSON into an environment variable. It logs
 * any exception instead of rethrowing it. Both docker helpers start a process and turn a non-zero
 * exit code into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Substantive.Infrastructure.ContainerJobRunner;

internal sealed class RemoteContainerImageRunner(IHostEnvironment hostEnvironment, ILogger<RemoteContainerImageRunner> logger) : IContainerJobRunner
{
    private readonly IHostEnvironment hostEnvironment = hostEnvironment;
    private readonly ILogger<RemoteContainerImageRunner> logger = logger;

    public Task RunAsync(DebugJobDefinition definition, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Precondition: in this mode the definition must carry remote image options.
        var remoteContainerImage = definition.RemoteContainerImage!;
        this.logger.LogRemoteContainerRunScheduled(definition.JobName, remoteContainerImage.ImageName, payload.JobId);
        // The discarded task is never awaited and gets no cancellation token, so cancelling the
        // caller's token does not stop the container. Errors reach only the log.
        _ = Task.Run(() => this.RunContainerAsync(remoteContainerImage, definition.JobName, payload, environmentVariables, arguments));
        return Task.CompletedTask;
    }

    private async Task RunContainerAsync(RemoteContainerImageOptions remoteContainerImage, string jobName, JobPayload payload, IReadOnlyDictionary<string, string> environmentVariables, IReadOnlyList<string> arguments)
    {
        try
        {
            // A blank or missing server skips the login step and goes straight to the pull.
            if(!string.IsNullOrWhiteSpace(remoteContainerImage.RegistryServer))
            {
                this.logger.LogRemoteContainerLoggingIn(remoteContainerImage.RegistryServer, jobName, payload.JobId);
                await DockerLoginAsync(remoteContainerImage).ConfigureAwait(false);
            }

            this.logger.LogRemoteContainerPulling(remoteContainerImage.ImageName, jobName, payload.JobId);
            // Output is not redirected here, so pull progress goes to this process's console
            // rather than the log.
            await RunDockerAsync(["pull", remoteContainerImage.ImageName], captureOutput: false).ConfigureAwait(false);

            // --rm removes the container after it exits. The whole payload travels as one variable
            // holding its JSON text.
            var runArgs = new List<string>
            {
                "run",
                "--rm",
                "-e", "DOTNET_ENVIRONMENT=" + this.hostEnvironment.EnvironmentName,
                "-e", "WORKER_PAYLOAD=" + JsonSerializer.Serialize(payload)
            };

            if(environmentVariables is not null)
            {
                // Each pair becomes its own -e flag. ArgumentList passes each entry as a single
                // argument, so values containing spaces need no quoting.
                foreach(var kvp in environmentVariables)
                {
                    runArgs.Add("-e");
                    runArgs.Add($"{kvp.Key}={kvp.Value}");
                }
            }

            if(remoteContainerImage.EnableDebugPort)
            {
                // Publishes the same port number on host and container, for example 5005 maps to
                // 5005, and sets WAIT_FOR_DEBUGGER=1 for the image to read.
                runArgs.AddRange(["-p", $"{remoteContainerImage.DebugPort}:{remoteContainerImage.DebugPort}", "-e", "WAIT_FOR_DEBUGGER=1"]);
            }

            // Order matters: docker treats everything before the image name as run options and
            // everything after it as the container's command arguments.
            runArgs.Add(remoteContainerImage.ImageName);

            if(arguments is not null)
            {
                runArgs.AddRange(arguments);
            }

            this.logger.LogRemoteContainerRunning(remoteContainerImage.ImageName, jobName, payload.JobId);
            // Output is captured, so it reaches the log only after the container exits rather than
            // streaming while it runs.
            await RunDockerAsync([.. runArgs], captureOutput: true).ConfigureAwait(false);

            this.logger.LogRemoteContainerCompleted(jobName, payload.JobId);
        }
        catch (Exception ex)
        {
            // Exceptions stop here because no caller awaits this task.
            this.logger.LogRemoteContainerRunFailed(ex, jobName, remoteContainerImage.ImageName, payload.JobId);
        }
    }

    /// <summary>
    /// Sends the password on standard input via --password-stdin, so it never appears in the
    /// argument list.
    /// </summary>
    private static async Task DockerLoginAsync(RemoteContainerImageOptions remoteContainerImage)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "docker",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        psi.ArgumentList.Add("login");
        psi.ArgumentList.Add("--username");
        psi.ArgumentList.Add(remoteContainerImage.RegistryUsername!);
        psi.ArgumentList.Add("--password-stdin");
        psi.ArgumentList.Add(remoteContainerImage.RegistryServer!);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start the docker process.");
        await process.StandardInput.WriteAsync(remoteContainerImage.RegistryPassword).ConfigureAwait(false);
        // Closing standard input ends the password, letting docker go on.
        process.StandardInput.Close();

        // Both streams are drained while the process runs, so a full pipe buffer cannot stall it.
        // Their text is then discarded.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        await process.WaitForExitAsync().ConfigureAwait(false);
        await stdoutTask.ConfigureAwait(false);
        await stderrTask.ConfigureAwait(false);

        if(process.ExitCode != 0)
        {
            throw new InvalidOperationException($"docker login failed with exit code {process.ExitCode}.");
        }
    }

    /// <summary>
    /// With captureOutput false, the streams stay attached to this process. With true, they are
    /// read fully, and each non-blank one is logged under the subcommand name in args[0].
    /// </summary>
    private async Task RunDockerAsync(string[] args, bool captureOutput = false)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "docker",
            UseShellExecute = false,
            RedirectStandardOutput = captureOutput,
            RedirectStandardError = captureOutput
        };

        foreach(var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start the docker process.");

        if(captureOutput)
        {
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync().ConfigureAwait(false);

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            if(!string.IsNullOrWhiteSpace(stdout))
            {
                this.logger.LogDockerStdout(args[0], stdout.TrimEnd());
            }

            if(!string.IsNullOrWhiteSpace(stderr))
            {
                this.logger.LogDockerStderr(args[0], stderr.TrimEnd());
            }
        }
        else
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
        }

        // A non-zero exit throws after any output has been logged. For example, exit 125 from a
        // run gives "docker run failed with exit code 125".
        if(process.ExitCode != 0)
        {
            throw new InvalidOperationException($"docker {args[0]} failed with exit code {process.ExitCode}.");
        }
    }
}
