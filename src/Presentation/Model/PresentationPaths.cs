/*
 * Resolves the presentation folder from an environment variable, falling back to a per-user local
 * application data path.
 */
using System;
using System.IO;

namespace Zenmetix.App.Modules.Presentation.Model;

public static class PresentationPaths
{
    public static string Root
    {
        get
        {
            string root = Environment.GetEnvironmentVariable("ZENMETIX_PRESENTATION_ROOT");
            // An unset or empty variable selects the fallback; the value is recomputed on every
            // read, so environment changes take effect.
            return string.IsNullOrEmpty(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Sunum")
                : root;
        }
    }
}
