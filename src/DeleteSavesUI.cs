/*
 * Runs a three-panel dialog for wiping saved games. It opens on the choice panel, and DeleteSaves
 * or Cancel swaps that panel for the confirmation or cancelled panel. Close only fires onClose, so
 * the subscriber must hide the dialog itself.
 */
using UnityEngine;

public class DeleteSavesUI : MonoBehaviour
{
    public GameObject choiceUI;
    public GameObject confirmationUI;
    public GameObject cancelledUI;

    // To be invoked when this ui closes.
    public System.Action onClose;

    // Whether or not the player has deleted their save game
    public bool deletedSaves { get; private set; }

    void Start()
    {
        this.choiceUI.SetActive(true);
        this.confirmationUI.SetActive(false);
        this.cancelledUI.SetActive(false);

        this.deletedSaves = false;
    }

    public void DeleteSaves()
    {
        // Set before SavedGame.DeleteSaves runs, so it already reads true if that call throws.
        this.deletedSaves = true;
        SavedGame.DeleteSaves();
        this.choiceUI.SetActive(false);
        this.confirmationUI.SetActive(true);
    }

    public void Cancel()
    {
        this.choiceUI.SetActive(false);
        this.cancelledUI.SetActive(true);
    }

    public void Close()
    {
        if (this.onClose != null)
        {
            this.onClose.Invoke();
        }
    }
}
