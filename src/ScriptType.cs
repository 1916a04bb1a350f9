/// <summary>
/// Kinds of script presentation, ranging from dialog and popups to silent movie.
/// </summary>
public enum ScriptType
{
    Dialog,
    Popup,
    InventoryPopup,
    SilentMovie,
    TopTitlePopup,
}
