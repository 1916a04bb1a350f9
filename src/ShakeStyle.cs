/// <summary>
/// Shake directions: horizontal only, vertical only, or in any direction.
/// </summary>
public enum ShakeStyle
{
    Horizontal,
    Vertical,
    Anywhere
}
