/*
 * Shows a three-panel delete-saves dialog. It starts on the choice panel; DeleteSaves deletes the
 * saves, sets deletedSaves and swaps to the confirmation panel, while Cancel swaps to the
 * cancelled panel. Close only invokes whatever onClose the owner assigned.
 */
using UnityEngine;
using System;

public class DeleteSavesUI : MonoBehaviour {
    public bool deletedSaves { get; private set; }
    public GameObject choiceUI;
    public GameObject confirmationUI;
    public GameObject cancelledUI;
    public Action onClose;

    void Start() {
        choiceUI.SetActive(true);
        confirmationUI.SetActive(false);
        cancelledUI.SetActive(false);
        deletedSaves = false;
    }

    public void DeleteSaves() {
        deletedSaves = true;
        SavedGame.DeleteSaves();
        choiceUI.SetActive(false);
        confirmationUI.SetActive(true);
    }

    public void Cancel() {
        choiceUI.SetActive(false);
        cancelledUI.SetActive(true);
    }

    public void Close() {
        if (onClose != null) onClose();
    }
}
