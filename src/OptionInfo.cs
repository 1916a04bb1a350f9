/// <summary>
/// Holds one option's flag, display name, checked and unchecked tooltips, and four boolean
/// settings.
/// </summary>
public struct OptionInfo
{
    public string flag;
    public string displayName;
    public string tooltipChecked;
    public string tooltipUnchecked;
    public bool always;
    public bool invert;
    public bool title;
    public bool combat;
}
