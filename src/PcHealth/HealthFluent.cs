namespace Zenmetix.App.Modules.PcHealth;

// Henüz platform düzeyine taşınmayacak kadar yerel olan Health kurucu desteği.
internal static class HealthFluent
{
    /// <summary>
    /// Runs the setup action on the item and returns that same instance, so it can be configured
    /// inside an expression.
    /// </summary>
    public static T Also<T>(this T item, Action<T> setup)
    {
        setup(item);
        return item;
    }
}
