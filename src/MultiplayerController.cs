/*
 * Wraps Google Play Games real-time multiplayer in a lazily created singleton that handles
 * sign-in, creating a two-player quick match and sending two small byte messages reliably to
 * everyone in the room. Each message starts with a protocol version byte and a type character: 'U'
 * carries a shot outcome, and 'F' carries a finish time as a float. Room callbacks from the
 * library read and set MultiplayerManager's multiplayerStep, then call setMultiplayerAssets so the
 * scene reflects the new step, while lobby status text goes through lobbyListener. Both of those
 * fields must be assigned before matchmaking starts, because the callbacks use them without
 * checks.
 */
using System.Collections.Generic;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System;
using System.Collections;

/// <summary>
/// Because it implements RealTimeMultiplayerListener, this object can pass itself to
/// CreateQuickGame and receive every room callback below.
/// </summary>
public class MultiplayerController:RealTimeMultiplayerListener {

    // Singleton properties
    private static MultiplayerController _instance = null;
    /// <summary>
    /// The constructor never sets these; outside code assigns them after getting Instance.
    /// </summary>
    public MultiplayerLobbyListener lobbyListener;
    public MultiplayerManager multiplayerManager;
    public MultiplayerCanvasItemsController multiplayerCanvasItemsController;

    // Multiplayer properties

    private uint gameVariation = 0;
    private uint minimumOpponents = 1;
    private uint maximumOpponents = 1;

    // Local properties
    private byte _protocolVersion = 1;
    private List<byte> _updateMessage;
    /// <summary>
    /// Expected sizes, checked exactly on receipt: an update is version + 'U' + outcome = 3 bytes,
    /// and a finish is version + 'F' + a 4-byte float = 6 bytes.
    /// </summary>
    private int _updateMessageLength = 3;
    private int _finishMessageLength = 6;

    #region Multiplayer
    /// <summary>
    /// The private constructor means the Instance getter is the only way to create it, so the
    /// platform is activated once, on first access.
    /// </summary>
    private MultiplayerController() {
        _updateMessage = new List<byte>(_updateMessageLength);
        PlayGamesPlatform.DebugLogEnabled = true;
        PlayGamesPlatform.Activate();
    }

    public static MultiplayerController Instance {
        get {
            if (_instance == null) {
                _instance = new MultiplayerController();
            }
            return _instance;
        }
    }

    public void SendMyUpdate(byte shotOutcome) {
        // The shared buffer is cleared first, so each send holds only the current three bytes; for
        // example, outcome 2 becomes [1, 'U', 2].
        _updateMessage.Clear ();
        _updateMessage.Add (_protocolVersion);
        _updateMessage.Add ((byte)'U');
        _updateMessage.Add(shotOutcome);

        byte[] messageToSend = _updateMessage.ToArray ();

        Debug.Log ("Sending my update message " + messageToSend + " to all players in the room");
        // The true argument requests reliable delivery to all participants.
        PlayGamesPlatform.Instance.RealTime.SendMessageToAll (true, messageToSend);
    }

    public void sendFinishMessage(float totalTime) {

        List<byte> messageList = new List<byte>(_finishMessageLength);
        messageList.Add(_protocolVersion);
        messageList.Add((byte)'F');

        // BitConverter uses the machine's byte order, giving four bytes that the receiver reads
        // back with ToSingle at offset 2.
        byte[] timeInBytes = BitConverter.GetBytes(totalTime);
        messageList.AddRange(timeInBytes);

        byte[] messageToSend = messageList.ToArray();
        PlayGamesPlatform.Instance.RealTime.SendMessageToAll(true, messageToSend);
    }

    public void SignIn () {
        // Authentication runs only when the user is not already signed in, and its result is only
        // logged.
        if (!PlayGamesPlatform.Instance.localUser.authenticated) {
            PlayGamesPlatform.Instance.localUser.Authenticate((bool success) => {
                if (success) {
                    Debug.Log("we're signed in!  Welcome " + PlayGamesPlatform.Instance.localUser.userName);
                } else {
                    Debug.Log("oh no, we aren't signed in.");
                }
            });
        } else {
            Debug.Log("you're already signed in.");
        }
    }

