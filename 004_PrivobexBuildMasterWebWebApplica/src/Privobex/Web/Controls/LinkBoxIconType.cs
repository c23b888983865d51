namespace Privobex.Web.Controls;

/// <summary>
/// Identifies the type of icon displayed in an <see cref="LinkBox"/>.
/// </summary>
public enum LinkBoxIconType
{
    /// <summary>
    /// The icon is specified as a CSS class.
    /// </summary>
    Class,
    /// <summary>
    /// The icon is specified inside the LinkBox widget.
    /// </summary>
    Content,
    /// <summary>
    /// The icon is an image.
    /// </summary>
    Image
}
