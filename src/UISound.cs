/// <summary>
/// NIL = -1 leaves BUTTONCLICK at 0, so the values can index a zero-based table.
/// </summary>
public enum UISound
{
	NIL = -1,

	BUTTONCLICK,    //standard
	BUTTONSELECT,   //mouse over
	BUTTONDIALOG,   //high priority interactions
	INVENTORYOPEN,  //pull out inventory
	INVENTORYCLOSE, //put away inventory

	/// <summary>
	/// Inserting entries here shifts every later value.
	/// </summary>
	CHARACTERSHEETOPEN,
	CHARACTERSHEETCLOSE,
	OPTIONSOPEN,
	OPTIONSCLOSE,
	SETTINGSOPEN,
	SETTINGSCLOSE,
	MAPOPEN,
	MAPCLOSE,
	UPGRADESKILL,
	SFXTEST,
	RETURNTOTITLE,
	DELETECHARCHECK,
	DELETECHARUNCHECK,
	DELETECHARBUTTON,
	DELETECHARCONFIRM,
	DELETECHARCANCEL,
	STOREOPEN,
	STORECLOSE,
	STOREBUYITEM,
	STORESELLITEM,
}
