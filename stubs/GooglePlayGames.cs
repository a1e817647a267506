// Stand-in for Google Play Games: sign-in with the device's account, a real-time room whose
// opponent the host plays, and achievements and events, which are only logged. Only the members
// that MultiplayerController, the example host and the tests call.
using System;
using System.Collections.Generic;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        public static bool DebugLogEnabled;
        public static PlayGamesPlatform Instance { get; private set; }

        /// <summary>The account the device is signed in to, set by the host; sign-in fails without one.</summary>
        public string deviceAccount;
        public readonly ILocalUser localUser;
        public readonly RealTimeMultiplayerClient RealTime = new RealTimeMultiplayerClient();
        public readonly EventsClient Events;

        /// <summary>What was reported to the service: achievements and events, in order.</summary>
        public readonly List<string> reported = new List<string>();

        PlayGamesPlatform()
        {
            localUser = new LocalUser(this);
            Events = new EventsClient(Record);
        }

        /// <summary>Makes a new platform the active one.</summary>
        public static void Activate() => Instance = new PlayGamesPlatform();

        public bool IsAuthenticated() => localUser.authenticated;
        public string GetUserDisplayName() => localUser.userName;

        public void ReportProgress(string achievementID, double progress, Action<bool> callback) =>
            Report("achievement " + achievementID + " " + progress + "%", callback);

        public void IncrementAchievement(string achievementID, int steps, Action<bool> callback) =>
            Report("achievement " + achievementID + " +" + steps, callback);

        void Report(string what, Action<bool> callback)
        {
            Record(what);
            callback(true);
        }

        void Record(string what)
        {
            reported.Add(what);
            Debug.Log("Play Games: " + what);
        }

        class LocalUser : ILocalUser
        {
            readonly PlayGamesPlatform platform;
            public LocalUser(PlayGamesPlatform platform) { this.platform = platform; }
            public bool authenticated { get; private set; }
            public string userName { get; private set; }
            public string id { get; private set; }

            public void Authenticate(Action<bool> callback)
            {
                authenticated = platform.deviceAccount != null;
                if (authenticated) userName = id = platform.deviceAccount;
                callback(authenticated);
            }
        }
    }

    public class EventsClient
    {
        readonly Action<string> record;
        internal EventsClient(Action<string> record) { this.record = record; }

        public void IncrementEvent(string eventId, uint stepsToIncrement) => record("event " + eventId + " +" + stepsToIncrement);
    }

    /// <summary>
    /// One room at a time. CreateQuickGame opens it with the signed-in player; the host adds the
    /// opponent to participants and calls the listener's callbacks as the service would.
    /// </summary>
    public class RealTimeMultiplayerClient
    {
        public RealTimeMultiplayerListener listener;
        public readonly List<Participant> participants = new List<Participant>();
        public readonly List<byte[]> sent = new List<byte[]>();
        Participant self;

        public void CreateQuickGame(uint minOpponents, uint maxOpponents, uint variant, RealTimeMultiplayerListener listener)
        {
            this.listener = listener;
            ILocalUser user = PlayGamesPlatform.Instance.localUser;
            participants.Clear();
            // A participant id is the player's own in this room, not the player id
            participants.Add(self = new Participant(user.userName, "p_" + user.id));
            Debug.Log("Play Games: quick game requested");
        }

        public void SendMessageToAll(bool reliable, byte[] data)
        {
            sent.Add(data);
            Debug.Log("Play Games: sent " + BitConverter.ToString(data));
        }

        public void LeaveRoom()
        {
            RealTimeMultiplayerListener left = listener;
            listener = null;
            participants.Clear();
            left?.OnLeftRoom();
        }

        public List<Participant> GetConnectedParticipants() => new List<Participant>(participants);
        public Participant GetSelf() => self;
    }
}

namespace GooglePlayGames.BasicApi.Multiplayer
{
    public class Participant
    {
        public string DisplayName { get; }
        public string ParticipantId { get; }
        public Participant(string displayName, string participantId) { DisplayName = displayName; ParticipantId = participantId; }
    }

    public interface RealTimeMultiplayerListener
    {
        void OnRoomSetupProgress(float percent);
        void OnRoomConnected(bool success);
        void OnLeftRoom();
        void OnParticipantLeft(Participant participant);
        void OnPeersConnected(string[] participantIds);
        void OnPeersDisconnected(string[] participantIds);
        void OnRealTimeMessageReceived(bool isReliable, string senderId, byte[] data);
    }
}
