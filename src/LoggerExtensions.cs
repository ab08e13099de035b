/*
 * Defines the structured log events the job runner writes as work moves from scheduling, through
 * image build or pull, to run, output and exit. Each partial method carries a LoggerMessage
 * attribute, and the logging library supplies its body: it fills the named placeholders from the
 * parameters and writes to the ILogger being extended. The class holds no state, so the methods
 * can be called in any order from any thread. Six generic methods pass free text at fixed IDs
 * 10000 to 60000, and only the critical one skips the IsEnabled check. The remaining IDs are
 * grouped by path: 7000x for local processes, 7001x and 7002x for local containers, 7003x for ACA
 * jobs and 7004x for registry pulls.
 */
using Microsoft.Extensions.Logging;

namespace Substantive.Infrastructure.ContainerJobRunner
{
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    internal static partial class LoggerExtensions
    {
        /// <summary>
        /// Log a trace message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 10000, Level = global::Microsoft.Extensions.Logging.LogLevel.Trace, EventName = "GenericTraceLog", SkipEnabledCheck = false, Message = "{message}")]
        public static partial void LogTrace(this global::Microsoft.Extensions.Logging.ILogger logger, string? message, global::System.Exception? exception = null);

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 20000, Level = global::Microsoft.Extensions.Logging.LogLevel.Debug, EventName = "GenericDebugLog", SkipEnabledCheck = false, Message = "{message}")]
        public static partial void LogDebug(this global::Microsoft.Extensions.Logging.ILogger logger, string? message, global::System.Exception? exception = null);

        /// <summary>
        /// Log an information message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 30000, Level = global::Microsoft.Extensions.Logging.LogLevel.Information, EventName = "GenericInformationLog", SkipEnabledCheck = false, Message = "{message}")]
        public static partial void LogInfo(this global::Microsoft.Extensions.Logging.ILogger logger, string? message, global::System.Exception? exception = null);

        /// <summary>
        /// Log a warning message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 40000, Level = global::Microsoft.Extensions.Logging.LogLevel.Warning, EventName = "GenericWarningLog", SkipEnabledCheck = false, Message = "{message}")]
        public static partial void LogWarning(this global::Microsoft.Extensions.Logging.ILogger logger, string? message, global::System.Exception? exception = null);

        /// <summary>
        /// Log an error message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="exception">the error / exception.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 50000, Level = global::Microsoft.Extensions.Logging.LogLevel.Error, EventName = "GenericErrorLog", SkipEnabledCheck = false, Message = "{message}")]
        public static partial void LogError(this global::Microsoft.Extensions.Logging.ILogger logger, global::System.Exception exception, string? message = "");

        /// <summary>
        /// Log a critical message.
        /// </summary>
        /// <param name="logger">The logger to use to log the message.</param>
        /// <param name="exception">the error / exception.</param>
        /// <param name="message">The message to log.</param>
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 60000, Level = global::Microsoft.Extensions.Logging.LogLevel.Critical, EventName = "GenericCriticalLog", SkipEnabledCheck = true, Message = "{message}")]
        public static partial void LogCritical(this global::Microsoft.Extensions.Logging.ILogger logger, global::System.Exception exception, string? message = "");

        /// <summary>
        /// Placeholders bind to parameters by name without regard to case, so {ProcessId} takes
        /// processId. Renaming only one side breaks that match. Each of the four values becomes its
        /// own structured property, so a sink can filter on JobId or ProcessId without parsing the
        /// text.
        /// </summary>
        [LoggerMessage(
            EventId = 70001,
            Level = LogLevel.Information,
            EventName = "JobProcessStarted",
            Message = "Started worker process {ProcessId}. Worker={Worker} Assembly={Assembly} JobId={JobId}")]
        public static partial void LogJobProcessStarted(this global::Microsoft.Extensions.Logging.ILogger logger, int processId, string worker, string assembly, string jobId);

        /// <summary>
        /// Takes a single line, so each line of worker output becomes its own event with a Line
        /// property. The literal "[worker stdout]" prefix sets these apart from the host's own
        /// messages at the same level.
        /// </summary>
        [LoggerMessage(
            EventId = 70002,
            Level = LogLevel.Information,
            EventName = "JobProcessStdout",
            Message = "[worker stdout] {Line}")]
        public static partial void LogJobProcessStdout(this global::Microsoft.Extensions.Logging.ILogger logger, string line);

        /// <summary>
        /// Standard error is written at Warning rather than Information, so a filter set to Warning
        /// keeps worker stderr and drops the stdout events of 70002.
        /// </summary>
        [LoggerMessage(
            EventId = 70003,
            Level = LogLevel.Warning,
            EventName = "JobProcessStderr",
            Message = "[worker stderr] {Line}")]
        public static partial void LogJobProcessStderr(this global::Microsoft.Extensions.Logging.ILogger logger, string line);

        /// <summary>
        /// Shares ProcessId and JobId with 70001, so a start can be matched to its exit. ExitCode
        /// is logged as given at Information, so a nonzero code is not raised to Error by this
        /// event.
        /// </summary>
        [LoggerMessage(
            EventId = 70004,
            Level = LogLevel.Information,
            EventName = "JobProcessExited",
            Message = "Worker process {ProcessId} exited. ExitCode={ExitCode} Worker={Worker} JobId={JobId}")]
        public static partial void LogJobProcessExited(this global::Microsoft.Extensions.Logging.ILogger logger, int processId, int exitCode, string worker, string jobId);

        /// <summary>
        /// Opens the local build-then-run path, IDs 70010 to 70017. The Tag value logged here is
        /// the one that 70011, 70012, 70014 and 70015 later report, so it links those events
        /// together.
        /// </summary>
        [LoggerMessage(
            EventId = 70010,
            Level = LogLevel.Information,
            EventName = "ContainerPipelineScheduled",
            Message = "Scheduling worker container pipeline. Worker={Worker} Tag={Tag} Dockerfile={Dockerfile} JobId={JobId}")]
        public static partial void LogContainerPipelineScheduled(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string tag, string dockerfile, string jobId);

        /// <summary>
        /// Carries Tag and Worker but no JobId, so a build event links back to its job only through
        /// the tag logged in 70010.
        /// </summary>
        [LoggerMessage(
            EventId = 70011,
            Level = LogLevel.Information,
            EventName = "ContainerImageBuilding",
            Message = "Building worker image {Tag}. Worker={Worker}")]
        public static partial void LogContainerImageBuilding(this global::Microsoft.Extensions.Logging.ILogger logger, string tag, string worker);

        /// <summary>
        /// Logs the same tag as the build step, which marks that the run uses the image just built
        /// under that tag.
        /// </summary>
        [LoggerMessage(
            EventId = 70012,
            Level = LogLevel.Information,
            EventName = "ContainerRunning",
            Message = "Running worker container {Tag}. Worker={Worker} JobId={JobId}")]
        public static partial void LogContainerRunning(this global::Microsoft.Extensions.Logging.ILogger logger, string tag, string worker, string jobId);

        /// <summary>
        /// The text matches 70044 word for word; only EventId 70013 and EventName
        /// ContainerCompleted show that the run came from the local build path.
        /// </summary>
        [LoggerMessage(
            EventId = 70013,
            Level = LogLevel.Information,
            EventName = "ContainerCompleted",
            Message = "Worker container completed successfully. Worker={Worker} JobId={JobId}")]
        public static partial void LogContainerCompleted(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string jobId);

        /// <summary>
        /// The Exception parameter is not a placeholder. The library attaches it as the event's
        /// exception, so the text names only Worker, Tag and JobId while the stack trace travels
        /// with the event separately.
        /// </summary>
        [LoggerMessage(
            EventId = 70014,
            Level = LogLevel.Error,
            EventName = "ContainerPipelineFailed",
            Message = "Worker container pipeline failed. Worker={Worker} Tag={Tag} JobId={JobId}")]
        public static partial void LogContainerPipelineFailed(this global::Microsoft.Extensions.Logging.ILogger logger, global::System.Exception exception, string worker, string tag, string jobId);

        /// <summary>
        /// Logs only the tag, so a removal ties back to its job through the Tag value of 70010.
        /// </summary>
        [LoggerMessage(
            EventId = 70015,
            Level = LogLevel.Information,
            EventName = "ContainerImageRemoving",
            Message = "Removing worker image {Tag}")]
        public static partial void LogContainerImageRemoving(this global::Microsoft.Extensions.Logging.ILogger logger, string tag);

        /// <summary>
        /// Command fills the bracketed prefix. For example, Command "build" with Output "done"
        /// renders as "[docker build stdout] done", and both values also stay as separate
        /// properties.
        /// </summary>
        [LoggerMessage(
            EventId = 70016,
            Level = LogLevel.Information,
            EventName = "DockerCommandStdout",
            Message = "[docker {Command} stdout] {Output}")]
        public static partial void LogDockerStdout(this global::Microsoft.Extensions.Logging.ILogger logger, string command, string output);

        /// <summary>
        /// Uses Warning for the same reason as 70003: stderr from a docker command stays visible
        /// when a filter drops Information.
        /// </summary>
        [LoggerMessage(
            EventId = 70017,
            Level = LogLevel.Warning,
            EventName = "DockerCommandStderr",
            Message = "[docker {Command} stderr] {Output}")]
        public static partial void LogDockerStderr(this global::Microsoft.Extensions.Logging.ILogger logger, string command, string output);

        /// <summary>
        /// Starts the path that runs a named image, IDs 70020 to 70024. This path logs Image where
        /// the build path logs Tag.
        /// </summary>
        [LoggerMessage(
            EventId = 70020,
            Level = LogLevel.Information,
            EventName = "ContainerRunScheduled",
            Message = "Scheduling worker container run. Worker={Worker} Image={Image} JobId={JobId}")]
        public static partial void LogContainerRunScheduled(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string image, string jobId);

        /// <summary>
        /// Logged at Warning because the run falls back to a build from the given Dockerfile. 70022
        /// is the event that reports such an image as built and cached.
        /// </summary>
        [LoggerMessage(
            EventId = 70021,
            Level = LogLevel.Warning,
            EventName = "ContainerImageMissing",
            Message = "Image {Image} not found locally. Falling back to build from {Dockerfile}. Worker={Worker} JobId={JobId}")]
        public static partial void LogContainerImageMissing(this global::Microsoft.Extensions.Logging.ILogger logger, string image, string dockerfile, string worker, string jobId);

        /// <summary>
        /// An image-level event with no JobId, since the cached image is meant for later runs as
        /// well as the current one.
        /// </summary>
        [LoggerMessage(
            EventId = 70022,
            Level = LogLevel.Information,
            EventName = "ContainerImageCached",
            Message = "Image {Image} built and cached for future runs. Worker={Worker}")]
        public static partial void LogContainerImageCached(this global::Microsoft.Extensions.Logging.ILogger logger, string image, string worker);

        /// <summary>
        /// The text is identical to 70043, so only EventId 70023 and EventName
        /// ContainerImageRunning mark this as the local image path.
        /// </summary>
        [LoggerMessage(
            EventId = 70023,
            Level = LogLevel.Information,
            EventName = "ContainerImageRunning",
            Message = "Running worker container. Image={Image} Worker={Worker} JobId={JobId}")]
        public static partial void LogContainerImageRunning(this global::Microsoft.Extensions.Logging.ILogger logger, string image, string worker, string jobId);

        /// <summary>
        /// As in 70014, the exception goes first and is attached to the event rather than formatted
        /// into the text.
        /// </summary>
        [LoggerMessage(
            EventId = 70024,
            Level = LogLevel.Error,
            EventName = "ContainerRunFailed",
            Message = "Worker container run failed. Worker={Worker} Image={Image} JobId={JobId}")]
        public static partial void LogContainerRunFailed(this global::Microsoft.Extensions.Logging.ILogger logger, global::System.Exception exception, string worker, string image, string jobId);

        /// <summary>
        /// Begins the registry path, 70040 to 70045, where each of the login, pull and run steps
        /// carries Worker and JobId. EventIds only need to be unique, so it does not matter that
        /// this block sits before 70030 in the class.
        /// </summary>
        [LoggerMessage(
            EventId = 70040,
            Level = LogLevel.Information,
            EventName = "RemoteContainerRunScheduled",
            Message = "Scheduling remote container run. Worker={Worker} Image={Image} JobId={JobId}")]
        public static partial void LogRemoteContainerRunScheduled(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string image, string jobId);

        /// <summary>
        /// The parameters are registry, worker and jobId, so the event records which registry the
        /// login targets, not its outcome.
        /// </summary>
        [LoggerMessage(
            EventId = 70041,
            Level = LogLevel.Information,
            EventName = "RemoteContainerLoggingIn",
            Message = "Authenticating with registry {Registry}. Worker={Worker} JobId={JobId}")]
        public static partial void LogRemoteContainerLoggingIn(this global::Microsoft.Extensions.Logging.ILogger logger, string registry, string worker, string jobId);

        /// <summary>
        /// Pairs with 70043 through Image and JobId, so the time between pull and run can be read
        /// from the two events.
        /// </summary>
        [LoggerMessage(
            EventId = 70042,
            Level = LogLevel.Information,
            EventName = "RemoteContainerPulling",
            Message = "Pulling image {Image}. Worker={Worker} JobId={JobId}")]
        public static partial void LogRemoteContainerPulling(this global::Microsoft.Extensions.Logging.ILogger logger, string image, string worker, string jobId);

        /// <summary>
        /// Same text as 70023; EventId 70043 and EventName RemoteContainerRunning tell the
        /// pulled-image path apart.
        /// </summary>
        [LoggerMessage(
            EventId = 70043,
            Level = LogLevel.Information,
            EventName = "RemoteContainerRunning",
            Message = "Running worker container. Image={Image} Worker={Worker} JobId={JobId}")]
        public static partial void LogRemoteContainerRunning(this global::Microsoft.Extensions.Logging.ILogger logger, string image, string worker, string jobId);

        /// <summary>
        /// Same text as 70013; filter on EventId or EventName to count completions of pulled images
        /// alone.
        /// </summary>
        [LoggerMessage(
            EventId = 70044,
            Level = LogLevel.Information,
            EventName = "RemoteContainerCompleted",
            Message = "Worker container completed successfully. Worker={Worker} JobId={JobId}")]
        public static partial void LogRemoteContainerCompleted(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string jobId);

        /// <summary>
        /// Same text as 70024. The exception is attached to the event, and EventId 70045 marks a
        /// failure on the registry path.
        /// </summary>
        [LoggerMessage(
            EventId = 70045,
            Level = LogLevel.Error,
            EventName = "RemoteContainerRunFailed",
            Message = "Worker container run failed. Worker={Worker} Image={Image} JobId={JobId}")]
        public static partial void LogRemoteContainerRunFailed(this global::Microsoft.Extensions.Logging.ILogger logger, global::System.Exception exception, string worker, string image, string jobId);

        /// <summary>
        /// Warning because the named job was not found and is being created during the request. The
        /// quotes around JobName are literal and appear in the rendered text.
        /// </summary>
        [LoggerMessage(
            EventId = 70030,
            Level = LogLevel.Warning,
            EventName = "AcaJobProvisioning",
            Message = "ACA Job '{JobName}' not found. Provisioning on the fly. Worker={Worker} JobId={JobId}")]
        public static partial void LogAcaJobProvisioning(this global::Microsoft.Extensions.Logging.ILogger logger, string jobName, string worker, string jobId);

        /// <summary>
        /// Shares JobName, Worker and JobId with 70030, so a provisioning attempt can be matched to
        /// its success.
        /// </summary>
        [LoggerMessage(
            EventId = 70031,
            Level = LogLevel.Information,
            EventName = "AcaJobProvisioned",
            Message = "ACA Job '{JobName}' provisioned successfully. Worker={Worker} JobId={JobId}")]
        public static partial void LogAcaJobProvisioned(this global::Microsoft.Extensions.Logging.ILogger logger, string jobName, string worker, string jobId);

        /// <summary>
        /// ResourceId carries the job's resource identifier at start time, alongside the JobId used
        /// in every other event on this path.
        /// </summary>
        [LoggerMessage(
            EventId = 70032,
            Level = LogLevel.Information,
            EventName = "AcaJobStarting",
            Message = "Starting ACA Job. Worker={Worker} ResourceId={ResourceId} JobId={JobId}")]
        public static partial void LogAcaJobStarting(this global::Microsoft.Extensions.Logging.ILogger logger, string worker, string resourceId, string jobId);

        /// <summary>
        /// Only JobId is logged. The text calls the execution fire-and-forget, and this class
        /// defines no later event for this path than 70034.
        /// </summary>
        [LoggerMessage(
            EventId = 70033,
            Level = LogLevel.Information,
            EventName = "AcaJobExecutionStarted",
            Message = "ACA Job execution triggered (fire-and-forget). JobId={JobId}")]
        public static partial void LogAcaJobExecutionStarted(this global::Microsoft.Extensions.Logging.ILogger logger, string jobId);

        /// <summary>
        /// Renders an Azure CLI command as a single Information message. JobResourceId is the only
        /// structured property and is substituted after --ids, so the rendered line can be copied
        /// and run as it stands.
        /// </summary>
        [LoggerMessage(
            EventId = 70034,
            Level = LogLevel.Information,
            EventName = "AcaJobLogAnalyticsHint",
            Message = "To verify worker logs: az containerapp job execution list --ids {JobResourceId} --output table")]
        public static partial void LogAcaJobLogAnalyticsHint(this global::Microsoft.Extensions.Logging.ILogger logger, string jobResourceId);
    }
}
