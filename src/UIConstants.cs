/// <summary>
/// Rich-text tag strings; the bold-blue pair nests color inside bold, so its end tag closes color
/// first.
/// </summary>
public static class UIConstants
{
    public const string BLUE_START = @"<color=blue>";
    public const string BLUE_END = "</color>";

    public const string BOLD_START = "<b>";
    public const string BOLD_END = "</b>";

    public const string BOLD_BLUE_START = BOLD_START + BLUE_START;
    public const string BOLD_BLUE_END = BLUE_END + BOLD_END;
}
