using System.Collections.Generic;

namespace Substantive.Infrastructure.ContainerJobRunner;

/// <summary>
/// JSON payload passed to the job activity function.
/// </summary>
public sealed record JobPayload(string JobId, Dictionary<string, string> Parameters);
