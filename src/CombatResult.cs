/// <summary>
/// Outcome of a combat encounter, with Nil as the zero, no-result default value.
/// </summary>
public enum CombatResult
{
    Nil,
    Won,
    Lost,
    RanAway,
}
