/// <summary>
/// Bit flags for a match check; HasSymbolAndMatch combines both bits as 3.
/// </summary>
internal enum MatchState
{
    HasSymbol = 1 << 0,
    HasMatch = 1 << 1,
    HasSymbolAndMatch = HasSymbol + HasMatch
};
