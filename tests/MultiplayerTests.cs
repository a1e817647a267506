/*
 * Plays the multiplayer example through a scripted Host, one scene per test, and checks canvas
 * text, manager state, the bytes sent to the real-time room and what was reported to the platform.
 * Each test builds a Host for an account, may seed its Backend with player records or dated item
 * grants, and then drives it with text commands such as find, join, wait, drag, fire, finish and
 * leave. Open gives a scene whose inventory has loaded, and Playing goes on from there to a
 * running match against Bob. Environment pins the environment so shots land predictably, and Aim
 * turns a wanted direction into a single drag.
 */
using System;
using System.IO;
using System.Linq;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// MultiplayerController, PlayGamesPlatform and PlayerDataGlobal live for the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test opens a fresh scene through the example's host and plays it as a player would.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// The static constructor runs before the first test uses the class, so everything written to
    /// Console.Error after that point is discarded for the rest of the run.
    /// </summary>
    static MultiplayerTests() => Console.SetError(TextWriter.Null);

    /// <summary>
    /// This is read anew on each use, so it always follows the instance PlayGamesPlatform currently
    /// holds; tests check its listener and the messages in its sent list.
    /// </summary>
    static RealTimeMultiplayerClient Room => PlayGamesPlatform.Instance.RealTime;

    /// <summary>
    /// setUp runs before any wait, so grants and player records are already in the backend when the
    /// inventory load completes; the first test shows that load finishing within this one second.
    /// </summary>
    static Host Open(Action<Backend> setUp = null, string account = "Alice")
    {
        Host host = new Host(account);
        setUp?.Invoke(host.backend);
        host.Do("wait 1");
        return host;
    }

    static Host Playing(Action<Backend> setUp = null)
    {
        Host host = Open(setUp);
        host.Do("find");
        host.Do("join Bob");
        // Six seconds covers the one second before the countdown text appears and the five-second
        // countdown that follows, which leaves the manager at PLAYING.
        host.Do("wait 6");
        return host;
    }

    // Narrows the manager's ranges and draws the environment anew: one value each, two for the
    // distance, as its mapping onto the target's place divides by its range.
    static void Environment(Host host, uint distance, uint elevation, uint temperature, uint wind, uint particulate)
    {
        MultiplayerManager m = host.manager;
        m.minDistance = distance; m.maxDistance = distance + 1;
        m.minElevation = m.maxElevation = elevation;
        m.minTemperature = m.maxTemperature = temperature;
        m.minWindSpeed = m.maxWindSpeed = wind;
        m.minAirbornParticulate = m.maxAirbornParticulate = particulate;
        // This call comes after the assignments because the draw reads the ranges set just above.
        m.randomizeEnvironmentFactors();
    }

    /// <summary>
    /// Tests that aim straight at a target and expect a green marker use this environment.
    /// </summary>
    static void Calm(Host host) => Environment(host, 100, 500, 100, 0, 0);

    // Every factor bends the shot most: 5° + 2° + 2° + 2° down
    static void FarEnd(Host host) => Environment(host, 1000, 0, 20, 0, 100);

    /// <summary>
    /// Yaw is zero for a direction along -z; pitch is the angle above the horizontal plane. For
    /// example, d = (0, 1, -1) gives yaw atan2(0, 1) = 0 and pitch atan2(1, 1) = 45°, and d = (-1,
    /// 0, -1) gives yaw 45°.
    /// </summary>
    static (float yaw, float pitch) Angles(Vector3 d) =>
        (MathF.Atan2(-d.x, -d.z) * 180 / MathF.PI, MathF.Atan2(d.y, MathF.Sqrt(d.x * d.x + d.z * d.z)) * 180 / MathF.PI);

    // One drag that turns the scope onto the point, raised by some degrees
    static void Aim(Host host, Vector3 point, float raise = 0)
    {
        (float yaw0, float pitch0) = Angles(host.rayEmitter.transform.forward);
        (float yaw1, float pitch1) = Angles(point - host.rayEmitter.transform.position);
        // One pixel of drag turns the scope by rotationSpeed × FrameSeconds degrees, and this is
        // the inverse of that. The 300-pixel drag in AimingAndShootingMarksPolesAndTargets is read
        // as 30°, which is ten pixels a degree.
        float pixelsPerDegree = 1 / (host.manager.rotationSpeed * Host.FrameSeconds);
        // Invariant formatting makes both numbers print with a dot as the decimal separator under
        // any culture. The raise is added only to the pitch.
        host.Do(FormattableString.Invariant($"drag {(yaw1 - yaw0) * pixelsPerDegree} {(pitch1 + raise - pitch0) * pixelsPerDegree}"));
    }

    /// <summary>
    /// Assertions expect red after a miss and green after a hit.
    /// </summary>
    static Color MarkerColour(Host host) => host.hitMarker.GetComponent<MeshRenderer>().material.color;

    [Fact]
    public void OpeningUnlocksFindAMatchOnceTheItemsAreLoaded()
    {
        // The Host is built directly, without Open's wait, so one frame can show the state before
        // the inventory has arrived.
        Host host = new Host("Alice");
        host.Frame();
        Assert.False(host.canvas.startMatchmakingButton.interactable);
        Assert.Equal("Loading inventory...", host.canvas.startMatchmakingButtonText.text);
        Assert.Contains("Distance", host.canvas.envVarsText.text);

        host.Do("wait 1");
        Assert.True(host.canvas.startMatchmakingButton.interactable);
        Assert.Equal("Tap to\nFind a Match", host.canvas.startMatchmakingButtonText.text);
        Assert.Equal("Ammo: 3/3", host.canvas.ammoText.text);
    }

    [Fact]
    public void HeldItemsCountUntilTheyLapse()
    {
        // Two grants end tomorrow and metaljacket ended yesterday, so only magazine5 and boltfast
        // take effect. The magazine becomes 5/5, and the multiplier stays at 1 because the lapsed
        // jacket is not applied.
        Host host = Playing(backend =>
        {
            backend.Grant("Alice", "magazine5", DateTime.Now.AddDays(1));
            backend.Grant("Alice", "boltfast", DateTime.Now.AddDays(1));
            backend.Grant("Alice", "metaljacket", DateTime.Now.AddDays(-1));
        });
        Assert.Equal("Ammo: 5/5", host.canvas.ammoText.text);
        Assert.Equal(1f, host.manager.environmentEffectMultiplier);

        // The bolt takes half its 1.5 s
        host.Do("zoom");
        host.Do("fire");
        // 0.8 s is longer than half of 1.5 s (0.75 s) but shorter than the full bolt time, so the
        // second shot fires only because the fast bolt is held. Both shots count, and the ammo
        // falls from 5 to 3.
        host.Do("wait 0.8");
        host.Do("fire");
        Assert.Equal("Ammo: 3/5", host.canvas.ammoText.text);
    }

    [Fact]
    public void BackendDownShowsTheNetworkErrorAfterTenSeconds()
    {
        // With the backend offline, nothing answers the inventory request.
        Host host = new Host("Alice", online: false);
        host.Do("wait 9");
        Assert.False(host.canvas.NetworkErrorDialog.activeSelf);
        Assert.False(host.canvas.startMatchmakingButton.interactable);

        // That makes eleven seconds in total, past the ten-second limit. The button is unlocked
        // anyway, with the default 3/3 magazine.
        host.Do("wait 2");
        Assert.True(host.canvas.NetworkErrorDialog.activeSelf);
        Assert.True(host.canvas.startMatchmakingButton.interactable);
        Assert.Equal("Ammo: 3/3", host.canvas.ammoText.text);

        host.Do("ok");
        Assert.False(host.canvas.NetworkErrorDialog.activeSelf);
    }

    [Fact]
    public void FailedSignInStartsNoMatchmaking()
    {
        // A null account makes sign-in fail, so "find" never registers a room listener.
        Host host = Open(account: null);
        host.Do("find");
        Assert.False(PlayGamesPlatform.Instance.IsAuthenticated());
        Assert.Null(Room.listener);
    }

    [Fact]
    public void FindingAMatchCanBeCancelled()
    {
        Host host = Open();
        host.Do("find");
        Assert.Equal("Finding an opponent...", host.canvas.lobbyDialogText.text);
        Assert.True(host.canvas.SearchingAnimatedText.activeSelf);
        Assert.Same(MultiplayerController.Instance, Room.listener);
        // The backend counts one search for the single press of find.
        Assert.Equal(1, host.backend.players["Alice"].searches);

        host.Do("cancel");
        Assert.Equal("Left the room.", host.canvas.lobbyDialogText.text);
        Assert.Equal(MultiplayerManager.INITIAL, host.manager.multiplayerStep);
        Assert.True(host.canvas.startMatchmakingButton.gameObject.activeSelf);
    }

    [Fact]
    public void AnOpponentJoinsAndTheMatchStartsAfterTheCountdown()
    {
        Host host = Open();
        host.Do("find");
        host.Do("join Bob");
        Assert.Equal("Your opponent has joined.", host.canvas.lobbyDialogText.text);

        host.Do("wait 1");
        Assert.StartsWith("Match starting in...", host.canvas.lobbyDialogText.text);

        host.Do("wait 5");
        Assert.Equal(MultiplayerManager.PLAYING, host.manager.multiplayerStep);
        Assert.Equal("Bob", host.canvas.opponentName.text);
        Assert.Equal("3", host.canvas.opponentTargetsRemainingNumber.text);
    }

    [Fact]
    public void MatchmakingThatFailsGoesBack()
    {
        Host host = Open();
        host.Do("find");
        host.Do("nomatch");
        Assert.Equal("Matchmaking cancelled.", host.canvas.lobbyDialogText.text);
        Assert.Equal(MultiplayerManager.INITIAL, host.manager.multiplayerStep);
    }

    [Fact]
    public void NobodyJoinsSoTheBotPlaysToTheEnd()
    {
        Host host = Open();
        host.Do("find");
        // Nobody joins, so after 13 s a bot has taken the opponent's seat and carries a non-empty
        // name.
        host.Do("wait 13");
        Assert.Equal("Your opponent has joined.", host.canvas.lobbyDialogText.text);
        Assert.NotEqual("", host.canvas.opponentName.text);

        host.Do("wait 7");
        Assert.Equal(MultiplayerManager.PLAYING, host.manager.multiplayerStep);

        // Within 40 s of play the bot shoots all three of its targets, so the player loses and the
        // backend records the loss.
        host.Do("wait 40");
        Assert.Equal("0", host.canvas.opponentTargetsRemainingNumber.text);
        Assert.Equal("You lose.", host.canvas.gameoverText.text);
        Assert.Equal(1, host.backend.players["Alice"].losses);
    }

    [Fact]
    public void AimingAndShootingMarksPolesAndTargets()
    {
        Host host = Playing();
        Calm(host);
        host.Do("zoom");
        Vector3 before = host.rayEmitter.transform.forward;
        // The scope's forward direction stays exactly as it was, so a drag past the limit is
        // rejected whole rather than clamped.
        host.Do("drag 300 0"); // 30°, past the limit
        Assert.Equal(before, host.rayEmitter.transform.forward);

        GameObject target = host.targets[0];
        // A point six units below the target's centre is on its pole.
        Aim(host, target.transform.position - new Vector3(0, 6, 0)); // its pole
        host.Do("fire");
        Assert.Equal(Color.red, MarkerColour(host));
        Assert.Equal(1f, host.hitMarker.transform.localScale.x, 1);
        // An update message is three bytes: 1, the letter U and the hit-or-miss flag.
        Assert.Equal(new byte[] { 1, (byte)'U', RaycastHandlerMulti.MISS }, Room.sent.Last());
        Assert.Equal("event YOUR_EVENT_ID_4 +1", PlayGamesPlatform.Instance.reported.Last());
        Assert.Equal("Ammo: 2/3", host.canvas.ammoText.text);

        // 1.6 s is longer than the 1.5 s bolt time, so the next shot can fire.
        host.Do("wait 1.6");
        Aim(host, target.transform.position);
        host.Do("fire");
        Assert.Equal(Color.green, MarkerColour(host));
        Assert.True((host.hitMarker.transform.position - target.transform.position).magnitude < 3);
        Assert.False(target.activeSelf);
        Assert.Equal(new byte[] { 1, (byte)'U', RaycastHandlerMulti.HIT }, Room.sent.Last());
        Assert.Equal("event YOUR_EVENT_ID_3 +1", PlayGamesPlatform.Instance.reported.Last());
        Assert.Equal(1, host.manager.myHits);
    }

    [Fact]
    public void TheEnvironmentBendsTheShotAndMetalJacketHalvesIt()
    {
        Host host = Playing();
        FarEnd(host);
        host.Do("zoom");
        GameObject target = host.targets[1];
        Aim(host, target.transform.position);
        host.Do("fire");
        Assert.Equal(Color.red, MarkerColour(host));
        // A scale of 6 marks a hit on the backdrop, while a hit on the pole gives a scale of 1 and
        // a hit on the target a scale of about 4.
        Assert.Equal(6f, host.hitMarker.transform.localScale.x); // the backdrop
        Assert.True(target.activeSelf);

        host.Do("wait 1.6");
        // The raise of 11° makes up for the 5° + 2° + 2° + 2° drop listed above FarEnd.
        Aim(host, target.transform.position, raise: 11);
        host.Do("fire");
        Assert.Equal(Color.green, MarkerColour(host));
        Assert.Equal(4f, host.hitMarker.transform.localScale.x, 1);

        // With a valid metaljacket the drop is halved, so raising by 5.5° is enough for a hit.
        host = Playing(backend => backend.Grant("Alice", "metaljacket", DateTime.Now.AddDays(1)));
        FarEnd(host);
        host.Do("zoom");
        Aim(host, host.targets[1].transform.position, raise: 5.5f);
        host.Do("fire");
        Assert.Equal(Color.green, MarkerColour(host));
    }

    [Fact]
    public void AnEmptyMagazineReloads()
    {
        Host host = Playing();
        host.Do("zoom");
        host.Do("fire");
        host.Do("wait 1.6");
        host.Do("fire");
        host.Do("wait 1.6");
        // This third shot empties the 3-round magazine.
        host.Do("fire");
        host.Do("wait 0.1");
        Text reloading = host.canvas.reloadingText.GetComponent<Text>();
        Assert.True(reloading.enabled);
        // While the reload runs, the text already shows the full 3/3.
        Assert.Equal("Ammo: 3/3", host.canvas.ammoText.text);

        host.Do("wait 2");
        Assert.False(reloading.enabled);
    }

    [Fact]
    public void TheOpponentsHitsLowerTheirTargetsLeft()
    {
        Host host = Playing();
        host.Do("miss");
        Assert.Equal("3", host.canvas.opponentTargetsRemainingNumber.text);
        Assert.True(host.manager.decorativeTarget.activeSelf);

        // Only a hit lowers the opponent's count and hides the decorative target; the miss just
        // before it changes neither.
        host.Do("hit");
        Assert.Equal("2", host.canvas.opponentTargetsRemainingNumber.text);
        Assert.False(host.manager.decorativeTarget.activeSelf);
    }

    [Fact]
    public void SentMessagesReadBackAndMalformedOnesAreIgnored()
    {
        Host host = Playing();
        MultiplayerController controller = MultiplayerController.Instance;
        controller.SendMyUpdate(RaycastHandlerMulti.HIT);
        // The player's own update is fed back as though Bob had sent it, which shows that the
        // encoding and the decoding agree.
        controller.OnRealTimeMessageReceived(true, "Bob", Room.sent.Last());
        Assert.Equal("2", host.canvas.opponentTargetsRemainingNumber.text);

        // Three malformed messages follow: X is not a known type letter, the U message has a
        // fourth byte, and the F message is five bytes, one short of the six a finish carries.
        controller.OnRealTimeMessageReceived(true, "Bob", new byte[] { 1, (byte)'X', RaycastHandlerMulti.HIT });
        controller.OnRealTimeMessageReceived(true, "Bob", new byte[] { 1, (byte)'U', RaycastHandlerMulti.HIT, 0 });
        controller.OnRealTimeMessageReceived(true, "Bob", new byte[] { 1, (byte)'F', 0, 0, 0 });
        Assert.Equal("2", host.canvas.opponentTargetsRemainingNumber.text);
        Assert.Equal(MultiplayerManager.PLAYING, host.manager.multiplayerStep);
    }

    [Fact]
    public void ThreeHitsFinishTheMatchAndWin()
    {
        Host host = Playing();
        Calm(host);
        host.Do("zoom");
        // Each of the three targets is hit in turn, and the 1.6 s waits let the bolt cycle between
        // shots.
        foreach (GameObject target in host.targets)
        {
            Aim(host, target.transform.position);
            host.Do("fire");
            host.Do("wait 1.6");
        }
        Assert.Equal("You win!", host.canvas.gameoverText.text);
        // A finish message is six bytes: 1, F and a four-byte float, and exactly one is sent.
        Assert.Single(Room.sent, message => message.Length == 6 && message[1] == 'F');
    }

    [Fact]
    public void TheOpponentFinishingFirstWins()
    {
        Host host = Playing();
        // The opponent reports finishing after 9 s while the player has not finished, so the
        // player loses.
        host.Do("finish 9");
        Assert.Equal("You lose.", host.canvas.gameoverText.text);
    }

    [Fact]
    public void TheLowerFinishingTimeWinsATieGoingToThePlayer()
    {
        Host host = Playing();
        host.Do("wait 2");
        // Setting three hits directly and running one frame makes the manager send its finish
        // message without any shooting.
        host.manager.myHits = 3;
        host.Frame();
        byte[] finish = Room.sent.Last();
        // The finishing time is the float that starts at byte 2, and it includes at least the two
        // seconds waited above.
        float time = BitConverter.ToSingle(finish, 2);
        Assert.InRange(time, 2f, 4f);

        // The player's own time is echoed back, and with equal times the player wins.
        MultiplayerController.Instance.OnRealTimeMessageReceived(true, "Bob", finish);
        Assert.Equal("You win!", host.canvas.gameoverText.text);

        // Bob's time, half a second earlier, replaces the shown result with a loss.
        host.Do(FormattableString.Invariant($"finish {time - 0.5f}"));
        Assert.Equal("You lose.", host.canvas.gameoverText.text);
    }

    [Fact]
    public void GameOverRecordsTheOutcomeAndGoesBackToTheMenu()
    {
        Host host = Playing();
        host.Do("finish 9");
        // The stats text is filled in only after this short wait.
        host.Do("wait 0.1");
        Assert.Equal("Wins: <color=red>0</color>\nLosses: <color=red>1</color>\nGlobalRank: <color=red>Complete 20 matches to get your rank!</color>",
            host.canvas.gameoverStatsText.text);
        Assert.Contains("achievement YOUR_ACHIEVEMENT_ID_1 100%", PlayGamesPlatform.Instance.reported);
        Assert.Contains("event YOUR_EVENT_ID_2 +1", PlayGamesPlatform.Instance.reported);

        host.Do("menu");
        Assert.Null(Room.listener);
        Assert.Equal("Menu", SceneManager.loadedScene);
    }

    [Fact]
    public void TwentyMatchesShowTheGlobalRank()
    {
        // Nineteen earlier losses plus this match make twenty, which is the point where the rank
        // is shown.
        Host host = Playing(backend => backend.players["Alice"] = new Backend.Player { losses = 19 });
        host.Do("leave");
        host.Do("wait 0.1");
        Assert.EndsWith("GlobalRank: <color=red>1</color>", host.canvas.gameoverStatsText.text);
    }

    [Fact]
    public void TheOpponentLeavingDuringPlayIsAWin()
    {
        Host host = Playing();
        host.Do("leave");
        host.Do("wait 0.1");
        Assert.Equal("You win! (opponent abandoned)", host.canvas.gameoverText.text);
        Assert.StartsWith("Wins: <color=red>1</color>", host.canvas.gameoverStatsText.text);
        Assert.Contains("event YOUR_EVENT_ID_1 +1", PlayGamesPlatform.Instance.reported);
    }

    [Fact]
    public void TheOpponentLeavingOutsidePlayLeavesTheRoom()
    {
        Host host = Open();
        // The opponent goes away in three situations outside play: a leave before the countdown
        // ends, a drop, and a leave after the match has finished. In each case the same host
        // returns to INITIAL and can search again.
        foreach (string[] commands in new[] { new[] { "leave" }, new[] { "drop" }, new[] { "wait 6", "finish 9", "leave" } })
        {
            host.Do("find");
            host.Do("join Bob");
            foreach (string command in commands) host.Do(command);
            Assert.Equal("Left the room.", host.canvas.lobbyDialogText.text);
            Assert.Equal(MultiplayerManager.INITIAL, host.manager.multiplayerStep);
            Assert.Null(Room.listener);
        }
    }

    [Fact]
    public void QuittingAsksFirst()
    {
        Host host = Playing();
        host.Do("quit");
        Assert.True(host.canvas.quitConfirmationModal.activeSelf);
        host.Do("stay");
        Assert.False(host.canvas.quitConfirmationModal.activeSelf);

        host.Do("quit");
        host.Do("menu");
        Assert.Equal("Menu", SceneManager.loadedScene);
    }

    [Fact]
    public void TheStepButtonsWalkThroughTheScreens()
    {
        Host host = Open();
        // Each press of next moves one step forward until FINAL, which shows the game-over
        // graphics; prev then walks back through the same steps to INITIAL.
        foreach (byte step in new[] { MultiplayerManager.SEARCHING, MultiplayerManager.STARTING, MultiplayerManager.PLAYING, MultiplayerManager.FINAL })
        {
            host.Do("next");
            Assert.Equal(step, host.manager.multiplayerStep);
        }
        Assert.True(host.canvas.gameoverGraphics.activeSelf);

        foreach (byte step in new[] { MultiplayerManager.PLAYING, MultiplayerManager.STARTING, MultiplayerManager.SEARCHING, MultiplayerManager.INITIAL })
        {
            host.Do("prev");
            Assert.Equal(step, host.manager.multiplayerStep);
        }
        Assert.True(host.canvas.startMatchmakingButton.gameObject.activeSelf);
    }
}
