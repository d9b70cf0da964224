using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Il2CppInterop.Common;

/// <summary>
/// The runtime's log sink. It discards everything until the host installs its own logger.
/// </summary>
public static class Logger
{
    public static ILogger Instance { get; set; } = NullLogger.Instance;
}
