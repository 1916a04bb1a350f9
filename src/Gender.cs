/// <summary>
/// Character gender choices, with Dunno as the zero default value.
/// </summary>
public enum Gender {
    Dunno,
    Cowboy,
    Cowgirl,
    Player
}
