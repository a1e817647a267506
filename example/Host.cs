// Does Unity's part for the multiplayer screen: builds the scene in code as the Unity scene holds it,
// signs in as the menu scene does, runs the frames, turns commands into taps, touches and the
// opponent's messages, and prints the screen. The tests drive the game through it too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using _project.com.torrevex.unboltedsniper.script;
using GooglePlayGames;
using GooglePlayGames.BasicApi.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

public class Host
{
    public const float FrameSeconds = 1 / 30f;

    // The canvas texts that sit on another canvas item
    static readonly Dictionary<string, string> textOwners = new Dictionary<string, string>
    {
        ["envVarsText"] = "envVariablesGraphics",
        ["lobbyDialogText"] = "lobbyDialog",
        ["gameoverText"] = "gameoverGraphics",
        ["gameoverStatsText"] = "gameoverStatsGraphics",
        ["startMatchmakingButtonText"] = "startMatchmakingButton",
    };

    static readonly FieldInfo[] canvasItems =
        typeof(MultiplayerCanvasItemsController).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

    public readonly Backend backend;
    public MultiplayerCanvasItemsController canvas;
    public MultiplayerManager manager;
    public GameObject rayEmitter, hitMarker;
    GameObject targetContainer;
    public readonly List<GameObject> targets = new List<GameObject>();

    /// <summary>
    /// account: the device's Play Games account (null: none, and sign-in fails). Online, the backend
    /// stand-in answers for the backend's host; offline, requests find no network.
    /// </summary>
    public Host(string account, bool online = true)
    {
        Engine.Reset();
        if (online) backend = new Backend();
        // Offline, the proxy is a closed port on this machine
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + (online ? backend.port : 1));

        // A fresh device: the game's globals as the menu scene leaves them
        PlayerDataGlobal.instance = new PlayerDataGlobal();
        MultiplayerController controller = MultiplayerController.Instance;
        PlayGamesPlatform.Activate();
        PlayGamesPlatform.Instance.deviceAccount = account;
        controller.SignIn();

