using System.IO;
using System.Net.Http;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PelbeTor.Studio.Core;

namespace PelbeTor.Studio.App;

/// <summary>Factory called by the executable entry point before constructing the window.</summary>
public static class StudioBackendFactory
{
    internal static Version? RunningApplicationVersion { get; } =
        typeof(StudioBackendFactory).Assembly.GetName().Version;

    public static IStudioBackend Create(string[] args)
    {
        // The packaged console discovers itself automatically because it lives in the same directory
        // as the installer executable. This avoids machine-specific paths in source code while still
        // allowing repository and network-share distributions.
        return new CoreStudioBackend(new StudioManager(
            AppContext.BaseDirectory,
            installer: null,
            feedTransport: null,
            downloadTransport: null,
            portableSearchRoots: FindSuiteRoots(AppContext.BaseDirectory).ToArray())
        {
            RunningApplicationVersion = RunningApplicationVersion
        });
    }

    /// <summary>
    /// Walks from the start directory up through at most ten levels, stopping early at the
    /// filesystem root when Parent is null.
    /// </summary>
    private static IEnumerable<string> FindSuiteRoots(string start)
    {
        // Case-insensitive because Windows paths differ only by case for the same folder; this
        // prevents reporting one bundle twice when several rules match it.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DirectoryInfo? cursor = new(start);
        var depth = 0;
        // Lazily yielded, so Create materializes it once with ToArray before handing it to the
        // manager.
        while (cursor is not null && depth < 10)
        {
            // Accept either the suite directory or the desktop bundle directory itself. Users often open
            // a copied child folder inside Explorer; this makes either bundle discoverable by walking up.
            if (cursor.Name.Equals("publish", StringComparison.OrdinalIgnoreCase) &&
                found.Add(cursor.FullName))
            {
                yield return cursor.FullName;
            }

            // Matches a suite root that contains desktop/publish, e.g. walking up from
            // suite/tools/bin finds suite/desktop/publish at the suite level.
            var child = Path.Combine(cursor.FullName, "desktop", "publish");
            if (Directory.Exists(child) && found.Add(child))
            {
                yield return child;
            }

            // When the cursor is the desktop folder itself, its publish child is added; the set
            // keeps it from repeating the match found one level earlier.
            if (cursor.Name.Equals("desktop", StringComparison.OrdinalIgnoreCase))
            {
                var publish = Path.Combine(cursor.FullName, "publish");
                if (Directory.Exists(publish) && found.Add(publish))
                {
                    yield return publish;
                }
            }

            depth++;
            cursor = cursor.Parent;
        }
    }
}