    /// <summary>
    /// Matchmaking starts after a successful sign-in or right away if the user is already signed
    /// in; a failed sign-in only logs.
    /// </summary>
    public void SignInAndStartMPGame () {
        if (!PlayGamesPlatform.Instance.localUser.authenticated) {
            PlayGamesPlatform.Instance.localUser.Authenticate((bool success) => {
                if (success) {
                    Debug.Log("we're signed in!  Welcome " + PlayGamesPlatform.Instance.localUser.userName);
                    // Call start match-making here

                    StartMatchmaking();
                } else {
                    Debug.Log("oh no, we aren't signed in.");
                }
            });
        } else {
            Debug.Log("you're already signed in.");
            StartMatchmaking();
        }
    }

    private void StartMatchmaking () {
        PlayGamesPlatform.Instance.RealTime.CreateQuickGame(minimumOpponents, maximumOpponents, gameVariation, this);
    }

    private void ShowMPStatus (string message) {
        lobbyListener.setLobbyDialogText(message);
    }
    #endregion

    #region RealTimeListener methods
    // Methods for Real-Time Multiplayer
    public void OnRoomSetupProgress(float percent) {
    }

    /// <summary>
    /// On success, the lobby is hidden, the step moves to STARTING and the opponent's name is
    /// stored before the assets refresh; on failure, the step resets to INITIAL.
    /// </summary>
    public void OnRoomConnected(bool success) {
        if (success) {
            // start the game!
            lobbyListener.hideLobbyDialog();
            multiplayerManager.multiplayerStep = MultiplayerManager.STARTING;
            // Finds the opponent as the participant who is not this player.
            Participant participant = PlayGamesPlatform.Instance.RealTime.GetConnectedParticipants().Find(p => p.ParticipantId != PlayGamesPlatform.Instance.RealTime.GetSelf().ParticipantId);
            multiplayerManager.opponentName = participant.DisplayName;
            multiplayerManager.setMultiplayerAssets();
        } else {
            ShowMPStatus("Matchmaking cancelled.");
            multiplayerManager.multiplayerStep = MultiplayerManager.INITIAL;
            multiplayerManager.setMultiplayerAssets();
        }
    }

    /// <summary>
    /// Leaving is asynchronous, and OnLeftRoom does the reset once the library reports it.
    /// </summary>
    public void LeaveGame() {
        PlayGamesPlatform.Instance.RealTime.LeaveRoom();
    }

    public void OnLeftRoom() {
        Debug.Log("We have left the room.  We should probably perform some cleanup tasks.");
        ShowMPStatus("Left the room.");
        multiplayerManager.multiplayerStep = MultiplayerManager.INITIAL;
        multiplayerManager.setMultiplayerAssets();
    }

    /// <summary>
    /// Mid-game departures end the match as "abandoned"; during STARTING or FINAL the room is left
    /// instead, and in INITIAL nothing happens.
    /// </summary>
    public void OnParticipantLeft (Participant participant)
    {
        Debug.Log("Participant: " + participant.ParticipantId + "has left the room");
        // In game abort
        if (multiplayerManager.multiplayerStep == MultiplayerManager.PLAYING) {
            multiplayerManager.multiplayerStep = MultiplayerManager.FINAL;
            multiplayerManager.winner = "abandoned";
            multiplayerManager.setMultiplayerAssets();
        }
        // Match-making stage
        else if (multiplayerManager.multiplayerStep == MultiplayerManager.STARTING || multiplayerManager.multiplayerStep == MultiplayerManager.FINAL) {
            ShowMPStatus("Opponent disconnected, matchmaking stopped.");
            LeaveGame();
        }
    }

    public void OnPeersConnected(string[] participantIds) {
        // The same status line is set once per ID, so several peers give one repeated message.
        foreach (string participantId in participantIds)
        {
            ShowMPStatus("Your opponent has joined.");
        }
    }

