using System;
using System.IO;

namespace Zenmetix.App.Modules.DocumentEditor
{
    /// <summary>
    /// Root folder for the app's document data.
    /// </summary>
    public static class DocumentPaths
    {
        /// <summary>
        /// A non-empty ZENMETIX_DOCUMENTS_ROOT variable overrides the default folder; an empty one
        /// is ignored.
        /// </summary>
        public static string Root =>
            Environment.GetEnvironmentVariable("ZENMETIX_DOCUMENTS_ROOT") is { Length: > 0 } configured
                ? configured
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmetix", "Belge");
    }
}
