/*
 * Sends its hotkey to WestOfLoathing.HandleKey when the Button on the same object is clicked.
 * Start fetches that Button without a null check.
 */
using UnityEngine;
using UnityEngine.UI;

public class SimulateKeyButton : MonoBehaviour
{
    public KeyCode hotkey;

    void Start()
    {
        Button b = GetComponent<Button>();
        b.onClick.AddListener(OnButtonClick);
    }

    void OnButtonClick()
    {
        // Simulate a keypress
        WestOfLoathing.instance.HandleKey(hotkey);
    }
}
