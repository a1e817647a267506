using System.Collections;
using UnityEngine;

/// <summary>
/// Plays the opponent when nobody joins the search in time. MultiplayerManager times the bot's
/// shots each frame and ends the match once shotsTaken reaches shotsForVictory.
/// </summary>
public class BotPlayer {

    public static float timeBetweenShots = 4.0f;

    public int shotsTaken;
    public int shotsForVictory;
    public float timeSinceLastShot;

    private static string[] names = { "Hawkeye", "Deadshot", "Longbow", "Crosswind" };

    MultiplayerController multiplayerController;
    MultiplayerManager multiplayerManager;
    MultiplayerCanvasItemsController canvasItemsController;

    public BotPlayer ( MultiplayerController multiplayerController, MultiplayerManager multiplayerManager, MultiplayerCanvasItemsController canvasItemsController ) {
        this.multiplayerController = multiplayerController;
        this.multiplayerManager = multiplayerManager;
        this.canvasItemsController = canvasItemsController;

        // Three hits and a few misses, so the bot's finishing time varies
        shotsForVictory = UnityEngine.Random.Range(3, 8);
    }

    public IEnumerator startMatchAgainstBot ( ) {
        canvasItemsController.setOpponentName(names[UnityEngine.Random.Range(0, names.Length)]);
        canvasItemsController.setLobbyDialogText("Your opponent has joined.");

        yield return new WaitForSeconds(1.5f);

        // Stop searching for a real opponent and go straight to the countdown
        multiplayerController.LeaveGame();
        multiplayerManager.isPlayingBot = true;
        multiplayerManager.multiplayerStep = MultiplayerManager.STARTING;
        multiplayerManager.setMultiplayerAssets();
    }

    // The bot's last three shots are its hits
    public void sendUpdate ( ) {
        byte shotOutcome = shotsTaken > shotsForVictory - 3 ? RaycastHandlerMulti.HIT : RaycastHandlerMulti.MISS;
        multiplayerManager.updateReceived("bot", shotOutcome);
    }
}