        BuildScene();
    }

    void BuildScene()
    {
        canvas = new GameObject("canvas").AddComponent<MultiplayerCanvasItemsController>();
        Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
        foreach (FieldInfo field in canvasItems)
        {
            if (!items.TryGetValue(textOwners.GetValueOrDefault(field.Name, field.Name), out GameObject item))
                items[field.Name] = item = new GameObject(field.Name);
            field.SetValue(canvas, field.FieldType == typeof(Text) ? item.AddComponent<Text>()
                : field.FieldType == typeof(Button) ? item.AddComponent<Button>() : item);
        }
        canvas.NetworkErrorDialog.SetActive(false);
        canvas.opponentTargetsRemainingNumber.text = "3";
        canvas.opponentTargetsRemainingTitle.text = "Targets left:";
        canvas.opponentNameTitle.text = "Opponent:";

        GameObject main = new GameObject("main");
        Animator rifle = main.AddComponent<Animator>();
        rifle.transitions = new Dictionary<string, string>
        {
            ["scopeIn"] = "postScope", ["scopeOut"] = "idle", ["doneReloading"] = "idle", ["reload"] = "reloading",
        };
        manager = main.AddComponent<MultiplayerManager>();
        manager.canvasItemsController = canvas;
        manager.minDistance = 100; manager.maxDistance = 1000;
        manager.MAXDISTANCEGAMEUNITS = 200;
        manager.minElevation = 0; manager.maxElevation = 500;
        manager.minTemperature = 20; manager.maxTemperature = 100;
        manager.minWindSpeed = 0; manager.maxWindSpeed = 20;
        manager.minAirbornParticulate = 0; manager.maxAirbornParticulate = 100;
        manager.minPitch = manager.minYaw = -20;
        manager.maxPitch = manager.maxYaw = 20;
        manager.rotationSpeed = 3; // a pixel of drag turns the aim 0.1° a frame
        manager.lerpSpeed = 1;
        manager.dragAimThreshold = 50;
        for (int i = 1; i <= 7; i++)
            typeof(MultiplayerManager).GetField("mesh" + i).SetValue(manager, new GameObject("rifle mesh " + i).AddComponent<MeshRenderer>());
        manager.shotSound = Sound("shot", 0.5f);
        manager.boltSound = Sound("bolt", 1f);
        manager.hitSound = Sound("hit", 0.5f);
        manager.scopeInSound = Sound("scope in", 0.3f);
        manager.reloadSound = Sound("reload", 2f);
        manager.crosshairAnim = new GameObject("crosshair").AddComponent<Animator>();
        manager.opponentMuzzleFlash = new GameObject("opponent's muzzle flash").AddComponent<ParticleSystem>();
        manager.decorativeTarget = new GameObject("decorative target");

        ReloadTextAndFireIndicatorHandlerMulti reloadIndicator = canvas.reloadingText.AddComponent<ReloadTextAndFireIndicatorHandlerMulti>();
        reloadIndicator.reloadingText = canvas.reloadingText.AddComponent<Text>();
        reloadIndicator.reloadingText.text = "Reloading...";
        reloadIndicator.rifleAnimator = rifle;

        // The camera moves as the scope zooms. The aim container turns with the drags and carries
        // the ray emitter at the zoomed camera's place, looking down the range (towards -z).
        manager.cam = new GameObject("camera");
        manager.camAnim = manager.cam.AddComponent<Animator>();
        GameObject aimContainer = manager.aimContainer = new GameObject("aim");
        aimContainer.transform.position = new Vector3(98f, 56f, 588);
        rayEmitter = new GameObject("ray emitter");
        rayEmitter.transform.parent = aimContainer.transform;
        rayEmitter.transform.localRotation = Quaternion.Euler(0, 180, 0);

        RaycastHandlerMulti raycastHandler = manager.cam.AddComponent<RaycastHandlerMulti>();
        raycastHandler.rayEmitter = rayEmitter;
        raycastHandler.objectContainingMainScript = main;
        raycastHandler.hitbox = hitMarker = new GameObject("hit marker");
        hitMarker.AddComponent<MeshRenderer>();
        raycastHandler.targetExplosion = new GameObject("target explosion").AddComponent<ParticleSystem>();
        raycastHandler.hitSound = manager.hitSound;

        // Three targets on poles, the middle one straight ahead of the scope, and a backdrop behind
        targetContainer = manager.targetContainer = new GameObject("targets");
        for (int i = 0; i < 3; i++)
        {
            float x = 1.2f + 9 * (i - 1);
            targets.Add(Box("target " + (i + 1), "target", new Vector3(x, 2, 0), new Vector3(4, 4, 1)));
            Box("pole " + (i + 1), "pole", new Vector3(x, -4, 0), new Vector3(2, 8, 1));
        }
        Box("backdrop", null, new Vector3(1.2f, 0, -30), new Vector3(400, 400, 1));
    }

    AudioSource Sound(string name, float seconds)
    {
        AudioSource source = new GameObject(name).AddComponent<AudioSource>();
        source.clip = new AudioClip { length = seconds };
        return source;
    }

    GameObject Box(string name, string tag, Vector3 place, Vector3 size)
    {
        GameObject box = new GameObject(name) { tag = tag };
        box.transform.parent = targetContainer.transform;
        box.transform.localPosition = place;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    public void Frame(params Touch[] touches)
    {
        Input.touches = touches;
        Engine.RunFrame(FrameSeconds);
        Input.touches = new Touch[0];
    }

    // The frame with the touches, then the next one, whose Update shows what they did
    void Touches(params Touch[] touches)
    {
        Frame(touches);
        Frame();
    }

    /// <summary>
    /// Buttons: find, cancel, menu, zoom, quit, stay, ok, next, prev. Touches, a frame each and the one
    /// after it: drag DX DY, fire. Time: wait S. The opponent, as Play Games delivers it: join NAME, nomatch, hit, miss,
    /// finish S, leave, drop.
    /// </summary>
    public void Do(string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        RealTimeMultiplayerClient room = PlayGamesPlatform.Instance.RealTime;
        Participant opponent = room.participants.LastOrDefault();
        switch (words[0])
        {
            case "find": manager.startMatchmaking(); break;
            case "cancel": manager.stopMatchmaking(); break;
            case "menu": manager.stopMatchmakingAndLoadMenuScene(); break;
            case "zoom": manager.scope(); break;
            case "quit": canvas.showQuitConfirmationModal(); break;
            case "stay": canvas.hideQuitConfirmationModal(); break;
            case "ok": canvas.hideNetworkErrorPopup(); break;
            case "next": manager.nextMultiplayerStep(); break;
            case "prev": manager.prevMultiplayerStep(); break;
            case "drag": Touches(new Touch { phase = TouchPhase.Moved, deltaPosition = new Vector2(Number(1), Number(2)) }); break;
            case "fire": Touches(new Touch(), new Touch()); break;
            case "wait":
                for (float t = 0; t < Number(1); t += FrameSeconds) Frame();
                break;
            case "join":
                room.participants.Add(new Participant(words[1], words[1]));
                room.listener?.OnPeersConnected(new[] { words[1] });
                room.listener?.OnRoomConnected(true);
                break;
            case "nomatch": room.listener?.OnRoomConnected(false); break;
            case "hit": Message(room, opponent, 'U', RaycastHandlerMulti.HIT); break;
            case "miss": Message(room, opponent, 'U', RaycastHandlerMulti.MISS); break;
            case "finish": Message(room, opponent, 'F', BitConverter.GetBytes(Number(1))); break;
            case "leave": room.listener?.OnParticipantLeft(opponent); break;
            case "drop": room.listener?.OnPeersDisconnected(new[] { opponent?.ParticipantId }); break;
            default: Console.Error.WriteLine("unknown command: " + words[0]); break;
        }
    }

    // The message layout of MultiplayerController: protocol version, type letter, then the content
    static void Message(RealTimeMultiplayerClient room, Participant sender, char type, params byte[] content) =>
        room.listener?.OnRealTimeMessageReceived(true, sender?.ParticipantId, new byte[] { 1, (byte)type }.Concat(content).ToArray());

    /// <summary>The active canvas items, the shown texts, the button, and where the last shot landed.</summary>
    public string Screen()
    {
        List<string> lines = new List<string>();
        foreach (FieldInfo field in canvasItems)
        {
            switch (field.GetValue(canvas))
            {
                case GameObject item when item.activeSelf && item.GetComponent<Text>()?.enabled != false:
                    lines.Add(field.Name);
                    break;
                case Button button when button.gameObject.activeSelf:
                    lines.Add(field.Name + (button.interactable ? "" : " (locked)"));
                    break;
                case Text text when text.enabled && text.gameObject.activeSelf:
                    lines.Add(field.Name + ": " + text.text.Replace("\n", " / "));
                    break;
            }
        }
        Color marker = hitMarker.GetComponent<MeshRenderer>().material.color;
        if (marker != default)
            lines.Add("marker: " + (marker == Color.green ? "green" : "red") + " at " + hitMarker.transform.position + " size " + hitMarker.transform.localScale.x);
        return string.Join("\n", lines) + "\n";
    }
}
