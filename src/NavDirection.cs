/// <summary>
/// Navigation directions, with None as the zero default value.
/// </summary>
public enum NavDirection
{
    None,
    Left,
    Right,
    Up,
    Down
}