    public void OnPeersDisconnected(string[] participantIds)
    {
         foreach (string participantId in participantIds)
        {
            Debug.Log("Player " + participantId + " has left.");
        }
        // In game abort
        if (multiplayerManager.multiplayerStep == MultiplayerManager.PLAYING) {
            multiplayerManager.multiplayerStep = MultiplayerManager.FINAL;
            multiplayerManager.winner = "abandoned";
            multiplayerManager.setMultiplayerAssets();
        }
        // Match-making stage
        else if (multiplayerManager.multiplayerStep == MultiplayerManager.STARTING) {
            ShowMPStatus("Opponent disconnected, matchmaking stopped. Restarting search...");
            LeaveGame();
        }
    }

    public void OnRealTimeMessageReceived (bool isReliable, string senderId, byte[] data)
    {
        Debug.Log ("We have received some gameplay messages from participant ID: " + senderId);

        // The type is read from byte 1, and the exact length check below drops any message of
        // another size, such as a 4-byte 'U'.
        char messageType = (char)data[1];

        if (messageType == 'U' && data.Length == _updateMessageLength)
        {
            byte shotOutcome = data[2];

            multiplayerManager.updateReceived(senderId, shotOutcome);
        }
        else if (messageType == 'F' && data.Length == _finishMessageLength)
        {
            // The finish time starts at byte 2, right after the version and type bytes, and fills
            // the last four bytes.
            float finalTime = BitConverter.ToSingle(data, 2);
            Debug.Log("Player " + senderId + "has finished with a time of " + finalTime);

            multiplayerManager.finishedMessageReceived(finalTime);
        }
    }

    /// <summary>
    /// This yields a single 1.8-second wait and then ends.
    /// </summary>
    IEnumerator pauseToDisplayMessage() {
        yield return new WaitForSeconds(1.8f);
    }
    #endregion

    #region Local Player Getters
    public string getLocalPlayerId() {
        return PlayGamesPlatform.Instance.localUser.id;
    }

    public string getLocalPlayerUsername() {
        return PlayGamesPlatform.Instance.localUser.userName;
    }

    public bool isSignedIn() {
        return PlayGamesPlatform.Instance.IsAuthenticated ();
    }

    public string getUserDisplayName() {
        return PlayGamesPlatform.Instance.GetUserDisplayName();
    }

    /// <summary>
    /// Reports one achievement at full progress and adds one step to four others, ignoring each
    /// callback's result.
    /// </summary>
    public void handleAchievements() {
        PlayGamesPlatform.Instance.ReportProgress("YOUR_ACHIEVEMENT_ID_1", 100.0f, (bool success) => {
        });

        PlayGamesPlatform.Instance.IncrementAchievement ("YOUR_ACHIEVEMENT_ID_2", 1, (bool success) => {
        });

        PlayGamesPlatform.Instance.IncrementAchievement("YOUR_ACHIEVEMENT_ID_3", 1, (bool success) => {
        });

        PlayGamesPlatform.Instance.IncrementAchievement("YOUR_ACHIEVEMENT_ID_4", 1, (bool success) => {
        });

        PlayGamesPlatform.Instance.IncrementAchievement("YOUR_ACHIEVEMENT_ID_5", 1, (bool success) => {
        });
    }

    /// <summary>
    /// Each event handler adds exactly one to its own event counter.
    /// </summary>
    public void handleMatchWonEvent() {
        PlayGamesPlatform.Instance.Events.IncrementEvent(
            "YOUR_EVENT_ID_1", 1);  
    }

    public void handleMatchLostEvent() {
        PlayGamesPlatform.Instance.Events.IncrementEvent(
            "YOUR_EVENT_ID_2", 1);
    }

    public void handleEnemyTargetDestroyedEvent() {
        PlayGamesPlatform.Instance.Events.IncrementEvent(
            "YOUR_EVENT_ID_3", 1);
    }

    public void handleMissEvent() {
        PlayGamesPlatform.Instance.Events.IncrementEvent(
            "YOUR_EVENT_ID_4", 1);
    }
    #endregion
}
