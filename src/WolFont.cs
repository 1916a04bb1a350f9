/// <summary>
/// Font choices with fixed values: Nil is -1, and the others run from 0 to 2.
/// </summary>
public enum WolFont
{
    Nil = -1,
    Main = 0,
    Alternate = 1,
    Arial = 2
}
