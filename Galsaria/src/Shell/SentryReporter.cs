/*
 * Sets up crash reporting to Sentry and strips reports down before they leave the process. Start
 * reads a DSN from assembly metadata and validates it. When reporting is enabled it initializes
 * the SDK through Configure, which turns off automatic collection and registers Scrub as the
 * before-send hook. Capture and Flush do nothing unless Start succeeded. Scrub clears identifying
 * fields and drops the whole event when breadcrumbs or extras cannot be emptied or filtered. It
 * keeps only allowed tags and extras and rebuilds contexts from a fixed set of fields.
 */
using System.Reflection;
using Sentry;
using Galsaria.Core;

namespace Galsaria.Shell;

/// Converts .NET failures into scrubbed EU Sentry reports.
internal static class SentryReporter
{
    private const string HResultKey = "HResult";

    /// <summary>
    /// Set only after SentrySdk.Init returns without throwing. Nothing here resets it, so disposing
    /// the returned lifetime does not make Capture or Flush stop calling the SDK.
    /// </summary>
    private static bool _isStarted;

    public static IDisposable Start(string? version, bool isOff)
    {
        var dsn = SentryConfig.ValidateEuDsn(DsnFromAssembly());
        // Both the opt-out and a DSN that fails validation return the shared do-nothing
        // disposable, so callers can always dispose whatever Start returns.
        if (isOff || dsn is null)
        {
            return NoReporter.Instance;
        }

        try
        {
            var lifetime = SentrySdk.Init(options =>
            {
                Configure(options, dsn, version);
            });
            _isStarted = true;
            return lifetime;
        }
        catch (ArgumentException)
        {
            // When Init throws ArgumentException, reporting stays off and _isStarted stays false.
            return NoReporter.Instance;
        }
    }

    public static void Capture(Exception error, string mechanism)
    {
        if (!_isStarted)
        {
            return;
        }

        // Marks the exception as unhandled, under the caller's mechanism name, before capturing
        // it.
        error.SetSentryMechanism(mechanism, handled: false);
        SentrySdk.CaptureException(error);
    }

    public static void Flush(TimeSpan timeout)
    {
        if (_isStarted)
        {
            SentrySdk.Flush(timeout);
        }
    }

    private static void Configure(SentryOptions options, Uri dsn, string? version)
    {
        options.Dsn = dsn.AbsoluteUri;
        options.Release = "galsaria-windows@" + (version?.Split('+')[0] ?? "unknown");
        options.SendDefaultPii = false;
        options.IsGlobalModeEnabled = true;
        options.AutoSessionTracking = false;
        options.MaxBreadcrumbs = 0;
        options.ServerName = null;
        options.AttachStacktrace = true;
        options.CaptureFailedRequests = false;
        options.DisableSentryHttpMessageHandler = true;
        options.DisableFileWrite = true;
        options.CacheDirectoryPath = null;
        options.DisableDiagnosticSourceIntegration();
        options.DisableSystemDiagnosticsMetricsIntegration();
        options.DisableAppDomainUnhandledExceptionCapture();
        options.DisableUnobservedTaskExceptionCapture();
        options.ShutdownTimeout = TimeSpan.FromSeconds(2);
        // Returning null from this hook discards every breadcrumb when it is recorded, alongside
        // MaxBreadcrumbs = 0.
        options.SetBeforeBreadcrumb(_ => null);
        options.SetBeforeSend((report, _) => Scrub(report));
    }

    internal static SentryEvent? Scrub(SentryEvent report)
    {
        report.User = new SentryUser();
        report.Request = new SentryRequest();
        report.ServerName = null;
        report.Message = null;
        // Returning null from before-send drops the event. Empty clears a mutable breadcrumb list
        // as a side effect. Because of short-circuiting, extras are filtered only after
        // breadcrumbs are confirmed empty.
        if (!Empty(report.Breadcrumbs) || !KeepAllowed(report.Extra))
        {
            return null;
        }

        // The keys are copied to an array first because the loop sets and unsets tags while
        // iterating.
        foreach (var name in report.Tags.Keys.ToArray())
        {
            if (SentryScrubber.AllowedTags.Contains(name))
            {
                report.SetTag(name, SentryScrubber.Scrub(report.Tags[name]));
            }
            else
            {
                report.UnsetTag(name);
            }
        }

        KeepAllowed(report.Contexts);

        foreach (var exception in report.SentryExceptions ?? [])
        {
            exception.Value = null;
            var mechanism = exception.Mechanism;
            if (mechanism is not null)
            {
                mechanism.Description = SentryScrubber.Scrub(mechanism.Description);
                // Every mechanism data entry except "HResult" is removed. The keys are copied
                // first so they can be removed during the loop.
                foreach (var key in mechanism.Data.Keys.Where(key => key != HResultKey).ToArray())
                {
                    mechanism.Data.Remove(key);
                }
            }

            ScrubFrames(exception.Stacktrace);
        }

        foreach (var thread in report.SentryThreads ?? [])
        {
            thread.Name = SentryScrubber.Scrub(thread.Name);
            ScrubFrames(thread.Stacktrace);
        }

        foreach (var image in report.DebugImages ?? new List<Sentry.Protocol.DebugImage>())
        {
            image.CodeFile = SentryScrubber.Scrub(image.CodeFile);
            image.DebugFile = SentryScrubber.Scrub(image.DebugFile);
        }

        return report;
    }

