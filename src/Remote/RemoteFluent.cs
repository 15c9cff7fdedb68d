using System;

namespace Zenmetix.App.Modules.Remote;

/// <summary>
/// Nesneyi verilen kurulum eylemiyle ayarlayıp aynı nesneyi döndüren yardımcı; her seferinde
/// ayrı bir blok açmaya gerek bırakmaz.
/// </summary>
internal static class RemoteFluent
{
    /// <summary>
    /// Returns the same instance after setup runs, so configuration can be chained inside an
    /// expression.
    /// </summary>
    public static T With<T>(this T item, Action<T> setup)
    {
        setup(item);
        return item;
    }
}
