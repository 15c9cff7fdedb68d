using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;

namespace Zenmetix.App.Modules.Assistant;

public sealed partial class AssistantView : Grid
{
    /// <summary>Sayfadaki bağlantı: yalnızca http, https ve mailto adresleri varsayılan programla açılır.</summary>
    private static void OpenLink(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)
            || target.Scheme is not ("http" or "https" or "mailto")) return;
        try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }
}
