/*
 * Runs one client's sniper match, from loading the player's inventory through matchmaking,
 * countdown, play and the result screen. A byte step field moves INITIAL → SEARCHING → STARTING →
 * PLAYING → FINAL, and each change is followed by setMultiplayerAssets, which reapplies UI
 * visibility and the aim, fire and ammo-text flags for that step. Update polls every frame: it
 * times the backend load and expiration requests, hands off to a bot after 12 seconds of
 * searching, runs the countdown, drives scope, aim and fire, and ends the match at 3 hits.
 * updateReceived and finishedMessageReceived take the opponent's shots and finish time, and
 * calculateWinner compares finish times before FINAL records the outcome with the backend.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;
using System.Collections;
using _project.com.torrevex.unboltedsniper.script;
using SimpleJSON;

public class MultiplayerManager : MonoBehaviour
{

    #region MEMBER VARIABLES FOR HANDLING STEP IN THE MULTIPLAYER GAME (NEED NOT CORRESPOND TO SEQUENCE)

    /// <summary>
    /// SEARCHING has no initializer, so it is 0, which keeps it distinct from the other four codes
    /// (1 to 4).
    /// </summary>
    public static byte STARTING = 1;
    public static byte PLAYING = 2;
    public static byte FINAL = 3;
    public static byte INITIAL = 4;
    public static byte SEARCHING;
    /// <summary>
    /// Within this class every write to this field is followed by setMultiplayerAssets, so the UI
    /// matches the step.
    /// </summary>
    public byte multiplayerStep;

    #endregion

    #region MEMBER VARIABLES NOT EXPLICITLY TIED TO UPDATEs FROM OPPONENT

    /// <summary>
    /// Set true on entering PLAYING; updateReceived ignores opponent shots until then.
    /// </summary>
    public bool multiplayerReady;
    public string opponentName;

    #endregion

    #region MEMBER VARIABLES FOR DETERMINING A WINNER

    /// <summary>
    /// Counts opponent hits reported through updateReceived; the first hit hides decorativeTarget.
    /// </summary>
    int opponentHits;
    /// <summary>
    /// Reaching 3 while PLAYING ends the match for this player in Update.
    /// </summary>
    public int myHits;
    /// <summary>
    /// Seconds accumulated only while PLAYING; used as this player's finish time and as the base of
    /// the bot's finish time.
    /// </summary>
    float timePlayed;
    /// <summary>
    /// Grows only while SEARCHING; above 12 seconds Update starts a bot match, and stopMatchmaking
    /// zeroes it.
    /// </summary>
    public float timeSearching;
    /// <summary>
    /// setMultiplayerAssets recognises "player", "opponent" and "abandoned"; any other value shows
    /// no result text and records nothing.
    /// </summary>
    public string winner = string.Empty;
    /// <summary>
    /// Keys "player" and "opponent"; float.MaxValue means that side has not finished, and the lower
    /// time wins.
    /// </summary>
    Dictionary<string, float> _finishTimes;
    /// <summary>
    /// Parsed response of the last win or loss request, read for the game-over stats text.
    /// </summary>
    public JSONNode playerData;

    #endregion

    #region MEMBER VARIABLES FOR GAMEPLAY ELEMENTS

    /// <summary>
    /// One-shot guard so repeated FINAL refreshes record the outcome with the backend at most once.
    /// </summary>
    bool canRecordOutcomeWithBackend = true;
    /// <summary>
    /// Cleared by either the success path or the network-error path in Update, so the magazine,
    /// multiplier and button are applied once.
    /// </summary>
    bool needToInitializeInventory = true;
    /// <summary>
    /// Cleared when the expiration request starts, so it is sent once.
    /// </summary>
    bool needToCheckForExpiration = true;
    /// <summary>
    /// Cleared once the network-error popup has been shown.
    /// </summary>
    bool needToHandleNetworkError = true;



    // Needed for bot only.
    bool canStartBotGame = true;
    /// <summary>
    /// Created in Update after the search timeout; Update reads it whenever isPlayingBot is true
    /// during PLAYING, so it must be set by then.
    /// </summary>
    public BotPlayer botPlayer = null;

    

    /// <summary>
    /// These two flags alternate so the crosshair scopeIn and scopeOut triggers fire once per
    /// change of animator state, not every frame.
    /// </summary>
    private bool canFadeInCrosshair;
    private bool canFadeOutCrosshair;
    /// <summary>
    /// Gate for detectFire; cleared for each shot and during reload and restored when the matching
    /// audio coroutine ends; setMultiplayerAssets sets it true only for PLAYING.
    /// </summary>
    bool canFire;
    bool canShowAmmoText;    
    bool isScopedIn;
    bool canDetectDragsForAiming;
    /// <summary>
    /// These request flags start the matching timeout timers in Update.
    /// </summary>
    bool haveSentLoadPlayerDataRequest = false;
    bool haveSentCalculateExpirationRequest = false;
    /// <summary>
    /// When true, setMultiplayerAssets skips setting the opponent name and Update drives the bot's
    /// shots and finish.
    /// </summary>
    public bool isPlayingBot;

    /// <summary>
    /// Seconds spent waiting on each backend request; above 10 seconds in INITIAL the request
    /// counts as a network error.
    /// </summary>
    float timeSpentInLoadPlayerData;
    float timeSpentInCalculateExpiration;
    
    Animator                    anim;
    public AudioSource          shotSound;
    public AudioSource          boltSound;
    public AudioSource          hitSound;

    public MeshRenderer         mesh1;
    public MeshRenderer         mesh2;
    public MeshRenderer         mesh3;
    public MeshRenderer         mesh4;
    public MeshRenderer         mesh5;
    public MeshRenderer         mesh6;
    public MeshRenderer         mesh7;
    public GameObject           cam;
    public GameObject           targetContainer;
    public GameObject           aimContainer;
    public GameObject           decorativeTarget;
    public AudioSource          scopeInSound;
    public AudioSource          reloadSound;
    /// <summary>
    /// Fixed camera positions for the scoped and unscoped views, set in Start and applied by zoomIn
    /// and zoomOut.
    /// </summary>
    Vector3                     zoomedPos;
    Vector3                     notZoomedPos;
    public Animator             camAnim;
    public Animator             crosshairAnim;
    public ParticleSystem       opponentMuzzleFlash;
    public float                maxPitch;
    public float                maxYaw;
    public float                minPitch;
    public float                minYaw;
    /// <summary>
    /// Multiplies the touch delta together with deltaTime to give degrees of yaw or pitch per
    /// frame.
    /// </summary>
    public float                rotationSpeed;
    /// <summary>
    /// Fraction passed to Quaternion.Slerp each frame, so it is meant to lie between 0 and 1.
    /// </summary>
    public float                lerpSpeed;
    public float                dragAimThreshold;
    /// <summary>
    /// 3 by default, or 5 when the player owns magazine5; currentRoundsInMagazine counts down per
    /// shot, and reaching 0 triggers reload.
    /// </summary>
    uint magazineSize;
    uint currentRoundsInMagazine;
    /// <summary>
    /// Seconds counted down in STARTING; setMultiplayerAssets resets it to 5 on INITIAL.
    /// </summary>
    public float matchCountdown = 5;
    /// <summary>
    /// Accumulated aim angles in degrees, kept between the min and max limits and reset to 0 by
    /// zoomOut.
    /// </summary>
    float pitch;
    float yaw;
    Vector3                     targetPosition;
    /// <summary>
    /// The environment values below are rolled by randomizeEnvironmentFactors within their
    /// inspector limits and passed to castRay on each shot.
    /// </summary>
    uint                        distance;
    public uint                 minDistance;
    public uint                 maxDistance;
    /// <summary>
    /// Game-unit z range that distance maps into through getTargetPosition.
    /// </summary>
    public double               MAXDISTANCEGAMEUNITS;
    public double               MINDISTANCEGAMEUNITS = 300.0;
    uint                        elevation;
    public uint                 minElevation;
    public uint                 maxElevation;
    uint                        temperature;
    public uint                 minTemperature;
    public uint                 maxTemperature;
    uint                        windSpeed;
    public uint                 minWindSpeed;
    public uint                 maxWindSpeed;
    /// <summary>
    /// 0 means left-to-right and 1 means right-to-left.
    /// </summary>
    uint                        windDirection;
    uint                        airbornParticulate;
    public uint                 minAirbornParticulate;
    public uint                 maxAirbornParticulate;

    /// <summary>
    /// 1.0 by default, or 0.5 when the player owns metaljacket.
    /// </summary>
    public float environmentEffectMultiplier = 1.0f;

    public MultiplayerCanvasItemsController canvasItemsController;

    /// <summary>
    /// Field initializers run when the component is constructed, so this reads the shared instance
    /// before Start.
    /// </summary>
    public PlayerDataGlobal playerDataGlobal = PlayerDataGlobal.instance;

    #endregion

    #region BOOTSTRAPPING CODE SPECIFIC TO CLIENT

    public MultiplayerController multiplayerController = MultiplayerController.Instance;

    #endregion

    #region METHODS FOR LIFECYCLE OF GAME

    void Start() 
    {

        #region CODE THAT NEEDS TO BE EXECUTED AT START OF GAME

        // Keeps the device screen awake for the whole match.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        isScopedIn = false;
        canFadeInCrosshair = true;
        canFadeOutCrosshair = false;
        anim = GetComponent<Animator>();
        zoomedPos = new Vector3(98f, 56f, 588);
        notZoomedPos = new Vector3(96.8f, 65f, 1102.05f);

        // Start on the initial screen

        multiplayerStep = INITIAL;

        // setMultiplayerAssets shows the matchmaking button for INITIAL, so it has to run before
        // the next call disables that button until the inventory has loaded.
        setMultiplayerAssets();

        // Don't let them tap "Find Match" until their inventory has been initialized

        canvasItemsController.disableStartMatchmakingButton();

        // Begin the process of loading in the info from the backend

        StartCoroutine(playerDataGlobal.loadPlayerData());
        // Marks the load request as sent, which starts the 10-second load timer in Update.
        haveSentLoadPlayerDataRequest = true;

        // Defaults that get overwritten after backend load

        magazineSize = 3;
        // Defaults used until the inventory is applied in Update.
        currentRoundsInMagazine = magazineSize;
        environmentEffectMultiplier = 1.0f;

        #endregion

        #region CODE THAT RUNS EVERY TIME A GAME STARTS OR RESTARTS

        // randomizeEnvironmentFactors already sets the text and the target position; the next
        // three lines write the same values again.
        randomizeEnvironmentFactors();
        targetPosition = getTargetPosition();
        targetContainer.transform.position = targetPosition;
        canvasItemsController.setEnvVariablesText(stringifyEnvironmentalFactors());
        canvasItemsController.showDebugText1();
        canvasItemsController.hideDebugText2();

        #endregion

        #region CODE THAT ISN'T RUN ON BOT GAMES

        // Both sides start at float.MaxValue, meaning not finished.
        _finishTimes = new Dictionary<string, float>(2);
        _finishTimes["player"] = float.MaxValue;
        _finishTimes["opponent"] = float.MaxValue;

        #endregion

        timeSpentInLoadPlayerData = 0;
        timeSpentInCalculateExpiration = 0;
    }
    
    void Update() 
    {

        // Logs the loading state on every frame.
        Debug.Log(string.Format("On entering update: needToInitializeInventory = {0}, multiplayerStep = {1}, dataHasBeenInitialized = {2}, dataHasBeenCheckedForExpiration = {3}",
            needToInitializeInventory,
            multiplayerStep,
            playerDataGlobal.dataHasBeenInitialized,
            playerDataGlobal.dataHasBeenCheckedForExpiration));

        #region CODE THAT CHECKS FOR WIN CONDITIONS

        // calculateWinner moves the step to FINAL, so this block runs once per match.
        if ( myHits >= 3 && multiplayerStep == PLAYING ) 
        {
            _finishTimes["player"] = timePlayed;

            // Tells the opponent this player's finish time.
            multiplayerController.sendFinishMessage(timePlayed);

            StartCoroutine(waitToSeeIfOpponentFinishesVerySoon());
            // Compares against the opponent's entry, which stays at float.MaxValue unless their
            // finish message has been recorded.
            calculateWinner();

            // Prevent spamming the backend in the FINAL step
            canRecordOutcomeWithBackend = false;
        }

        #endregion

        #region CODE THAT TRACKS HOW MUCH TIME A PLAYER HAS SPENT SEARCHING

        if ( multiplayerStep == SEARCHING ) {
            timeSearching += Time.deltaTime;
        }

        #endregion

        #region CODE THAT HANDLES TRANSITIONING INTO A BOT GAME

        // canStartBotGame is never reset here, so a bot match can start once per scene load;
        // cancelling a search zeroes timeSearching and restarts the 12-second window.
        if ( timeSearching > 12.0f 
             && canStartBotGame ) {
            Debug.Log("Detected that 12 seconds have passed with no opponent");

            canStartBotGame = false;
            botPlayer = new BotPlayer(multiplayerController, this, canvasItemsController);
            StartCoroutine(botPlayer.startMatchAgainstBot());
        }

        #endregion

        #region CODE THAT HANDLES NETWORK ERROR CHECKING AND INVENTORY SETUP

        // The timers only run while a request has been sent and its result is still pending.
        if ( multiplayerStep == INITIAL
             && haveSentLoadPlayerDataRequest
             && !playerDataGlobal.dataHasBeenInitialized ) {
            timeSpentInLoadPlayerData += Time.deltaTime;
        }

        if ( multiplayerStep == INITIAL
             && haveSentCalculateExpirationRequest
             && !playerDataGlobal.dataHasBeenCheckedForExpiration ) {
            timeSpentInCalculateExpiration += Time.deltaTime;
        }

        // For example, after 10.1 seconds in INITIAL without dataHasBeenInitialized, the error
        // flag is set and the handler below reads it in the same frame.
        if ( multiplayerStep == INITIAL
             && timeSpentInLoadPlayerData > 10.0f
             && !playerDataGlobal.dataHasBeenInitialized ) {
            playerDataGlobal.encounteredNetworkError = true;
        }

        if ( multiplayerStep == INITIAL
             && timeSpentInCalculateExpiration > 10.0f
             && !playerDataGlobal.dataHasBeenCheckedForExpiration ) {
            playerDataGlobal.encounteredNetworkError = true;
        }

        // Run this after data is done loading
        if ( needToCheckForExpiration
          && multiplayerStep == INITIAL
          && playerDataGlobal.dataHasBeenInitialized
          && !playerDataGlobal.dataHasBeenCheckedForExpiration) {
            // The expiration check starts only after the load has finished, and its sent flag
            // starts the second timer.
            StartCoroutine(playerDataGlobal.calculateProductExpiration());
            haveSentCalculateExpirationRequest = true;
            needToCheckForExpiration = false;
        }

        // Run this when loading from the backend ran into a network error
        if ( multiplayerStep == INITIAL
             && playerDataGlobal.encounteredNetworkError
             && needToHandleNetworkError ) {
            // On error the inventory is still applied from whatever playerDataGlobal holds and the
            // button is enabled; clearing needToInitializeInventory keeps the success path below
            // from applying it again.
            Debug.Log("Determined need to handle network error in multiplayer");
            canvasItemsController.showNetworkErrorPopup();
            canvasItemsController.enableStartMatchmakingButton();

            needToHandleNetworkError = false;

            // An owned 5-round magazine is stored as 1; any other value leaves the 3-round
            // default.
            if ( playerDataGlobal.magazine5 == 1 ) {
                magazineSize = 5;
            }
            else {
                magazineSize = 3;
            }

            currentRoundsInMagazine = magazineSize;

            // Otherwise the multiplier keeps the 1.0 set in Start.
            if ( playerDataGlobal.metaljacket == 1 ) {
                environmentEffectMultiplier = 0.5f;
            }


            needToInitializeInventory = false;
        }

        // Run this after backend data has loaded in and been checked for expiration
        if ( needToInitializeInventory
          && multiplayerStep == INITIAL
          && playerDataGlobal.dataHasBeenInitialized
          && playerDataGlobal.dataHasBeenCheckedForExpiration) {

              // Same inventory rules as the network-error path above.
              if (playerDataGlobal.magazine5 == 1) {
                  magazineSize = 5;
              }
              else {
                  magazineSize = 3;
              }

              currentRoundsInMagazine = magazineSize;
              
              if (playerDataGlobal.metaljacket == 1) {
                  environmentEffectMultiplier = 0.5f;
              }

              // Once the player inventory has loaded, finally allow the player to tap FindMatch
              canvasItemsController.enableStartMatchmakingButton();

              needToInitializeInventory = false;
          }

        #endregion

        #region CODE THAT RUNS COUNTDOWN TO START OF PLAYING

        if ( multiplayerStep == STARTING ) {
            handleCountdown();
        }

        #endregion

        #region CODE THAT RUNS WHILE AIMING DOWN SCOPE

        // Refreshes the ammo label on every frame.
        canvasItemsController.setAmmoText(magazineSize, currentRoundsInMagazine);

        // reload refills the magazine at once, so this runs once per empty magazine; it runs
        // before detectFire in the same Update, so a shot never decrements the count below 0.
        if ( currentRoundsInMagazine == 0 ) {
            reload();
        }

        // Dragging aims only when scoped in through scope() and the current step allows aiming.
        if ( canDetectDragsForAiming && isScopedIn ) {
            detectDragsForAiming();
        }

        if ( canFire ) {
            detectFire();
        }
        
        // While the animator is in postScope, the seven rifle meshes are hidden and the camera
        // moves to the scoped position; zoomIn sets its trigger on every such frame.
        if (anim.GetCurrentAnimatorStateInfo(0).IsName("postScope")) {
            if ( canFadeInCrosshair ) {
                crosshairAnim.SetTrigger("scopeIn");
                scopeInSound.Play();
                canFadeInCrosshair = false;
                canFadeOutCrosshair = true;
            }

            mesh1.enabled = false;
            mesh2.enabled = false;
            mesh3.enabled = false;
            mesh4.enabled = false;
            mesh5.enabled = false;
            mesh6.enabled = false;
            mesh7.enabled = false;

            canvasItemsController.hideTitleGraphics();

            if ( canShowAmmoText ) {
                canvasItemsController.showRoundsRemaining();
            }

            canvasItemsController.showOpponentNameInfo();

            zoomIn();
        }
        // While not in postScope, zoomOut also resets pitch and yaw to 0 on every frame.
        if (!anim.GetCurrentAnimatorStateInfo(0).IsName("postScope")) {

            if ( canFadeOutCrosshair ) {
                crosshairAnim.SetTrigger("scopeOut");
                canFadeOutCrosshair = false;
                canFadeInCrosshair = true;
            }

            mesh1.enabled = true;
            mesh2.enabled = true;
            mesh3.enabled = true;
            mesh4.enabled = true;
            mesh5.enabled = true;
            mesh6.enabled = true;
            mesh7.enabled = true;

            canvasItemsController.hideRoundsRemaining();
            canvasItemsController.hideOpponentNameInfo();

            zoomOut();
        }

        #endregion

        #region CODE THAT QUITS A BOT GAME

        if ( multiplayerStep == PLAYING && isPlayingBot) {
            
            // The bot's finish time is one second under the elapsed time; the player's entry is
            // still float.MaxValue here, because reaching 3 hits moves the step to FINAL earlier
            // in Update, so calculateWinner picks the opponent.
            if ( botPlayer.shotsTaken >= botPlayer.shotsForVictory ) {
                finishedMessageReceived(timePlayed - 1); // Slightly higher chance of winning
            }
            else {
                // For example, if BotPlayer.timeBetweenShots is 3, one bot shot is counted and
                // sent every 3 seconds until shotsTaken reaches shotsForVictory.
                botPlayer.timeSinceLastShot += Time.deltaTime;

                if ( botPlayer.timeSinceLastShot >= BotPlayer.timeBetweenShots ) {
                    botPlayer.timeSinceLastShot = 0f;
                    botPlayer.shotsTaken++;

                    botPlayer.sendUpdate();
                }
            }
        }

        #endregion

        #region CODE FOR TIME PLAYED

        if ( multiplayerStep == PLAYING ) {
            timePlayed += Time.deltaTime;
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Opens and closes a full-screen GUI group with nothing inside it, so nothing is drawn.
    /// </summary>
    void OnGUI() 
    {
        GUI.BeginGroup(new Rect(0, 0, Screen.width, Screen.height));

        GUI.EndGroup();
    }

    
    /// <summary>
    /// Turns the first touch's movement into yaw and pitch, then eases the aim container toward
    /// that rotation.
    /// </summary>
    void detectDragsForAiming ( ) {
        if ( Input.touchCount > 0 ) {
            if ( Input.GetTouch(0).phase == TouchPhase.Moved ) {
                Vector2 touchDeltaPosition = Input.GetTouch(0).deltaPosition;
                bool shouldResetX = Mathf.Abs(touchDeltaPosition.x) > dragAimThreshold;
                bool shouldResetY = Mathf.Abs(touchDeltaPosition.y) > dragAimThreshold;

                // Each axis changes only if its new value stays strictly inside the limits,
                // otherwise that axis keeps its value for this frame; for example, a delta.x of 5
                // with deltaTime 0.02 and rotationSpeed 10 adds 1 degree of yaw.
                if ( yaw + touchDeltaPosition.x * Time.deltaTime * rotationSpeed < maxYaw
                    && yaw + touchDeltaPosition.x * Time.deltaTime * rotationSpeed > minYaw ) {
                        yaw += (touchDeltaPosition.x) * Time.deltaTime * rotationSpeed;
                }
                if ( pitch + touchDeltaPosition.y * Time.deltaTime * rotationSpeed < maxPitch
                    && pitch + touchDeltaPosition.y * Time.deltaTime * rotationSpeed > minPitch ) {
                        pitch += (touchDeltaPosition.y) * Time.deltaTime * rotationSpeed;
                }

                Quaternion target = Quaternion.Euler(pitch, yaw, 0);
                Quaternion currentRot = aimContainer.transform.rotation;
                aimContainer.transform.rotation = Quaternion.Slerp(currentRot, target, lerpSpeed);
            }
        }
    }

    /// <summary>
    /// The "zoomed" trigger drives the camera animator.
    /// </summary>
    void zoomIn ( ) {
        cam.transform.position = zoomedPos;
        camAnim.SetTrigger("zoomed");
    }

    /// <summary>
    /// A Slerp with t = 1 returns the target itself, so the aim snaps straight back to pitch 0 and
    /// yaw 0.
    /// </summary>
    public void zoomOut ( ) {
        cam.transform.position = notZoomedPos;
        camAnim.SetTrigger("unzoomed");

        pitch = yaw = 0;
        Quaternion currentRotation = aimContainer.transform.rotation;
        Quaternion target = Quaternion.Euler(pitch, yaw, 0);
        aimContainer.transform.rotation = Quaternion.Slerp(currentRotation, target, 1.0f);
    }

    /// <summary>
    /// Sets SEARCHING directly and registers the UI listener and this manager with the controller
    /// before sign-in; the lobby text set here replaces the "Finding a match..." text from
    /// setMultiplayerAssets.
    /// </summary>
    public void startMatchmaking ( ) {
        multiplayerStep = SEARCHING;

        setMultiplayerAssets();
        canvasItemsController.setLobbyDialogText("Finding an opponent...");

        multiplayerController.lobbyListener = canvasItemsController;
        multiplayerController.multiplayerManager = this;

        multiplayerController.SignInAndStartMPGame();

        playerDataGlobal.recordMatchSearchAction();
    }

    /// <summary>
    /// Advances one step and reapplies the UI; from FINAL it loads the Menu scene without calling
    /// LeaveGame.
    /// </summary>
    public void nextMultiplayerStep ( ) {
        if ( multiplayerStep == INITIAL ) {
            multiplayerStep = SEARCHING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == SEARCHING ) {
            multiplayerStep = STARTING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == STARTING ) {
            multiplayerStep = PLAYING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == PLAYING ) {
            multiplayerStep = FINAL;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == FINAL ) {
            SceneManager.LoadScene("Menu");
        }
    }

    /// <summary>
    /// Moves back one step; in INITIAL it does nothing.
    /// </summary>
    public void prevMultiplayerStep ( ) {
        if ( multiplayerStep == FINAL ) {
            multiplayerStep = PLAYING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == PLAYING ) {
            multiplayerStep = STARTING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == STARTING ) {
            multiplayerStep = SEARCHING;

            setMultiplayerAssets();
        }
        else if ( multiplayerStep == SEARCHING ) {
            multiplayerStep = INITIAL;

            setMultiplayerAssets();
        }
    }

    /// <summary>
    /// Each branch sets the full visibility of every UI group it touches plus the three input
    /// flags, so calling it again for the same step is harmless, except for the one-shot backend
    /// recording in FINAL.
    /// </summary>
    public void setMultiplayerAssets ( ) {
        if ( multiplayerStep == INITIAL ) {
            canvasItemsController.hideLobbyDialog();
            canvasItemsController.showStartMatchmakingButton();
            canvasItemsController.hideEnvVariablesGraphics();
            canvasItemsController.hideZoomButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.showToMenuGameoverButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideGameoverStats();
            canvasItemsController.hideQuitButton();
            canvasItemsController.hideQuitConfirmationModal();
            canvasItemsController.hideOpponentInfo();
            canvasItemsController.hideAnimatedSearchingText();
            canvasItemsController.hideOpponentNameInfo();

            canDetectDragsForAiming = false;
            canShowAmmoText = false;
            canFire = false;
            
            matchCountdown = 5;
        }
        else if ( multiplayerStep == SEARCHING ) {
            canvasItemsController.showLobbyDialog();
            canvasItemsController.setLobbyDialogText("Finding a match...");
            canvasItemsController.hideStartMatchmakingButton();
            canvasItemsController.hideEnvVariablesGraphics();
            canvasItemsController.hideZoomButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideToMenuGameoverButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideGameoverStats();
            canvasItemsController.hideQuitButton();
            canvasItemsController.hideQuitConfirmationModal();
            canvasItemsController.hideOpponentInfo();
            canvasItemsController.showAnimatedSearchingText();
            canvasItemsController.hideOpponentNameInfo();

            canDetectDragsForAiming = false;
            canShowAmmoText = false;
            canFire = false;
        }
        else if ( multiplayerStep == STARTING ) {
            // In a bot match the opponent name is not set here.
            if ( !isPlayingBot ) {
                canvasItemsController.setOpponentName(opponentName);
            }
            canvasItemsController.showLobbyDialog();
            canvasItemsController.hideStartMatchmakingButton();
            canvasItemsController.hideEnvVariablesGraphics();
            canvasItemsController.hideZoomButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideToMenuGameoverButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideGameoverStats();
            canvasItemsController.hideQuitButton();
            canvasItemsController.hideQuitConfirmationModal();
            canvasItemsController.hideOpponentInfo();
            canvasItemsController.hideAnimatedSearchingText();
            canvasItemsController.hideOpponentNameInfo();

            canDetectDragsForAiming = false;
            canFire = false;
            canShowAmmoText = false;
        }
        else if ( multiplayerStep == PLAYING ) {
            if ( !isPlayingBot ) {
                canvasItemsController.setOpponentName(opponentName);
            }
            canvasItemsController.hideLobbyDialog();
            canvasItemsController.hideStartMatchmakingButton();
            canvasItemsController.showEnvVariablesGraphics();
            canvasItemsController.showZoomButton();
            canvasItemsController.showOpponentInfo();
            canvasItemsController.hideTitleGraphics();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideToMenuGameoverButton();
            canvasItemsController.hideGameoverGraphics();
            canvasItemsController.hideGameoverStats();
            canvasItemsController.showQuitButton();
            canvasItemsController.hideQuitConfirmationModal();
            canvasItemsController.hideAnimatedSearchingText();
            canvasItemsController.showOpponentNameInfo();

            canDetectDragsForAiming = true;
            canFire = true;
            canShowAmmoText = true;

            multiplayerReady = true;
        }
        else if ( multiplayerStep == FINAL ) {
            if ( !isPlayingBot ) {
                canvasItemsController.setOpponentName(opponentName);
            }
            canvasItemsController.hideLobbyDialog();
            canvasItemsController.hideStartMatchmakingButton();
            canvasItemsController.hideEnvVariablesGraphics();
            canvasItemsController.hideZoomButton();
            canvasItemsController.hideTitleGraphics();
            canvasItemsController.hideOpponentInfo();
            canvasItemsController.hideRoundsRemaining();

            canvasItemsController.hideQuitButton();
            canvasItemsController.hideQuitConfirmationModal();
            canvasItemsController.hideAnimatedSearchingText();

            canvasItemsController.showGameoverGraphics();
            canvasItemsController.showToMenuGameoverButton();
            canvasItemsController.showGameoverGraphics();
            canvasItemsController.showGameoverStats();
            canvasItemsController.showOpponentNameInfo();

            // An abandoned match is recorded with the backend as a win.
            if ( winner == "player" ) {
                canvasItemsController.setGameoverText("You win!");

                if ( canRecordOutcomeWithBackend ) {
                    StartCoroutine(setGameoverStatsText("win"));
                    canRecordOutcomeWithBackend = false;
                }
            }
            else if ( winner == "opponent" ) {
                canvasItemsController.setGameoverText("You lose.");

                if ( canRecordOutcomeWithBackend ) {
                    StartCoroutine(setGameoverStatsText("lose"));
                    canRecordOutcomeWithBackend = false;
                }
            }
            else if ( winner == "abandoned" ) {
                canvasItemsController.setGameoverText("You win! (opponent abandoned)");

                if ( canRecordOutcomeWithBackend ) {
                    StartCoroutine(setGameoverStatsText("win"));
                    canRecordOutcomeWithBackend = false;
                }
            }

            canDetectDragsForAiming = false;
            canFire = false;
            canShowAmmoText = false;
        }
    }

    /// <summary>
    /// Firing needs exactly two touches while the animator is in postScope; canFire stays false
    /// until the shot and bolt audio finish.
    /// </summary>
    void detectFire ( ) {
        if ( Input.touchCount == 2 ) {
            if ( anim.GetCurrentAnimatorStateInfo(0).IsName("postScope") ) {
                canFire = false;
                // The hit outcome is computed from the current environment values.
                cam.GetComponent<RaycastHandlerMulti>().castRay(distance, elevation, temperature, windSpeed, windDirection, airbornParticulate);
                camAnim.SetTrigger("recoilTrigger");
                currentRoundsInMagazine--;
                StartCoroutine(playShotAndBoltAudio());
            }
        }
    }

    /// <summary>
    /// Plays the shot and then the bolt sound and re-enables firing afterwards; for example, a 1.2
    /// s shot clip and a 0.8 s bolt clip block firing for 2.0 s, or 1.0 s with boltfast.
    /// </summary>
    IEnumerator playShotAndBoltAudio ( ) {

        float waitTimeMultiplier = 1f;
        if ( playerDataGlobal.boltfast == 1) {
            waitTimeMultiplier = 0.5f;
        }

        // This reseeds the shared UnityEngine.Random state with a value from 0 to 999, which
        // affects every later draw, including environment randomization.
        UnityEngine.Random.InitState(DateTime.Now.Millisecond);
        // Setting the volume here replaces the 0.25 that updateReceived sets for opponent shots.
        shotSound.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
        shotSound.volume = UnityEngine.Random.Range(0.8f, 1f);
        
        shotSound.Play();

        yield return new WaitForSeconds(shotSound.clip.length * waitTimeMultiplier);

        boltSound.Play();

        yield return new WaitForSeconds(boltSound.clip.length * waitTimeMultiplier);

        canFire = true;
    }

    /// <summary>
    /// Firing is re-enabled only after the whole reload clip has played and the animator has been
    /// told reloading is done.
    /// </summary>
    IEnumerator playReloadSound ( ) {
        reloadSound.Play();
        yield return new WaitForSeconds(reloadSound.clip.length);
        anim.SetTrigger("doneReloading");
        canFire = true;
    }

    /// <summary>
    /// Toggles the scope and resets the opposite trigger, so a queued trigger from an earlier tap
    /// does not fire afterwards.
    /// </summary>
    public void scope ( ) {
        if ( isScopedIn ) {
            anim.SetTrigger("scopeOut");
            anim.ResetTrigger("scopeIn");

            isScopedIn = false;
        }
        else {
            anim.SetTrigger("scopeIn");
            anim.ResetTrigger("scopeOut");

            isScopedIn = true;
        }
    }

    /// <summary>
    /// scope() toggles the scope, so a player who is scoped in is taken out of the scope for the
    /// reload.
    /// </summary>
    public void reload ( ) {
        canFire = false;
        scope();
        
        anim.SetTrigger("reload");
        currentRoundsInMagazine = magazineSize;

        StartCoroutine(playReloadSound()); // THe coroutine sets canFire to true when done playing reload
    }

    /// <summary>
    /// Wraps the angle by 360 at most once, then clamps it; for example, -400 becomes -40 before
    /// the clamp.
    /// </summary>
    public static float clampAngle ( float angle, float min, float max )
    {
        if ( angle < -360F )
            angle += 360F;
        if ( angle > 360F )
            angle -= 360F;
        return Mathf.Clamp(angle, min, max);
    }

    public void randomizeEnvironmentFactors ( ) {
        
        // Integer Random.Range excludes its max, so this yields 0 or 1, and the +1 below makes
        // each environment range inclusive, for example 100 to 1000 for limits of 100 and 1000.
        windDirection = (uint)UnityEngine.Random.Range(0, 2);
        distance = (uint)UnityEngine.Random.Range((int)minDistance, (int)maxDistance + 1);
        elevation = (uint)UnityEngine.Random.Range((int)minElevation, (int)maxElevation + 1);
        temperature = (uint)UnityEngine.Random.Range((int)minTemperature, (int)maxTemperature + 1);
        windSpeed = (uint)UnityEngine.Random.Range((int)minWindSpeed, (int)maxWindSpeed + 1);
        airbornParticulate = (uint)UnityEngine.Random.Range((int)minAirbornParticulate, (int)maxAirbornParticulate + 1);

        canvasItemsController.setEnvVariablesText(stringifyEnvironmentalFactors());

        targetPosition = getTargetPosition();
        targetContainer.transform.position = targetPosition;
    }

    /// <summary>
    /// Builds rich-text lines for the environment panel, using Unity color tags.
    /// </summary>
    public string stringifyEnvironmentalFactors ( ) {
        string windDirectionAsString = string.Empty;

        if ( windDirection == 0 ) {
            windDirectionAsString = "left-to-right";
        }
        else {
            windDirectionAsString = "right-to-left";
        }

        return "<color=red>Distance</color>: <color=white>" + distance + "ft</color>\n" +
                "<color=red>Elevation:</color> <color=white>" + elevation + "ft</color>\n" +
                "<color=red>Temp:</color> <color=white>" + temperature + "°F</color>\n" +
                "<color=red>Wind:</color> <color=white>" + windDirectionAsString + " " + windSpeed + "mph</color>\n" +
                "<color=red>Airborn Particulate:</color> <color=white>" + airbornParticulate + "ppm</color>";
    }

    /// <summary>
    /// Maps distance linearly onto z; with limits 100 to 1000 and a z range of 300 to 1200, the
    /// slope is 1 and the intercept is 200, so 550 ft gives z = 750; minDistance must be below
    /// maxDistance, since equal limits divide by zero.
    /// </summary>
    public Vector3 getTargetPosition ( ) {
        // Piecewise linear interpolation
        double slope = (MAXDISTANCEGAMEUNITS - MINDISTANCEGAMEUNITS) / (maxDistance - minDistance);
        double intercept = MAXDISTANCEGAMEUNITS - slope * maxDistance;
        float interpolatedDistance = (float)(slope * distance + intercept);

        return new Vector3(96.8f, 54, interpolatedDistance);
    }

    /// <summary>
    /// Zeroing timeSearching restarts the 12-second wait before a bot match.
    /// </summary>
    public void stopMatchmaking ( ) {
        multiplayerController.LeaveGame();
        timeSearching = 0;
    }

    /// <summary>
    /// LeaveGame is called only in FINAL before the Menu scene loads.
    /// </summary>
    public void stopMatchmakingAndLoadMenuScene ( ) {
        if ( multiplayerStep == FINAL ) {
            multiplayerController.LeaveGame();
        }

        SceneManager.LoadScene("Menu");
    }

    /// <summary>
    /// For example, a countdown of 4.6 shows 5; Mathf.Round rounds exact halves to the even number,
    /// and once the value drops below 0 the step becomes PLAYING.
    /// </summary>
    void handleCountdown ( ) {
        matchCountdown -= Time.deltaTime;

        canvasItemsController.setLobbyDialogText("Match starting in...\n" + Mathf.Round(matchCountdown));
        
        if ( matchCountdown < 0 ) {
            multiplayerStep = PLAYING;
            setMultiplayerAssets();
        }
    }

    /// <summary>
    /// Yields for 1.5 seconds and then ends with no further work.
    /// </summary>
    IEnumerator waitToSeeIfOpponentFinishesVerySoon() {
        yield return new WaitForSeconds(1.5f);
    }

    /// <summary>
    /// Plays the opponent's shot at low volume and, on a hit, lowers the opponent-targets label and
    /// plays the hit sound.
    /// </summary>
    public void updateReceived(string senderId, byte shotOutcome) {

        // Begin listening for this after a network delay after the count has elapsed
        if ( multiplayerReady ) {
            if ( shotOutcome == RaycastHandlerMulti.HIT ) {
                if ( opponentHits == 0 ) {
                    decorativeTarget.SetActive(false);
                }

                opponentHits++;
                // The new count comes from parsing the label text, so the label must hold an
                // unsigned integer.
                canvasItemsController.setOpponentTargetsRemaining(uint.Parse(canvasItemsController.opponentTargetsRemainingNumber.text) - 1);

                shotSound.volume = 0.25f;
                shotSound.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
                shotSound.Play();
                opponentMuzzleFlash.Play();

                hitSound.volume = 1.0f;
                hitSound.Play();

            }
            else {
                shotSound.volume = 0.25f;
                shotSound.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
                shotSound.Play();
                opponentMuzzleFlash.Play();
            }
        }
    }

    /// <summary>
    /// Records the opponent's time and decides the winner at once, which moves the step to FINAL.
    /// </summary>
    public void finishedMessageReceived(float finalTime) {
        _finishTimes["opponent"] = finalTime;
        calculateWinner();
    }

    /// <summary>
    /// Ties go to the player; for example, a player time of 18.2 against an opponent who has not
    /// finished (float.MaxValue) gives "player".
    /// </summary>
    void calculateWinner() {

        if ( _finishTimes["player"] <= _finishTimes["opponent"] ) {
            winner = "player";
        }
        else {
            winner = "opponent";
        }


        multiplayerStep = FINAL;
        setMultiplayerAssets();
    }

    #region CODE TO SEND UP AND RETRIEVE RESULTS TO/FROM BACKEND

    /// <summary>
    /// Records the outcome with the backend using the local player id, waits for the response,
    /// parses it into playerData, runs the achievement and match events, then shows wins, losses
    /// and rank; an outcome other than "win" or "lose" does nothing.
    /// </summary>
    public IEnumerator setGameoverStatsText ( string outcome ) {

        if ( outcome == "win" ) {
            // Yielding the WWW waits until the request completes, and the using block disposes of
            // it after the response has been parsed.
            using ( WWW recordWinResponse = new WWW("http://torrevex.example/usapi/v1/recordWin.php?username=" + multiplayerController.getLocalPlayerId()) ) {
                yield return recordWinResponse;
                Debug.Log("the text of the response is " + recordWinResponse.text);

                playerData = JSON.Parse(recordWinResponse.text);
            }

            multiplayerController.handleAchievements();
            multiplayerController.handleMatchWonEvent();

            // A canDisplayRank of 1 shows the global rank; any other value shows the 20-match
            // prompt instead.
            string gameOverText = "Wins: <color=red>" + playerData["wins"].Value + "</color>\nLosses: <color=red>" + playerData["losses"].Value + "</color>";
            if ( playerData["canDisplayRank"].AsInt == 1 ) {
                gameOverText += "\nGlobalRank: <color=red>" + (string)playerData["globalRank"] + "</color>";
            }
            else {
                gameOverText += "\nGlobalRank: <color=red>Complete 20 matches to get your rank!</color>";
            }

            canvasItemsController.setGameoverStatsText(gameOverText);
        }
        else if ( outcome == "lose" ) {
            using ( WWW recordLossResponse = new WWW("http://torrevex.example/usapi/v1/recordLoss.php?username=" + multiplayerController.getLocalPlayerId()) ) {
                yield return recordLossResponse;
                Debug.Log("the text of the response is " + recordLossResponse.text);

                playerData = JSON.Parse(recordLossResponse.text);
            }

            multiplayerController.handleAchievements();
            multiplayerController.handleMatchLostEvent();

            string gameOverText = "Wins: <color=red>" + playerData["wins"].Value + "</color>\nLosses: <color=red>" + playerData["losses"].Value + "</color>";
            if ( playerData["canDisplayRank"].AsInt == 1 ) {
                gameOverText += "\nGlobalRank: <color=red>" + (string)playerData["globalRank"] + "</color>";
            }
            else {
                gameOverText += "\nGlobalRank: <color=red>Complete 20 matches to get your rank!</color>";
            }

            canvasItemsController.setGameoverStatsText(gameOverText);
        }
    }

    #endregion
}

/// <summary>
/// Holds the same record fields the backend response carries (wins, losses, rank and item flags),
/// marked Serializable so Unity can serialize its public fields.
/// </summary>
[Serializable]
public class PlayerData {
    public int wins;
    public int losses;
    public double winpct;
    public byte canDisplayRank;
    public byte magazine5;
    public byte boltfast;
    public byte metaljacket;
    public int globalRank;
    public int totalRankedPlayers;
}
