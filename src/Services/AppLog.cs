/*
 * Builds one shared Serilog-backed logger factory on first use and hands out category loggers from
 * it. The minimum level is read once from the first line of a level file in the user folder and
 * falls back to Information. Shutdown disposes the factory and the root logger, and a later Named
 * call configures them again.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using RdpMAN.Services.Logging;

namespace RdpMAN.Services;

public static class AppLog
{
    private static readonly object Gate = new();
    private static ILoggerFactory? _factory;
    private static Logger? _root;

    public static void Configure()
    {
        lock (Gate)
        {
            // Repeated or concurrent calls return here, so only the first call builds the
            // pipeline.
            if (_factory != null) return;

            var levels = new LoggingLevelSwitch(ReadLevel());
            _root = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(levels)
                .WriteTo.Sink(new DaySizedFileSink(AppPaths.Logs, DaySizedFileSink.DefaultMaxBytes), restrictedToMinimumLevel: LogEventLevel.Verbose)
                .CreateLogger();
            // dispose: false leaves the root logger's lifetime to Shutdown, which disposes it
            // separately.
            _factory = new SerilogLoggerFactory(_root, dispose: false);
            _factory.CreateLogger("AppLog").LogInformation("Log basladi surum={Version} seviye={Level}", "Build 1.28", levels.MinimumLevel);
        }
    }

    public static Microsoft.Extensions.Logging.ILogger Named(string category)
    {
        Configure();
        return _factory!.CreateLogger(category);
    }

    public static Microsoft.Extensions.Logging.ILogger For<T>() => Named(typeof(T).Name);

    public static void Shutdown()
    {
        lock (Gate)
        {
            _factory?.Dispose();
            _factory = null;
            _root?.Dispose();
            _root = null;
        }
    }

    private static LogEventLevel ReadLevel()
    {
        try
        {
            if (File.Exists(AppPaths.LogLevelFile))
            {
                var line = File.ReadLines(AppPaths.LogLevelFile).FirstOrDefault()?.Trim();
                // Parsing ignores case; a missing, empty or unrecognised first line falls through
                // to Information, as do read errors.
                if (Enum.TryParse<LogEventLevel>(line, true, out var level)) return level;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return LogEventLevel.Information;
    }
}
