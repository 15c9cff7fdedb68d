using System.Windows;

namespace Zenmetix.App.Documents;

/// <summary>
/// Record equality compares Bytes by array reference, so two copies of identical images are
/// unequal.
/// </summary>
public sealed record EmbeddedImage(byte[] Bytes, string ContentType)
{
    /// <summary>
    /// Natural rendered size in device-independent pixels (1/96 inch units,
    /// the same units WPF uses to lay the frozen visual out).
    /// Null when the size is not known.
    /// </summary>
    public Size? NaturalSize { get; init; }
}
