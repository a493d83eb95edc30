/*
 * Runs two overlay encounters for the local player: a timed or G-key "freeze, then fetch two
 * matching items" challenge, and a narrated light screen shown when the local character dies.
 * Awake reads config, builds a hidden canvas, applies the Harmony patches and starts loading the
 * face image and four WAV tracks. Each frame, Update calls Tick, which moves one shared Phase
 * state machine and then calls Render to redraw the overlay for that phase. The internal methods
 * (CountPickups, InventorySlotChanged, RecordFall, RecordThrow, CaptureCollapse and others) write
 * pickup and cause-of-death evidence into the same fields Tick reads, through the static Instance.
 * An exception during setup or a tick goes to FailSafe, which hides the overlay and unpatches for
 * the rest of the object's life.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using Zorro.Core;

namespace EntitiesPlus {
    /// <summary>
    /// The GUID string is also the Harmony ID created in Awake and the owner name PatchReport looks
    /// for, so the three must stay identical.
    /// </summary>
    [BepInPlugin("local.entitiesplus", "ENTITIES PLUS", "0.1.6")]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Idle waits for the next encounter. Warning, Download and Hunt then end in Success or
        /// Failure and return to Idle. Death is entered on its own whenever the local character
        /// dies while the assets are loaded.
        /// </summary>
        private enum Phase { Idle, Warning, Download, Hunt, Success, Failure, Death }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a newer
        /// instance is never cleared by an older one.
        /// </summary>
        internal static Plugin Instance;
        internal static int FallDepth;
        /// <summary>
        /// True only while the death screen is up, and false when no instance exists.
        /// </summary>
        public static bool DeathShowing => Instance != null && Instance.phase == Phase.Death;

        /// <summary>
        /// The 48 motes and the four parallel arrays share an index. They are filled once in
        /// BuildUI and only repositioned afterwards.
        /// </summary>
        private readonly Image[] lightParticles = new Image[48];
        private readonly float[] particleX = new float[48], particlePhase = new float[48], particleSpeed = new float[48], particleSize = new float[48];

        private Phase phase;
        private Harmony harmony;
        private GameObject ui;
        private Image background, glow, tab;
        private RawImage face;
        private Text heading, body;
        private Text huntTimer, huntProgress, huntPenalty;
        private AudioSource music;
        private AudioSource deathTunes;
        private bool deathTunesWasMuted;
        private Texture2D faceTexture, glowTexture;
        private Sprite glowSprite;
        private GameObject particleLayer;
        private bool cursorOwned, previousCursorVisible;
        /// <summary>
        /// Keyed by "ransom", "guiding", "curious" and "mischievous". Play indexes it directly, and
        /// both callers are reached only after assetsReady is set.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private readonly PickupLedger ledger = new PickupLedger();
        private readonly DialoguePages pages = new DialoguePages();
        /// <summary>
        /// collapseCause, collapseRecorded and the collapse* arrays are a snapshot taken once when
        /// the character passes out. They are cleared again when the character is fully conscious.
        /// </summary>
        private string collapseCause;
        private bool collapseRecorded;
        /// <summary>
        /// Set to "Ransom" or "Fall" when that source pushed the status sum above 0.99. It is
        /// cleared when no status contributes at all.
        /// </summary>
        private string overloadOrigin;
        /// <summary>
        /// statusContributors and timedEffects are refreshed every frame the character is alive.
        /// StartDeath uses them only when no collapse snapshot exists.
        /// </summary>
        private string[] statusContributors = new string[0], collapseContributors = new string[0];
        private string[] timedEffects = new string[0], collapseEffects = new string[0];
        /// <summary>
        /// These private game fields are found by reflection and may be null. Every reader checks
        /// for null before use.
        /// </summary>
        private readonly FieldInfo afflictionList = AccessTools.Field(typeof(CharacterAfflictions), "afflictionList");
        private readonly FieldInfo airport = AccessTools.Field(typeof(CharacterAfflictions), "m_inAirport");
        /// <summary>
        /// -999 means "long ago". At Time.time 50, for example, 50 - (-999) = 1049, which fails
        /// every "within 30 s" or "within 120 s" test in Cause.
        /// </summary>
        private float lastFall = -999, lastThrow = -999, lastRansom = -999;
        private CursorLockMode previousCursorLock;
        private ConfigEntry<float> gapMin, gapMax, volume, reaction, punishment, curiousChance, redChance;
        /// <summary>
        /// nextEncounter is the absolute time of the next automatic encounter. phaseStart is reset
        /// by each Begin, and readyGround counts continuous conscious, grounded seconds.
        /// </summary>
        private float nextEncounter, phaseStart, stillTime, huntEnd, nextPoll, readyGround;
        /// <summary>
        /// deathEnd stays at positive infinity while dialogue pages are still playing.
        /// injuryBeforeRansom holds the injury level just before the timeout penalty.
        /// </summary>
        private float deathEnd, injuryBeforeRansom;
        private Vector3 lastPosition;
        private Character tracked;
        private bool wasDead;
        /// <summary>
        /// assetsReady gates every encounter. terminalFailure, once set, makes Update return
        /// immediately forever.
        /// </summary>
        private bool assetsReady, terminalFailure;
        private ushort targetId;
        private string targetName, dialogue, lightName;
        private int collected;
        private Color lightColor;
        private string root, logPath;

        /// <summary>
        /// Looks in an "assets" folder beside the plugin DLL first, then in the DLL folder itself.
        /// If neither has the file it throws, naming both paths.
        /// </summary>
        private string AssetPath(string name) {
            string deployed = Path.Combine(root, "assets", name);
            if (File.Exists(deployed)) return deployed;
            string extracted = Path.Combine(root, name);
            if (File.Exists(extracted)) return extracted;
            throw new FileNotFoundException("Missing mod asset '" + name + "'. Expected " + deployed + " or " + extracted);
        }

        /// <summary>
        /// Instance and the config entries come first. BuildUI must run before LoadAssets because
        /// LoadAssets assigns face.texture, and all of it sits in one try so any setup error ends
        /// in FailSafe.
        /// </summary>
        private void Awake() {
            Instance = this;
            root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            logPath = Path.Combine(root, "EntitiesPlus-diagnostics.log");
            // The 30-second floor in this description is applied in Schedule, not by the binding
            // itself.
            gapMin = Config.Bind("RANSOM", "MinimumGapSeconds", 240f, "Minimum random gap; at least 30 seconds.");
            gapMax = Config.Bind("RANSOM", "MaximumGapSeconds", 480f, "Maximum random gap.");
            // Tick clamps this to the range 0.1 to 2 seconds.
            reaction = Config.Bind("RANSOM", "ReactionSeconds", 0.4f, "Brief grace before the one-second stillness test.");
            // Punish clamps this to the range 0 to 1 before adding it as injury.
            punishment = Config.Bind("RANSOM", "FailureInjury", 0.65f, "Injury added on timeout, from 0 to 1.");
            volume = Config.Bind("Audio", "MusicVolume", 0.2f, "Entity music volume, from 0 to 1. Supplied loud track starts quiet.");
            // Each chance is clamped on its own and then stacked in StartDeath, red first and
            // yellow after it.
            curiousChance = Config.Bind("Death", "CuriousChance", 0.08f, "Yellow appearance probability.");
            redChance = Config.Bind("Death", "MischievousChance", 0.01f, "Red appearance probability.");
            try {
                BuildUI();
                music = gameObject.AddComponent<AudioSource>(); music.playOnAwake = false; music.spatialBlend = 0; music.loop = true;
                harmony = new Harmony("local.entitiesplus"); harmony.PatchAll(typeof(Plugin).Assembly);
                Schedule(); StartCoroutine(LoadAssets());
                Log("ENTITIES PLUS 0.1.6 loaded. Press G during gameplay to summon RANSOM.");
                StartCoroutine(PatchReport());
                ModBadge.Attach(this);
            } catch (Exception error) { FailSafe(error); }
        }

        /// <summary>
        /// Writes to the BepInEx logger and appends an ISO-8601 UTC line to the diagnostics file.
        /// File errors are swallowed, so logging never throws into its callers.
        /// </summary>
        internal void Log(string text) {
            Logger.LogInfo(text);
            try { File.AppendAllText(logPath, DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); } catch {}
        }

        /// <summary>
        /// Waits 10 real-time seconds, unaffected by timeScale. Then, for patched methods on the
        /// listed game types, it logs the full owner list whenever this plugin's ID is among the
        /// owners.
        /// </summary>
        private IEnumerator PatchReport() {
            yield return new WaitForSecondsRealtime(10f);
            var owners = new[] { "CharacterMovement", "CharacterItems", "Player", "Character", "Scoutmaster", "CharacterInput", "CharacterVoiceHandler" };
            foreach (var patched in Harmony.GetAllPatchedMethods()) {
                if (patched.DeclaringType == null || !owners.Contains(patched.DeclaringType.Name)) continue;
                var info = Harmony.GetPatchInfo(patched);
                if (info != null && info.Owners.Contains("local.entitiesplus")) Log("Hook owners " + patched.DeclaringType.Name + "." + patched.Name + ": " + string.Join(", ", info.Owners.ToArray()));
            }
        }

        /// <summary>
        /// A face failure logs and stops without setting assetsReady, which keeps all encounters
        /// off. The four tracks load one after another, and any failed request likewise stops
        /// before assetsReady.
        /// </summary>
        private IEnumerator LoadAssets() {
            string facePath = AssetPath("ransom.png");
            try {
                // The 2x2 texture is only a starting size, because LoadImage resizes it to the
                // decoded image.
                faceTexture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(faceTexture, File.ReadAllBytes(facePath))) throw new Exception("Invalid face image");
                face.texture = faceTexture;
            } catch (Exception error) { Log("Face loading failed; encounters disabled: " + error.Message); yield break; }

            foreach (var name in new[] { "ransom", "guiding", "curious", "mischievous" }) {
                // The local path is turned into a file URI, because UnityWebRequest loads local
                // files through a URI.
                var uri = new Uri(AssetPath(name + ".wav")).AbsoluteUri;
                using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV)) {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success) { Log("Audio load failed for " + name + ": " + request.error); yield break; }
                    clips[name] = DownloadHandlerAudioClip.GetContent(request);
                }
            }
            assetsReady = true;
            Log("Face and all four music tracks loaded.");
        }

        /// <summary>
        /// Sorting order 32765 draws the overlay above canvases with lower order. The scaler maps a
        /// 1920x1080 reference layout, blending width and height equally, so every Place coordinate
        /// is in reference pixels.
        /// </summary>
        private void BuildUI() {
            ui = new GameObject("ENTITIES PLUS overlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            ui.transform.SetParent(transform, false);
            var canvas = ui.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32765;
            var scaler = ui.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = 0.5f;

            // Creation order is draw order among siblings: background, then task window, face,
            // glow and motes, with the texts on top.
            background = Element<Image>("Screen", ui.transform);
            Stretch(background.rectTransform);
            tab = Element<Image>("RANSOM task window", ui.transform);
            tab.color = new Color(0.025f, 0.005f, 0.005f, 0.95f);
            Place(tab.rectTransform, new Vector2(1f, 1f), new Vector2(-290, -210), new Vector2(520, 360));

            face = Element<RawImage>("RANSOM", ui.transform);
            face.rectTransform.sizeDelta = new Vector2(350, 350);

            glow = Element<Image>("Light", ui.transform);
            glow.rectTransform.sizeDelta = new Vector2(380, 380);
            // Builds a radial falloff. The distance from centre (63.5, 63.5) is divided by 64 and
            // alpha = (1 - d)^2. For example, d = 0.5 gives alpha 0.25, and corners beyond d = 1
            // are fully transparent.
            glowTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
                float distance = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f)) / 64f;
                pixels[y * 128 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - distance), 2f));
            }
            glowTexture.SetPixels(pixels); glowTexture.Apply();
            glowSprite = Sprite.Create(glowTexture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f));
            glow.sprite = glowSprite;

            particleLayer = new GameObject("Death light particles", typeof(RectTransform));
            particleLayer.transform.SetParent(ui.transform, false);
            Stretch((RectTransform)particleLayer.transform);
            // The fixed seed gives the same mote layout every session. Speeds fall between 0.025
            // and 0.06 cycles per second, and sizes between 10 and 32.
            var random = new System.Random(47291);
            for (int i = 0; i < lightParticles.Length; i++) {
                lightParticles[i] = Element<Image>("Light mote " + i, particleLayer.transform);
                lightParticles[i].sprite = glowSprite;
                particleX[i] = (float)random.NextDouble();
                particlePhase[i] = (float)random.NextDouble();
                particleSpeed[i] = .025f + (float)random.NextDouble() * .035f;
                particleSize[i] = 10f + (float)random.NextDouble() * 22f;
            }
            particleLayer.SetActive(false);

            heading = Element<Text>("Title", ui.transform);
            body = Element<Text>("Message", ui.transform);

            huntTimer = Element<Text>("RANSOM time remaining", ui.transform);
            huntProgress = Element<Text>("RANSOM items collected", ui.transform);
            huntPenalty = Element<Text>("RANSOM penalty", ui.transform);

            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Rich text is off, so any markup characters in dialogue or item names show as typed.
            foreach (var text in new[] { heading, body, huntTimer, huntProgress, huntPenalty }) { text.font = font; text.alignment = TextAnchor.MiddleCenter; text.color = Color.white; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Overflow; text.supportRichText = false; }
            Place(huntTimer.rectTransform, new Vector2(1,1), new Vector2(-290,-245), new Vector2(460,65)); huntTimer.fontSize = 44;
            Place(huntProgress.rectTransform, new Vector2(1,1), new Vector2(-290,-298), new Vector2(460,35)); huntProgress.fontSize = 28;
            Place(huntPenalty.rectTransform, new Vector2(1,1), new Vector2(-290,-350), new Vector2(470,60)); huntPenalty.fontSize = 18;
            huntPenalty.text = "OR ALL YOUR ITEMS WILL BE DISCARDED\nWITH NO RETURN. YOU WILL TAKE DAMAGE.";
            heading.fontSize = 34; body.fontSize = 30;
            // The overlay stays hidden until Begin activates it.
            ui.SetActive(false);
        }

        /// <summary>
        /// raycastTarget is off, so the overlay never captures clicks. The death screen detects
        /// clicks with its own rectangle test in Tick instead.
        /// </summary>
        private T Element<T>(string name, Transform parent) where T : Graphic {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            go.transform.SetParent(parent, false);
            var graphic = go.GetComponent<T>(); graphic.raycastTarget = false; return graphic;
        }
        private static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        /// <summary>
        /// Both anchors go on one point, so sizeDelta is the absolute size and anchoredPosition is
        /// the offset from that point. An anchor of (1,1) means offsets measured from the top-right
        /// corner.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size) { rect.anchorMin = rect.anchorMax = anchor; rect.pivot = new Vector2(.5f,.5f); rect.anchoredPosition = position; rect.sizeDelta = size; }

        /// <summary>
        /// Restarts the named clip from the beginning at the configured volume, clamped to the
        /// range 0 to 1.
        /// </summary>
        private void Play(string name) { music.Stop(); music.clip = clips[name]; music.volume = Mathf.Clamp01(volume.Value); music.Play(); }
        private void StopMusic() { if (music != null) music.Stop(); }
        /// <summary>
        /// The lower bound is max(30, minimum) and the upper bound never falls below it. With 10
        /// and 20 configured, both bounds become 30; with the defaults the gap is 240 to 480
        /// seconds.
        /// </summary>
        private void Schedule() { nextEncounter = Time.time + UnityEngine.Random.Range(Mathf.Max(30, gapMin.Value), Mathf.Max(Mathf.Max(30, gapMin.Value), gapMax.Value)); }
        /// <summary>
        /// Acts only if StartDeath captured the cursor state, so it never overwrites a cursor it
        /// did not change.
        /// </summary>
        private void RestoreCursor() { if (!cursorOwned) return; Cursor.lockState = previousCursorLock; Cursor.visible = previousCursorVisible; cursorOwned = false; }
        private void RestoreDeathTunes() {
            RestoreCursor();
            if (deathTunes != null) deathTunes.mute = deathTunesWasMuted;
            deathTunes = null;
        }
        /// <summary>
        /// Looks up, by reflection, a static AudioSource property on an optional plugin type and
        /// mutes that source, remembering its previous mute flag. It returns quietly if the type or
        /// a static getter is absent.
        /// </summary>
        private void QuietDeathTunes() {
            try {
                var type = AccessTools.TypeByName("DeathTunes.DeathTunesPlugin");
                var property = type == null ? null : AccessTools.Property(type, "AudioSource");
                if (property == null || property.GetGetMethod(true) == null || !property.GetGetMethod(true).IsStatic) return;
                deathTunes = property.GetValue(null, null) as AudioSource;
                if (deathTunes != null) {
                    deathTunesWasMuted = deathTunes.mute;
                    deathTunes.mute = true;
                }
            } catch (Exception error) {
                Log("Optional DeathTunes integration unavailable: " + error.Message);
            }
        }
        /// <summary>
        /// The common exit from every phase. It also reschedules, so the next automatic encounter
        /// is always a fresh random gap after the current one ends.
        /// </summary>
        private void Idle() {
            StopMusic();
            RestoreDeathTunes();
            phase = Phase.Idle;
            ledger.Reset(0, 0, new Guid[0]);
            if (ui != null) ui.SetActive(false);
            Schedule();
        }
        /// <summary>
        /// Restarts the phase clock that Warning, Download, the Success and Failure banners and the
        /// mote animation all measure from.
        /// </summary>
        private void Begin(Phase value) { phase = value; phaseStart = Time.time; ui.SetActive(true); }

        /// <summary>
        /// Accepts only the locally owned, non-bot character that has data, which keeps every
        /// effect on this player's own character.
        /// </summary>
        private bool Local(Character c) { return c != null && c.IsLocal && c.photonView != null && c.photonView.IsMine && !c.isBot && c.data != null; }
        private bool Airport(Character c) { return airport != null && (bool)airport.GetValue(c.refs.afflictions); }
        /// <summary>
        /// Ready additionally requires the character to be alive, fully conscious, not petrifying
        /// and not in the airport.
        /// </summary>
        private bool Ready(Character c) { return Local(c) && !c.data.dead && c.data.fullyConscious && !c.data.shouldPetrify && !Airport(c); }

        private void Update() {
            if (terminalFailure) return;
            try { Tick(); }
            catch (Exception error) { FailSafe(error); }
        }
        /// <summary>
        /// terminalFailure is never set back to false, so after one error the plugin stays inert
        /// and unpatched until it is destroyed.
        /// </summary>
        private void FailSafe(Exception e) {
            Log("Disabled after error; no additional punishment: " + e);
            terminalFailure = true;
            StopMusic(); RestoreDeathTunes();
            if (ui != null) ui.SetActive(false);
            phase = Phase.Idle;
            if (harmony != null) harmony.UnpatchSelf();
        }

        private void Tick() {
            var c = Character.localCharacter;
            // A different local character object resets timers and evidence. wasDead is seeded
            // from its current state so that a character who is already dead does not open a death
            // screen.
            if (c != tracked) { tracked = c; wasDead = c != null && c.data != null && c.data.dead; lastFall = lastThrow = lastRansom = -999; ResetEvidence(); Idle(); }
            // Leaving the room, or having no local character, cancels any active phase.
            if (!Local(c) || !PhotonNetwork.InRoom) { if (phase != Phase.Idle) Idle(); return; }
            bool dead = c.data.dead;
            // A revival clears the old evidence, so the next death is judged only on what happens
            // afterwards.
            if (!dead && wasDead) { ResetEvidence(); lastFall = lastThrow = lastRansom = -999; }
            if (!dead) ObserveConditions(c);
            // Fires only on the transition from alive to dead, and only once the assets have
            // loaded.
            if (dead && !wasDead && assetsReady) StartDeath(c);
            wasDead = dead;

            // The cursor is unlocked again every frame of the death screen. A click advances the
            // text only when the game is focused, no blocking window is open and the pointer lies
            // inside the message rectangle.
            if (phase == Phase.Death) {
                if (!dead) { Idle(); return; }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                bool advancePressed = Application.isFocused && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput) && RectTransformUtility.RectangleContainsScreenPoint(body.rectTransform, Mouse.current.position.ReadValue());
                // fadeTime stays at 2 while text is still showing, which keeps full volume. One
                // second after the pages finish it is 1, giving half volume; at 0 the screen
                // closes.
                if (!pages.Finished) { pages.Tick(Time.time, advancePressed); if (pages.Finished) deathEnd = Time.time + 2f; }
                float fadeTime = pages.Finished ? deathEnd - Time.time : 2f;
                music.volume = Mathf.Clamp01(volume.Value) * Mathf.Clamp01(fadeTime / 2f);
                if (fadeTime <= 0) { Idle(); return; }
                Render(); return;
            }

            if (dead) { if (phase != Phase.Idle) Idle(); return; }
            if (!assetsReady) return;
            // After more than 5 s conscious and grounded, throw evidence is dropped. Ransom
            // evidence is dropped only once injury is back at or below its pre-penalty level.
            if (c.data.fullyConscious && c.data.isGrounded) {
                readyGround += Time.deltaTime;
                if (readyGround > 5f) {
                    lastThrow = -999;
                    if (c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) <= injuryBeforeRansom) lastRansom = -999;
                }
            } else readyGround = 0;

            if (phase == Phase.Idle) {
                bool summon = Keyboard.current != null && Keyboard.current.gKey.wasPressedThisFrame;
                if (summon || Time.time >= nextEncounter) {
                    // If the character is not ready, nextEncounter stays in the past, so the
                    // attempt repeats every frame until conditions allow it.
                    if (Ready(c) && Application.isFocused && GUIManager.instance != null && !GUIManager.instance.windowBlockingInput && !GUIManager.instance.wheelActive) {
                        // When no matching pair exists, the next attempt is delayed by 30 s
                        // instead of a full random gap.
                        if (!ChooseTarget(c)) { nextEncounter = Time.time + 30f; if (summon) Log("RANSOM summon skipped: no matching pair of collectible items within 80m."); return; }
                        lastPosition = c.Center;
                        stillTime = 0;
                        Begin(Phase.Warning);
                        Log(summon ? "RANSOM summoned with G." : "RANSOM warning.");
                        Render();
                    }
                }
                return;
            } else if (phase == Phase.Warning) {
                if (!Ready(c)) { Idle(); return; }
                // Counts as movement: stick input, a jump press, or more than 0.06 units of
                // displacement since the previous frame.
                bool moved = c.input.movementInput.sqrMagnitude > .01f || c.input.jumpWasPressed || Vector3.Distance(c.Center, lastPosition) > .06f;
                lastPosition = c.Center;
                // Movement during the grace window is ignored. After it, any movement starts
                // Download, while one accumulated second of stillness dismisses the warning; with
                // 0.4 s of grace, standing still ends it at about 1.4 s.
                if (Time.time - phaseStart >= Mathf.Clamp(reaction.Value, .1f, 2f)) {
                    if (moved) { Begin(Phase.Download); Log("RANSOM movement detected."); }
                    else if ((stillTime += Time.deltaTime) >= 1f) Idle();
                }
            } else if (phase == Phase.Download && Time.time - phaseStart >= 1.5f) {
                // Download lasts 1.5 s, and then the hunt runs for a fixed 60 s.
                collected = 0;
                huntEnd = Time.time + 60f;
                // The ledger receives the target ID, the deadline and the GUIDs of items already
                // owned when the hunt starts.
                ledger.Reset(targetId, huntEnd, OwnedItemIds(c));
                // Setting the poll to now makes the first inventory scan run on the very next hunt
                // tick.
                nextPoll = Time.time;
                Begin(Phase.Hunt);
                Play("ransom");
                Log("RANSOM target: 2 " + targetName);
            } else if (phase == Phase.Hunt) {
                // When time runs out the penalty applies. Otherwise the inventory is rescanned
                // every 0.1 s, alongside any scans the pickup callbacks trigger.
                if (Time.time >= huntEnd) Punish(c);
                else if (Time.time >= nextPoll) { nextPoll = Time.time + .1f; CountPickups(c); }
            } else if ((phase == Phase.Success || phase == Phase.Failure) && Time.time - phaseStart >= 2) Idle();
            if (phase != Phase.Idle) Render();
        }

        /// <summary>
        /// Groups loose, interactable ground items within 80 m by their pickup prefab ID, keeps
        /// groups with at least two distinct GUIDs and picks one uniformly. Two copies sharing one
        /// GUID therefore do not qualify.
        /// </summary>
        private bool ChooseTarget(Character c) {
            var candidates = new Dictionary<ushort, List<Item>>();
            foreach (var item in Item.ALL_ITEMS.ToArray()) {
                if (item == null || !item.gameObject.activeInHierarchy || item.data == null || item.data.guid == Guid.Empty || item.itemState != ItemState.Ground || item.holderCharacter != null || item.blockInteraction) continue;
                if (Vector3.Distance(item.Center(), c.Center) > 80f || !item.IsInteractible(c)) continue;
                var prefab = PickupPrefab(item);
                if (!candidates.TryGetValue(prefab.itemID, out var owned)) candidates[prefab.itemID] = owned = new List<Item>();
                owned.Add(item);
            }

            var possible = candidates.Values
                .Where(group => group.Select(item => item.data.guid).Distinct().Count() >= 2)
                .ToList();
            if (possible.Count == 0) return false;

            var selected = possible[UnityEngine.Random.Range(0, possible.Count)];
            var targetPrefab = PickupPrefab(selected[0]);
            targetId = targetPrefab.itemID;
            targetName = targetPrefab.GetName() ?? targetPrefab.name;
            return true;
        }

        /// <summary>
        /// Items that have isSecretlyOtherItemPrefab set are grouped and named under that other
        /// prefab.
        /// </summary>
        private static Item PickupPrefab(Item item) {
            return item.isSecretlyOtherItemPrefab != null ? item.isSecretlyOtherItemPrefab : item;
        }

        /// <summary>
        /// Covers every slot, including backpack contents, plus the held item. The held item is
        /// listed even if a slot already reported the same GUID.
        /// </summary>
        private IEnumerable<Guid> OwnedItemIds(Character c) {
            foreach (var slot in Slots(c, true)) if (slot != null && !slot.IsEmpty() && slot.data != null) yield return slot.data.guid;
            var carried = c.data.currentItem;
            if (carried != null && carried.data != null) yield return carried.data.guid;
        }

        /// <summary>
        /// Yields lazily in a fixed order: hotbar slots, the temporary slot, the backpack slot, and
        /// then the backpack's inner slots only when contents is true and the backpack is not
        /// empty.
        /// </summary>
        private IEnumerable<ItemSlot> Slots(Character c, bool contents) {
            var player = c.player;
            if (player == null) yield break;
            if (player.itemSlots != null) foreach (var slot in player.itemSlots) yield return slot;
            if (player.tempFullSlot != null) yield return player.tempFullSlot;
            if (player.backpackSlot == null) yield break;
            yield return player.backpackSlot;
            // Include the real backpack contents only when the request actually
            // needs them.
            if (contents && !player.backpackSlot.IsEmpty() && BackpackReference.GetFromEquippedBackpack(c).GetData() is BackpackData inventory && inventory.itemSlots != null) foreach (var slot in inventory.itemSlots) yield return slot;
        }

        /// <summary>Counts matching items found in the local inventory.</summary>
        internal void CountPickups(Character c) {
            // Stops scanning once a pickup ends the hunt, so a second match cannot be recorded
            // after Success.
            if (phase != Phase.Hunt || !Local(c) || Time.time >= huntEnd) return;
            foreach (var slot in Slots(c, true)) {
                if (slot == null || slot.IsEmpty() || slot.prefab == null || slot.data == null) continue;
                RecordPickup(slot.prefab.itemID, slot.data.guid);
                if (phase != Phase.Hunt) return;
            }
            var item = c.data.currentItem;
            // The held item counts only while this character is its holder.
            if (item != null && item.data != null && item.holderCharacter == c) RecordPickup(item.itemID, item.data.guid);
        }

        /// <summary>
        /// The ledger decides whether a pickup is new. The UI count mirrors ledger.Count, and
        /// reaching 2 stops the music and shows Success.
        /// </summary>
        private void RecordPickup(ushort itemId, Guid id) {
            if (phase != Phase.Hunt || !ledger.TryPickup(itemId, id, Time.time)) return;
            collected = ledger.Count;
            Log("RANSOM pickup " + collected + "/2; itemID=" + itemId);
            if (collected >= 2) { StopMusic(); Begin(Phase.Success); }
        }

        /// <summary>
        /// A slot change counts only if that exact slot object belongs to the local character's
        /// inventory, including backpack contents.
        /// </summary>
        internal void InventorySlotChanged(ItemSlot slot) {
            var c = Character.localCharacter;
            if (phase != Phase.Hunt || !Local(c) || slot == null || slot.IsEmpty() || slot.data == null) return;
            if (!Slots(c, true).Any(owned => ReferenceEquals(owned, slot))) return;
            RecordPickup(slot.prefab.itemID, slot.data.guid);
        }

        /// <summary>
        /// Both notifications rescan the whole inventory, and only when they concern the local
        /// character's items or player.
        /// </summary>
        internal void PickupAccepted(CharacterItems items) {
            var c = Character.localCharacter;
            if (phase == Phase.Hunt && Local(c) && ReferenceEquals(c.refs.items, items)) CountPickups(c);
        }

        internal void InventorySynced(Player player) {
            var c = Character.localCharacter;
            if (phase == Phase.Hunt && Local(c) && ReferenceEquals(c.player, player)) CountPickups(c);
        }

        internal void PickupHookError(Exception error) { FailSafe(error); }

        /// <summary>
        /// Failure begins before any checks, so a dead or non-local character still leaves the hunt
        /// without losing anything. The non-empty slots are copied to an array before the held item
        /// is destroyed and the slots are emptied.
        /// </summary>
        private void Punish(Character c) {
            StopMusic();
            Begin(Phase.Failure);
            Log("RANSOM timed out: removing local inventory, then applying injury.");
            if (!Local(c) || c.data.dead) return;
            // contents is false here, so the backpack slot itself is emptied but its inner slots
            // are not listed one by one.
            var slots = Slots(c, false).Where(s => s != null && !s.IsEmpty()).ToArray();
            c.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
            foreach (var slot in slots.Select(s => s.itemSlotID).Distinct()) c.player.EmptySlot(Optionable<byte>.Some(slot), true);
            // Carried weight is recalculated through the private method after the items are
            // removed.
            AccessTools.Method(typeof(CharacterAfflictions), "UpdateWeight").Invoke(c.refs.afflictions, null);
            // Recorded before the penalty so the grounded check in Tick can tell when the injury
            // has healed back to this level.
            injuryBeforeRansom = c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, Mathf.Clamp01(punishment.Value), false, true, true, false, false)) {
                lastRansom = Time.time; readyGround = 0;
                // Ransom is named as the overload source only if the added injury actually applied
                // and the status sum then exceeds 0.99.
                if (c.refs.afflictions.statusSum > .99f) overloadOrigin = "Ransom";
            }
        }

        /// <summary>
        /// Injury is measured against the before value passed in. Fall becomes the overload source
        /// only when this fall crossed 0.99; a sum of 0.9 plus 0.2 injury gives 1.1, so Fall is
        /// recorded.
        /// </summary>
        internal void RecordFall(CharacterAfflictions aff, float before) {
            var c = Character.localCharacter;
            if (!Local(c) || c.refs.afflictions != aff) return;
            float injury = aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) - before;
            if (injury > 0) { lastFall = Time.time; readyGround = 0; if (aff.statusSum > .99f && aff.statusSum - injury <= .99f) overloadOrigin = "Fall"; }
        }
        /// <summary>
        /// Only throws aimed at the local character are timestamped.
        /// </summary>
        internal void RecordThrow(Scoutmaster scout) { var c = scout.currentTarget; if (Local(c)) { lastThrow = Time.time; readyGround = 0; Log("Scoutmaster throw chain started."); } }

        private void ResetEvidence() { collapseRecorded = false; collapseCause = null; overloadOrigin = null; statusContributors = collapseContributors = timedEffects = collapseEffects = new string[0]; }
        /// <summary>
        /// Index i is cast to STATUSTYPE, so position i in the statuses array stands for enum value
        /// i, up to StatusKeys.Length entries.
        /// </summary>
        private void ObserveConditions(Character c) {
            var statuses = new float[DeathDialogue.StatusKeys.Length];
            for (int i = 0; i < statuses.Length; i++) statuses[i] = c.refs.afflictions.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)i);
            statusContributors = AfflictionDialogue.Contributors(statuses);
            if (statusContributors.Length == 0) overloadOrigin = null;
            var active = afflictionList == null ? null : afflictionList.GetValue(c.refs.afflictions) as IEnumerable<Peak.Afflictions.Affliction>;
            timedEffects = active == null ? new string[0] : active.Where(e => e != null).Select(e => e.GetAfflictionType().ToString()).Distinct().ToArray();
            // Regaining full consciousness discards the snapshot. Otherwise the first frame of
            // unconsciousness takes one.
            if (c.data.fullyConscious) { collapseRecorded = false; collapseCause = null; collapseContributors = collapseEffects = new string[0]; }
            else if (!collapseRecorded) CaptureCollapse(c);
        }

        /// <summary>Captures conditions while the stricken body is still alive.</summary>
        internal void CaptureCollapse(Character c) {
            // Takes the snapshot once, only while the local character is passed out and not yet
            // dead.
            if (!Local(c) || c.data.dead || !c.data.passedOut || collapseRecorded) return;
            var statuses = new float[DeathDialogue.StatusKeys.Length];
            for (int i = 0; i < statuses.Length; i++) statuses[i] = c.refs.afflictions.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)i);
            collapseContributors = AfflictionDialogue.Contributors(statuses);
            var active = afflictionList == null ? null : afflictionList.GetValue(c.refs.afflictions) as IEnumerable<Peak.Afflictions.Affliction>;
            collapseEffects = active == null ? new string[0] : active.Where(e => e != null).Select(e => e.GetAfflictionType().ToString()).Distinct().ToArray();
            // A throw within 30 s outranks everything; then comes the recorded overload source,
            // then the status contributors.
            collapseCause = Time.time - lastThrow < 30 ? "Scoutmaster" : overloadOrigin ?? StatusCause(collapseContributors);
            collapseRecorded = true;
        }

        /// <summary>
        /// More than one contributor gives "Combined", exactly one gives that name, and none gives
        /// "Unknown".
        /// </summary>
        private static string StatusCause(string[] causes) { return causes.Length > 1 ? "Combined" : (causes.Length == 1 ? causes[0] : "Unknown"); }
        private string Cause(Character c) {
            // Prefer evidence recorded while still alive.
            if (collapseRecorded && collapseCause != "Unknown") return collapseCause;
            // Ransom wins only within 120 s of the penalty, and only when no fall happened after
            // it.
            if (Time.time - lastRansom < 120 && lastRansom >= lastFall) return "Ransom";
            if (Time.time - lastThrow < 30) return "Scoutmaster";
            if (Time.time - lastFall < 30) return "Fall";
            if (c.data.shouldPetrify) return "Petrify";
            return StatusCause(statusContributors);
        }

        /// <summary>
        /// With the defaults, a roll below 0.01 gives the red light, 0.01 up to 0.09 gives the
        /// yellow one, and anything else (91%) gives the guiding light.
        /// </summary>
        private void StartDeath(Character c) {
            string cause = Cause(c);
            StopMusic(); Begin(Phase.Death);
            QuietDeathTunes();
            float roll = UnityEngine.Random.value;
            if (roll < Mathf.Clamp01(redChance.Value)) { lightName = "Mischievous Light"; lightColor = new Color(1, .08f, .08f); Play("mischievous"); }
            else if (roll < Mathf.Clamp01(redChance.Value) + Mathf.Clamp01(curiousChance.Value)) { lightName = "Curious Light"; lightColor = new Color(1, .85f, .15f); Play("curious"); }
            else { lightName = "Guiding Light"; lightColor = Color.cyan; Play("guiding"); }
            // The collapse snapshot is preferred over live values, because by the time of death
            // the live statuses may already have changed.
            dialogue = AfflictionDialogue.Build(lightName, cause, collapseRecorded ? collapseContributors : statusContributors);
            foreach (var effect in collapseRecorded ? collapseEffects : timedEffects) {
                string context = AfflictionDialogue.TimedContext(lightName, effect);
                if (context.Length > 0) dialogue += " " + context;
            }
            pages.Start(dialogue, Time.time);
            // Infinity keeps the fade alpha in Render clamped at 1 until the pages finish and Tick
            // sets a real end time.
            deathEnd = float.PositiveInfinity;
            // The cursor state is saved here so that RestoreCursor, called from Idle and the other
            // exit paths, can put it back.
            previousCursorLock = Cursor.lockState; previousCursorVisible = Cursor.visible; cursorOwned = true;
            Log(lightName + " death encounter; recorded cause=" + cause);
        }

        /// <summary>
        /// Every element is reset first and then set for the current phase, so nothing from an
        /// earlier phase survives a redraw.
        /// </summary>
        private void Render() {
            huntTimer.gameObject.SetActive(phase == Phase.Hunt); huntProgress.gameObject.SetActive(phase == Phase.Hunt); huntPenalty.gameObject.SetActive(phase == Phase.Hunt);
            particleLayer.SetActive(phase == Phase.Death);
            face.gameObject.SetActive(false); glow.gameObject.SetActive(false); tab.gameObject.SetActive(phase == Phase.Hunt);
            heading.text = ""; body.text = "";
            Place(heading.rectTransform, new Vector2(.5f,.5f), new Vector2(0, 240), new Vector2(1200,80));
            Place(body.rectTransform, new Vector2(.5f,.5f), new Vector2(0, -230), new Vector2(1200,160));
            body.color = Color.white; heading.color = Color.white;
            body.fontSize = 30; body.resizeTextForBestFit = false;

            if (phase == Phase.Warning) {
                background.color = new Color(0, 0, 0, .2f);
                face.gameObject.SetActive(true); Place(face.rectTransform, new Vector2(.5f,.5f), Vector2.zero, new Vector2(350, 350));
                heading.text = "HALT."; body.text = "DO NOT MOVE";
            } else if (phase == Phase.Download) {
                background.color = new Color(.5f, 0, 0, .96f);
                face.gameObject.SetActive(true); Place(face.rectTransform, new Vector2(.5f,.5f), Vector2.zero, new Vector2(350, 350));
                // Progress is floor(elapsed / 1.5 * 100), capped at 100. At 0.75 s it shows 50%.
                heading.text = "R4NSOM"; body.text = "DOWNLOADING INTO SCOUT... " + Mathf.Min(100, Mathf.FloorToInt((Time.time - phaseStart) / 1.5f * 100f)) + "%";
            } else if (phase == Phase.Hunt) {
                background.color = new Color(.65f, 0, 0, .22f);
                face.gameObject.SetActive(true);
                Place(face.rectTransform, new Vector2(1,1), new Vector2(-478, -87), new Vector2(64,64));
                Place(heading.rectTransform, new Vector2(1,1), new Vector2(-275,-85), new Vector2(320,50));
                heading.text = "R4NSOM"; heading.color = Color.red;
                Place(body.rectTransform, new Vector2(1,1), new Vector2(-290,-167), new Vector2(460,90));
                body.fontSize = 26; body.resizeTextForBestFit = true; body.resizeTextMinSize = 16; body.resizeTextMaxSize = 26;
                body.text = "FIND 2 " + targetName.ToUpperInvariant();
                huntTimer.text = RansomCountdown.Display(huntEnd, Time.time) + " LEFT";
                // The timer turns red for the last 10 seconds.
                huntTimer.color = huntEnd - Time.time <= 10 ? new Color(1,.35f,.35f) : Color.white;
                huntProgress.text = ledger.Count + " / 2 COLLECTED";
            } else if (phase == Phase.Success) {
                background.color = new Color(0, .55f, .1f, .8f);
                heading.text = "YOU DID IT!";
            } else if (phase == Phase.Failure) {
                background.color = new Color(.6f,0,0,.8f);
                heading.text = "TIME'S UP."; body.text = "YOUR ITEMS ARE GONE.";
            } else if (phase == Phase.Death) {
                // a falls from 1 to 0 over the final 2 s and drives the alpha of the background,
                // glow, text and motes together.
                float a = Mathf.Clamp01((deathEnd - Time.time) / 2f);
                background.color = new Color(.005f, .015f, .07f, a);
                glow.gameObject.SetActive(true); glow.color = new Color(lightColor.r, lightColor.g, lightColor.b, a);
                // The glow breathes between 355 and 405 units, with a period of π seconds.
                float wave = 380 + Mathf.Sin(Time.time * 2f) * 25f;
                glow.rectTransform.sizeDelta = new Vector2(wave, wave);
                RenderLightParticles(a);
                heading.text = lightName; heading.color = new Color(lightColor.r, lightColor.g, lightColor.b, a);
                body.text = pages.Finished ? pages.Current : pages.Visible(Time.time);
                // The guiding light shows its text in blue instead of its cyan colour.
                var textColor = lightName == "Guiding Light" ? new Color(.25f,.55f,1f) : lightColor;
                body.color = new Color(textColor.r, textColor.g, textColor.b, a);
            }
        }

        /// <summary>
        /// Each mote wraps upward through the layer as travel goes from 0 to 1, with sideways sine
        /// drift. The red light makes motes faster, narrower and taller and quickens their flicker.
        /// </summary>
        private void RenderLightParticles(float fade) {
            var area = ((RectTransform)particleLayer.transform).rect;
            float age = Time.time - phaseStart;
            bool mischievous = lightName == "Mischievous Light";
            for (int i = 0; i < lightParticles.Length; i++) {
                float travel = Mathf.Repeat(particlePhase[i] + age * particleSpeed[i] * (mischievous ? 1.5f : 1f), 1f);
                float drift = Mathf.Sin(age * (mischievous ? 1.8f : .45f) + i * 1.7f) * (mischievous ? 25f : 45f);
                float x = (particleX[i] - .5f) * area.width + drift;
                float y = (travel - .5f) * area.height;
                float size = particleSize[i] * (mischievous ? .65f : 1f);
                Place(lightParticles[i].rectTransform, new Vector2(.5f,.5f), new Vector2(x, y),
                    new Vector2(size, mischievous ? size * 1.8f : size));
                // Dim them where they cross the message column.
                float verticalFade = Mathf.Sin(travel * Mathf.PI);
                // This band covers the message box (x within ±600, y from -310 to -150) plus a
                // margin, so motes crossing it drop to 18% alpha.
                bool nearReadingColumn = Mathf.Abs(x) < 620 && y > -330 && y < -130;
                float readabilityFade = nearReadingColumn ? .18f : 1f;
                float pulse = .65f + .35f * Mathf.Sin(age * (mischievous ? 8f : 2f) + i);
                lightParticles[i].color = new Color(lightColor.r, lightColor.g, lightColor.b, fade * verticalFade * pulse * readabilityFade * .8f);
            }
        }

        /// <summary>
        /// Stops music, restores the optional audio source and cursor, and hides the overlay
        /// without rescheduling.
        /// </summary>
        private void OnDisable() { StopMusic(); RestoreDeathTunes(); phase = Phase.Idle; if (ui != null) ui.SetActive(false); }
        /// <summary>
        /// Also unpatches, stops the loading coroutines and destroys the clips, textures, sprite,
        /// canvas and audio source this object created.
        /// </summary>
        private void OnDestroy() {
            OnDisable();
            if (harmony != null) harmony.UnpatchSelf();
            StopAllCoroutines();
            foreach (var clip in clips.Values) if (clip != null) Destroy(clip);
            if (ui != null) Destroy(ui);
            if (faceTexture != null) Destroy(faceTexture);
            if (glowSprite != null) Destroy(glowSprite);
            if (glowTexture != null) Destroy(glowTexture);
            if (music != null) Destroy(music);
            if (Instance == this) Instance = null;
        }
    }
}