    private static void KeepAllowed(SentryContexts contexts)
    {
        var device = contexts.Device;
        var operatingSystem = contexts.OperatingSystem;
        var app = contexts.App;
        var runtime = contexts.Runtime;
        // The four contexts are read before Clear and then rebuilt with only the listed fields.
        // Any other context kind does not survive.
        contexts.Clear();
        contexts["device"] = new Sentry.Protocol.Device
        {
            Architecture = device.Architecture,
            Model = device.Model,
            ModelId = device.ModelId,
            Family = device.Family,
            MemorySize = device.MemorySize,
        };
        contexts["os"] = new Sentry.Protocol.OperatingSystem
        {
            Name = operatingSystem.Name,
            Version = operatingSystem.Version,
            Build = operatingSystem.Build,
            KernelVersion = operatingSystem.KernelVersion,
            RawDescription = SentryScrubber.Scrub(operatingSystem.RawDescription),
        };
        contexts["app"] = new Sentry.Protocol.App
        {
            Identifier = app.Identifier,
            Name = SentryScrubber.Scrub(app.Name),
            Version = app.Version,
            Build = app.Build,
            BuildType = app.BuildType,
        };
        contexts["runtime"] = new Sentry.Protocol.Runtime
        {
            Name = runtime.Name,
            Version = runtime.Version,
            RawDescription = runtime.RawDescription,
            Identifier = runtime.Identifier,
        };
    }

    /// <summary>
    /// Returns true when the collection is empty or could be cleared, for example a List of three
    /// breadcrumbs is cleared and yields true. A read-only or non-ICollection collection with items
    /// yields false.
    /// </summary>
    private static bool Empty<T>(IReadOnlyCollection<T> items)
    {
        if (items.Count == 0)
        {
            return true;
        }

        if (items is not ICollection<T> mutable || mutable.IsReadOnly)
        {
            return false;
        }

        mutable.Clear();
        return true;
    }

    /// <summary>
    /// An extra survives only if its key is an allowed tag and its value is a string. An allowed
    /// key holding an int, for example, is removed. A non-empty read-only dictionary returns false,
    /// which makes Scrub drop the event.
    /// </summary>
    private static bool KeepAllowed(IReadOnlyDictionary<string, object> extra)
    {
        if (extra.Count == 0)
        {
            return true;
        }

        if (extra is not IDictionary<string, object> mutable || mutable.IsReadOnly)
        {
            return false;
        }

        foreach (var name in mutable.Keys.ToArray())
        {
            if (!SentryScrubber.AllowedTags.Contains(name))
            {
                mutable.Remove(name);
            }
            else if (mutable[name] is string value)
            {
                mutable[name] = SentryScrubber.Scrub(value);
            }
            else
            {
                mutable.Remove(name);
            }
        }

        return true;
    }

    private static void ScrubFrames(SentryStackTrace? stack)
    {
        // A null stack trace or a null frame list falls back to an empty list, so the loop does
        // nothing.
        foreach (var frame in stack?.Frames ?? new List<SentryStackFrame>())
        {
            frame.FileName = SentryScrubber.Scrub(frame.FileName);
            frame.AbsolutePath = SentryScrubber.Scrub(frame.AbsolutePath);
            frame.Package = SentryScrubber.Scrub(frame.Package);
            frame.Module = SentryScrubber.Scrub(frame.Module);
            frame.ContextLine = null;
            frame.PreContext.Clear();
            frame.PostContext.Clear();
            frame.Vars.Clear();
        }
    }

    private static string? DsnFromAssembly()
    {
        // Takes the first AssemblyMetadata attribute keyed "GalsariaSentryDsn". When it is absent
        // the result is null, and Start returns the do-nothing reporter.
        return typeof(SentryReporter).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "GalsariaSentryDsn")?.Value;
    }

    /// <summary>
    /// A single shared instance is returned whenever reporting is off. Its Dispose does nothing.
    /// </summary>
    private sealed class NoReporter : IDisposable
    {
        public static readonly NoReporter Instance = new();

        public void Dispose()
        {
        }
    }
}
