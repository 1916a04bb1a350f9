/// <summary>
/// Three-valued boolean that adds Nil (-1) beside False (0) and True (1).
/// </summary>
public enum TFN
{
    Nil = -1,
    False = 0,
    True = 1
}
