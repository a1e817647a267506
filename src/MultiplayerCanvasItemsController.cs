/*
 * Holds the editor-assigned HUD, lobby, game-over and dialog elements, and gives callers one-line
 * methods that show, hide or fill them. Most toggles switch a whole GameObject with SetActive. The
 * opponent name and opponent targets-remaining pairs only flip their Text components' enabled
 * flag, so their GameObjects stay active. No state is kept beyond these references, and a
 * reference left empty in the editor makes its methods fail when they are called.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implementing MultiplayerLobbyListener lets this component stand behind the interface that
/// MultiplayerController uses to call setLobbyDialogText and hideLobbyDialog.
/// </summary>
public class MultiplayerCanvasItemsController : MonoBehaviour, MultiplayerLobbyListener {

    // drag canvas items into the editor

    public GameObject crosshair;
    public GameObject titleGraphics;
    public GameObject envVariablesGraphics;
    public GameObject zoomButton;
    public GameObject debugText1;
    public GameObject debugText2;
    public GameObject reloadingText;
    public GameObject roundsRemaining;
    public GameObject lobbyDialog;
    public GameObject gameoverGraphics;
    public GameObject toMenuGameoverButton;
    public GameObject gameoverStatsGraphics;
    public GameObject quitButton;
    public GameObject quitConfirmationModal;
    public GameObject NetworkErrorDialog;
    public GameObject SearchingAnimatedText;

    /// <summary>
    /// These are Text components rather than GameObjects, so the setters below write their text
    /// directly and the opponent methods toggle them through enabled.
    /// </summary>
    public Text ammoText;
    public Text envVarsText;
    public Text lobbyDialogText;
    public Text opponentTargetsRemainingNumber;
    public Text opponentTargetsRemainingTitle;
    public Text gameoverText;
    public Text gameoverStatsText;
    /// <summary>
    /// The button and its label are separate references, because enable and disable change both its
    /// interactability and the label's wording.
    /// </summary>
    public Button startMatchmakingButton;
    public Text startMatchmakingButtonText;
    public Text opponentNameTitle;
    public Text opponentName;

    // toggle canvas items

    public void showCrosshair()
    {
        crosshair.SetActive(true);
    }

    public void showTitleGraphics()
    {
        titleGraphics.SetActive(true);
    }

    public void showEnvVariablesGraphics()
    {
        envVariablesGraphics.SetActive(true);
    }

    public void showZoomButton()
    {
        zoomButton.SetActive(true);
    }

    public void showDebugText1()
    {
        debugText1.SetActive(true);
    }

    public void showDebugText2()
    {
        debugText2.SetActive(true);
    }

    public void showReloadingText()
    {
        reloadingText.SetActive(true);
    }

    public void showRoundsRemaining()
    {
        roundsRemaining.SetActive(true);
    }

    public void showLobbyDialog()
    {
        lobbyDialog.SetActive(true);
    }

    public void showGameoverGraphics()
    {
        gameoverGraphics.SetActive(true);
    }

    public void showToMenuGameoverButton()
    {
        toMenuGameoverButton.SetActive(true);
    }

    public void showGameoverStats()
    {
        gameoverStatsGraphics.SetActive(true);
    }

    public void showQuitButton()
    {
        quitButton.SetActive(true);
    }

    public void showQuitConfirmationModal()
    {
        quitConfirmationModal.SetActive(true);
    }

    public void showStartMatchmakingButton()
    {
        // A Button is a component, so its GameObject is activated to make it visible.
        startMatchmakingButton.gameObject.SetActive(true);
    }

    public void showAnimatedSearchingText()
    {
        SearchingAnimatedText.SetActive(true);
    }

    public void showOpponentNameInfo()
    {
        // Only the Text components are enabled here, and they render only while their GameObjects
        // and parents are also active.
        opponentNameTitle.enabled = true;
        opponentName.enabled = true;
    }

    public void showOpponentInfo()
    {
        opponentTargetsRemainingNumber.enabled = true;
        opponentTargetsRemainingTitle.enabled = true;
    }

    public void hideCrosshair()
    {
        crosshair.SetActive(false);
    }

    public void hideTitleGraphics()
    {
        titleGraphics.SetActive(false);
    }

    public void hideEnvVariablesGraphics()
    {
        envVariablesGraphics.SetActive(false);
    }

    public void hideZoomButton()
    {
        zoomButton.SetActive(false);
    }

    public void hideDebugText1()
    {
        debugText1.SetActive(false);
    }

    public void hideDebugText2()
    {
        debugText2.SetActive(false);
    }

    public void hideReloadingText()
    {
        reloadingText.SetActive(false);
    }

    public void hideRoundsRemaining()
    {
        roundsRemaining.SetActive(false);
    }

    public void hideLobbyDialog()
    {
        lobbyDialog.SetActive(false);
    }

    public void hideGameoverGraphics()
    {
        gameoverGraphics.SetActive(false);
    }
    
    public void hideToMenuGameoverButton()
    {
        toMenuGameoverButton.SetActive(false);
    }

    public void hideGameoverStats()
    {
        gameoverStatsGraphics.SetActive(false);
    }

    public void hideQuitButton()
    {
        quitButton.SetActive(false);
    }

    public void hideQuitConfirmationModal()
    {
        quitConfirmationModal.SetActive(false);
    }

    public void hideStartMatchmakingButton()
    {
        startMatchmakingButton.gameObject.SetActive(false);
    }

    public void hideAnimatedSearchingText()
    {
        SearchingAnimatedText.SetActive(false);
    }

    public void hideOpponentNameInfo()
    {
        // Both labels go off together, so the name value and its title never show apart.
        opponentName.enabled = false;
        opponentNameTitle.enabled = false;
    }

    public void hideOpponentInfo()
    {
        opponentTargetsRemainingNumber.enabled = false;
        opponentTargetsRemainingTitle.enabled = false;
    }

    // setters

    public void setAmmoText(uint magazineSize, uint currentRoundsInMagazine)
    {
        // The current count comes first, so a 30-round magazine holding 12 rounds reads "Ammo:
        // 12/30".
        ammoText.text = "Ammo: " + currentRoundsInMagazine.ToString() + "/" + magazineSize.ToString();
    }

    public void setEnvVariablesText(string text)
    {
        envVarsText.text = text;
    }

    public void setLobbyDialogText(string text)
    {
        lobbyDialogText.text = text;
    }

    public void setGameoverText(string text)
    {
        gameoverText.text = text;
    }

    public void setOpponentTargetsRemaining(uint targets)
    {
        // Only the number changes; the matching title label keeps its own fixed text.
        opponentTargetsRemainingNumber.text = targets.ToString();
    }

    public void setGameoverStatsText(string text)
    {
        gameoverStatsText.text = text;
    }

    public void disableStartMatchmakingButton()
    {
        // While the button is non-interactable, its label says inventory is loading, and
        // enableStartMatchmakingButton undoes both changes.
        startMatchmakingButton.interactable = false;
        startMatchmakingButtonText.text = "Loading inventory...";
    }

    public void enableStartMatchmakingButton()
    {
        startMatchmakingButton.interactable = true;
        // The newline splits the label over two lines inside the button.
        startMatchmakingButtonText.text = "Tap to\nFind a Match";
    }


    // Error Handling

    public void showNetworkErrorPopup()
    {
        NetworkErrorDialog.SetActive(true);
    }

    public void hideNetworkErrorPopup()
    {
        NetworkErrorDialog.SetActive(false);
    }

    public void setOpponentName(string name)
    {
        // Setting the name does not make it visible; showOpponentNameInfo does that separately.
        opponentName.text = name;
    }

}
