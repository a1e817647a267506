/// <summary>
/// What MultiplayerController tells the lobby while a room is set up.
/// </summary>
public interface MultiplayerLobbyListener {
    void setLobbyDialogText(string text);
    void hideLobbyDialog();
}
