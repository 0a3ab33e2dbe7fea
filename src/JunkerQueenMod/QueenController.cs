/*
 * Drives one spawned enemy actor on the server and mirrors it on clients. The server runs a
 * roaming, aiming, windup, charging, falling and repositioning cycle each frame in Update through
 * Tick. While charging it moves the body with its own floor, wall and stair casts, and otherwise
 * through the NavMeshAgent. State snapshots, voice events, damage requests and kill
 * acknowledgements travel over four per-queen named messages, registered once per NetworkManager;
 * clients apply snapshots and play voices but run no movement logic. Initialize must come before
 * Attach, which defers itself until the round and local player are ready, while audio, camera
 * shake and radar retries run on every peer during landed gameplay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Dissonance;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace JunkerQueenMod
{
    public sealed class QueenController : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility for voice messages. index selects a clip in voices and
        /// position is where the dialogue object is placed. death lets the clip play even after the
        /// controller is detached, stops it being parented to the actor, and bypasses the
        /// charge-line protection in PlayVoice.
        /// </summary>
        [Serializable] private class VoiceEvent { public int index; public Vector3 position; public bool death; }
        /// <summary>
        /// Server state that Broadcast sends to clients about every 0.05 s. alive false makes
        /// clients stop the movement loop, and charging drives the remote camera shake.
        /// </summary>
        [Serializable] private class Snapshot { public bool alive; public bool charging; public bool movementAudio; public Vector3 position; public Quaternion rotation; }
        /// <summary>
        /// Asset names that LoadVoices loads in this order, so positions matter: 0 to 5 play when
        /// the target faces the actor, 6 when it does not, 7 starts the charge and the bell, 8 to
        /// 10 play on a fatal fall, 11 to 21 play while roaming, and 22 to 29 play after kills.
        /// Reordering entries changes which line plays where.
        /// </summary>
        private readonly string[] voiceNames = {"00000005BA67-Oi","00000005C6FB-Oi","00000005C7F4-Oi","00000005C802-Oi","00000005C87F-Oi","0000000648B6-Oi","Behind-ya","Ultimate-05BA72-Time-for-the-Reckoning","Junker_Queen_-_(prolonged_screaming)_(1)","Junker_Queen_-_(prolonged_screaming)_(2)","Junker_Queen_-_(prolonged_screaming)_(3)","Roam-00000005BA80","Roam-00000005BA81","Roam-00000005C661","Roam-00000005C664","Roam-00000005C6B1","Roam-00000005C6B2","Roam-00000005C6F7","Roam-00000005C724","Roam-00000005C84F","Roam-00000005D42E","Roam-000000061ECD","Kill-0000000640E8","Kill-000000061F03","Kill-000000061F00","Kill-000000061F01","Kill-00000005C64E","Kill-00000005C64D","Kill-00000005C64C","Kill-00000005BE72"};
        /// <summary>
        /// Returns first plus an offset from a ShuffleCycle kept per range start. The cycle is
        /// built with count the first time that start is used, so a later call with the same first
        /// but another count reuses the original cycle. The chosen absolute index is also written
        /// to previous.
        /// </summary>
        private int PickVoice(int first, int count, ref int previous)
        {
            ShuffleCycle cycle;
            if (!voiceCycles.TryGetValue(first, out cycle)) { cycle = new ShuffleCycle(count); voiceCycles.Add(first, cycle); }
            previous = first + cycle.Next(randomVoice);
            return previous;
        }
        /// <summary>
        /// Random source handed to the cycles; UnityEngine.Random.Range with int arguments excludes
        /// maximum, so it yields 0 to maximum - 1.
        /// </summary>
        private static readonly Func<int,int> randomVoice = maximum => UnityEngine.Random.Range(0, maximum);
        /// <summary>
        /// One per voice range, passed by ref to PickVoice.
        /// </summary>
        private int previousDetection = -1, previousRoaming = -1, previousDeath = -1;
        private readonly Dictionary<int, ShuffleCycle> voiceCycles = new Dictionary<int, ShuffleCycle>();
        /// <summary>
        /// Index of the clip PlayVoice last started, or -1 after audio stops; values 7 and 22 and
        /// above mark the charge and kill lines that CancelPreparatoryVoice protects.
        /// </summary>
        private int activeVoiceIndex = -1;
        private string VoiceChannel;
        private AudioClip[] voices;
        private AudioSource speaking;
        /// <summary>
        /// Time until which the server holds off windup, kill lines and roaming chatter; Say copies
        /// it from voicePlaybackUntil and CancelPreparatoryVoice clears it.
        /// </summary>
        private float dialogueUntil;
        /// <summary>
        /// End time of the clip last started locally, computed from the clip length.
        /// </summary>
        private float voicePlaybackUntil;
        private const float GameMetres = 1.388889f;
        private const float BodyRadius = 0.225f;
        private const float WallRadius = 0.21f;
        private const float DamageRadius = 0.35f;
        private Transform groundedVisual;
        /// <summary>
        /// Normal of the last wall met by a slide or a blocked aim; ChooseRecoveryPath rewards
        /// candidate points lying along it.
        /// </summary>
        private Vector3 lastWallNormal;
        /// <summary>
        /// recoveryStart is where repositioning began, and recoveryPosition is the body position at
        /// the last one-second progress check.
        /// </summary>
        private Vector3 recoveryStart, recoveryPosition;
        private float recoveryCheckAt, recoveryStartedAt;
        /// <summary>
        /// Counts ChooseRecoveryPath calls; RecoveryTick gives up on path choosing at four.
        /// </summary>
        private int recoveryAttempts;
        /// <summary>
        /// Last NavMesh point RememberWalkable found within 0.2 m horizontally and 0.3 m vertically
        /// of the body; used as a retreat target and as the first failsafe candidate.
        /// </summary>
        private Vector3 lastWalkablePosition;
        private bool hasWalkablePosition;
        private Vector3 lastSeenPosition, walkCheckPosition;
        /// <summary>
        /// Timestamps compared with Time.time. recognizeTargetUntil keeps the target recognised
        /// after a charge, and chargeRetryAt blocks new charges from roaming and recovery.
        /// </summary>
        private float walkCheckAt, repathAt, roamVoiceAt, recognizeTargetUntil, chargeRetryAt;
        /// <summary>
        /// Door the agent is halted at while roaming, and the time it may be opened, per
        /// roamingDoorDelay.
        /// </summary>
        private DoorLock roamingDoor;
        private float roamingDoorReady;
        /// <summary>
        /// Last accepted noise position; the actor turns toward it until listenUntil while it has
        /// no target.
        /// </summary>
        private Vector3 heardPosition;
        /// <summary>
        /// stepCheckAt and voiceCheckAt throttle the footstep scan to 0.2 s and the voice scan to
        /// 0.75 s.
        /// </summary>
        private float listenUntil, stepCheckAt, voiceCheckAt;
        /// <summary>
        /// Whether the movement scrape should loop; the server sets it from the phase rules and
        /// clients from snapshots.
        /// </summary>
        private bool movementWanted;
        /// <summary>
        /// Failsafe bookkeeping for StartRecoveryWatch and RecoveryFailsafe: when and where the
        /// body last moved more than 0.2 m, when the next candidate may be tried, and a counter
        /// that walks through candidate points.
        /// </summary>
        private float recoveryProgressAt, recoveryRepairAt;
        private Vector3 recoveryProgressPosition;
        private int recoveryCandidate;
        private AssetBundle bundle;
        private GameObject prefab;
        private GameObject actor;
        private NavMeshAgent agent;
        /// <summary>
        /// NetworkManager whose handlers are registered; null while disconnected, which makes Say
        /// and Broadcast local-only.
        /// </summary>
        private NetworkManager registered;
        /// <summary>
        /// AI handed over by Initialize or a deferred Attach; Update attaches it once the round is
        /// ready and its NetworkObject is spawned.
        /// </summary>
        private JunkerQueenAI pendingActor;
        /// <summary>
        /// Horizontal unit direction fixed when aiming ends; the charge follows it even if the
        /// target moves during the windup.
        /// </summary>
        private Vector3 lockedAim;
        private float windupReadyAt, fallStarted;
        /// <summary>
        /// Charge state machine. It exists only on the server after Attach and is null after
        /// despawn or detach, which Update checks before running Tick.
        /// </summary>
        private ChargeState rules;
        private PlayerControllerB target;
        /// <summary>
        /// timer counts down to the next Broadcast; fallSpeed grows with gravity while falling.
        /// </summary>
        private float timer, fallSpeed;
        /// <summary>
        /// True only while the ship has landed and is not leaving, and the listening player (the
        /// local one, or the spectated one after death) is inside the facility and not in the ship
        /// room. Every local audio source is muted otherwise.
        /// </summary>
        private bool LocalListenerInside()
        {
            StartOfRound start = StartOfRound.Instance;
            if (!(start && !start.inShipPhase && !start.shipIsLeaving && start.shipHasLanded)) return false;
            PlayerControllerB listener = ListeningPlayer();
            return listener && listener.isInsideFactory && !listener.isInHangarShipRoom;
        }
        /// <summary>
        /// Runs each active frame on every peer: refreshes the distance cutoffs, then reapplies the
        /// mute rule so sounds fall silent when the listener leaves the interior.
        /// </summary>
        private void UpdateLocalAudio()
        {
            UpdateSpatialVoices();
            bool mute = !LocalListenerInside();
            if (speaking) speaking.mute = mute;
            if (rampageSound) rampageSound.mute = mute;
        }
        /// <summary>
        /// Stops and destroys every local audio object, empties the kill dialogue queue and pending
        /// hits, and resets the voice timers so nothing waits on a clip that no longer plays.
        /// </summary>
        private void StopLocalAudio()
        {
            StopMovementLoop();
            ClearKillDialogue();
            if (speaking)
            {
                speaking.Stop(); Destroy(speaking.gameObject); speaking = null;
            }
            if (rampageSound)
            {
                rampageSound.Stop(); Destroy(rampageSound.gameObject); rampageSound = null;
            }
            activeVoiceIndex = -1; dialogueUntil = 0f; voicePlaybackUntil = 0f;
        }
        /// <summary>
        /// Loads each clip by name from the bundle. A missing clip throws, and Attach catches that
        /// to mark the controller detached and despawn the actor on the server.
        /// </summary>
        private void LoadVoices() {
            voices = new AudioClip[voiceNames.Length];
            for (int i = 0; i < voices.Length; i++) {
                voices[i] = bundle.LoadAsset<AudioClip>(voiceNames[i]);
                if (!voices[i]) throw new Exception("Missing voice clip: " + voiceNames[i]);
            }
        }
        /// <summary>
        /// Plays a line from the facing range when the target's camera points toward a spot 1.5 m
        /// above the actor's feet, and index 6 otherwise. The test is the dot product of the camera
        /// forward with the unit direction, compared against 0.342. For example, a camera looking
        /// straight at that spot gives 1 and picks a facing line, while one looking directly away
        /// gives -1 and plays index 6.
        /// </summary>
        private void DetectionVoice(PlayerControllerB player)
        {
            Vector3 toActor = actor.transform.position + Vector3.up * 1.5f - player.gameplayCamera.transform.position;
            bool visibleVoice = Vector3.Dot(player.gameplayCamera.transform.forward, toActor.normalized) >= 0.342f;
            Say(visibleVoice ? PickVoice(0, 6, ref previousDetection) : 6, false, actor.transform.position);
        }
        /// <summary>
        /// Plays the event locally first and sends it only if local playback started. A rejected
        /// line, such as one blocked while the charge line is protected, therefore reaches no
        /// client either. Each connected client other than the host receives the JSON on the voice
        /// channel. With registered null, the line plays only here.
        /// </summary>
        private bool Say(int index, bool death, Vector3 position) {
            VoiceEvent e = new VoiceEvent { index = index, death = death, position = position };
            if (!PlayVoice(e)) return false;
            // Holds other dialogue until this clip ends; windup, kill lines and roaming chatter
            // wait on it.
            dialogueUntil = voicePlaybackUntil;
            if (registered == null) return true;
            string json = JsonUtility.ToJson(e);
            foreach (ulong client in registered.ConnectedClientsIds) {
                // The host already played it through PlayVoice above.
                if (client == NetworkManager.ServerClientId) continue;
                // A fresh 1024-byte temporary writer per client; the JSON must fit in it for
                // WriteValueSafe to succeed.
                using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp)) {
                    writer.WriteValueSafe(json, false);
                    registered.CustomMessagingManager.SendNamedMessage(VoiceChannel, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            return true;
        }
        /// <summary>
        /// Accepted only on pure clients, only from the server and only while the round is
        /// playable. After detaching, only death events still play, so a fatal fall is heard even
        /// with no actor left.
        /// </summary>
        private void ReceiveVoice(ulong sender, FastBufferReader reader) {
            if (registered == null || !RoundGameplayReady() || sender != NetworkManager.ServerClientId || registered.IsServer) return;
            reader.ReadValueSafe(out string json, false);
            VoiceEvent e = JsonUtility.FromJson<VoiceEvent>(json);
            if (!detached || e.death) PlayVoice(e);
        }
        /// <summary>
        /// Stops the current line when aiming is abandoned. A charge line (7) or kill line (22 and
        /// up) that is still playing is left running, and dialogueUntil is extended to its end
        /// instead of being cleared.
        /// </summary>
        private void CancelPreparatoryVoice()
        {
            if ((activeVoiceIndex == 7 || activeVoiceIndex >= 22) && Time.time < voicePlaybackUntil)
            {
                dialogueUntil = Mathf.Max(dialogueUntil, voicePlaybackUntil);
                return;
            }
            if (speaking)
            {
                speaking.Stop(); Destroy(speaking.gameObject); speaking = null;
            }
            dialogueUntil = 0f;
        }
        /// <summary>
        /// Rejects out-of-range indices and, while the charge line is still playing, any non-death
        /// event. Otherwise it replaces the current dialogue object with a new positional source 2
        /// m above the event position. Non-death lines are parented to the actor so the voice
        /// follows a charge. The object is destroyed 0.2 s after the clip ends.
        /// </summary>
        private bool PlayVoice(VoiceEvent e) {
            if (voices == null || e.index < 0 || e.index >= voices.Length) return false;
            if (speaking && activeVoiceIndex == 7 && Time.time < voicePlaybackUntil && !e.death)
            {
                Logger.LogInfo("JQ_VOICE_PROTECTED: ignored interrupt/restart index=" + e.index);
                return false;
            }
            // Only one dialogue source exists at a time, so the old one is destroyed before the
            // new one is made.
            if (speaking) { speaking.Stop(); Destroy(speaking.gameObject); }
            activeVoiceIndex = e.index;
            // Stored before playback so Say can copy it into dialogueUntil right after this
            // returns.
            voicePlaybackUntil = Time.time + voices[e.index].length;
            if (e.index == 7) PlayRampageSound(e.position);
            GameObject head = new GameObject("JunkerQueenDialogue"); head.transform.position = e.position + Vector3.up * 2f;
            if (!e.death && actor) head.transform.SetParent(actor.transform, true);
            speaking = head.AddComponent<AudioSource>();
            speaking.playOnAwake = false;
            // ConfigureSpatialVoice below replaces the rolloff with linear and the range with 1 to
            // 28 m, and those values are the ones that take effect.
            speaking.spatialBlend = 1f;
            speaking.minDistance = 3f;
            speaking.maxDistance = 40f;
            speaking.rolloffMode = AudioRolloffMode.Logarithmic;
            speaking.dopplerLevel = 0f;
            speaking.volume = 1f;
            ConfigureSpatialVoice(speaking, 28f, 1f);
            speaking.clip = voices[e.index];
            speaking.mute = !LocalListenerInside();
            // Volume drops to 0 once the listener's camera is 28 m or more away, a hard cut on top
            // of the rolloff; UpdateSpatialVoices repeats this every 0.08 s.
            ApplyVoiceDistance(speaking, 28f);
            // The charge line plays at a 1.26 scale and every other line at 1.12.
            speaking.PlayOneShot(voices[e.index], e.index == 7 ? 1.26f : 1.12f);
            Destroy(head, voices[e.index].length + .2f);
            if (e.index >= 22) Logger.LogInfo("JQ_KILL_PLAYED: index=" + e.index + " muted=" + speaking.mute);
            return true;
        }
        /// <summary>
        /// Scales the model under the Visual child to a fixed height and moves it so its lowest
        /// renderer bound sits at the actor's origin. It then replaces every material with a clone
        /// of the first supported HDRP/Lit material already loaded whose shader the model does not
        /// use. Clones are cached per source material, so shared materials stay shared. With no
        /// such material, the model keeps its own materials and only an error is logged. It throws
        /// if Visual is absent, and it needs at least one renderer.
        /// </summary>
        private void SetupVisual(GameObject enemy) {
            Transform visual = enemy.transform.Find("Visual");
            if (!visual) throw new Exception("Visual child missing");
            enemy.transform.localScale = Vector3.one;
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            Bounds b = renderers[0].bounds;
            foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
            float previous = b.size.y;
            // Scale factor is target height over current height; for example, a model 1.5 units
            // tall is scaled by about 2.05. The Max keeps a flat model from dividing by zero.
            visual.localScale *= 3.0741525f / Mathf.Max(.00001f, previous);
            // World bounds changed with the scale, so they are measured again before grounding.
            b = renderers[0].bounds;
            foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
            // Lifts Visual by the gap between the actor origin and the model's lowest point, so
            // the feet rest at the origin.
            visual.position += Vector3.up * (enemy.transform.position.y - b.min.y);
            groundedVisual = visual;
            // GroundVisual later offsets from this baseline.
            visualBaseY = visual.localPosition.y;
            visualGroundAt = 0f;
            HashSet<Shader> sourceShaders = new HashSet<Shader>();
            foreach (Renderer renderer in renderers)
                foreach (Material material in renderer.sharedMaterials)
                    if (material) sourceShaders.Add(material.shader);
            Material nativeSurface = null;
            // Excluding the model's own shaders makes the clone use a shader already present in
            // the game rather than one the model brought with it.
            foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
                if (candidate && candidate.shader && candidate.shader.name == "HDRP/Lit" && candidate.shader.isSupported && !sourceShaders.Contains(candidate.shader)) { nativeSurface = candidate; break; }
            if (!nativeSurface) { Logger.LogError("JQ_MATERIAL_ERROR: no supported native HDRP/Lit material found"); return; }
            Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
            foreach (Renderer renderer in renderers) {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) {
                    Material source = materials[i]; if (!source) continue;
                    // Each distinct source material is converted once and then reused.
                    if (!converted.TryGetValue(source, out Material clone)) {
                        clone = new Material(nativeSurface); clone.name = "JQ_Game_" + source.name;
                        clone.SetColor("_BaseColor", Color.white);
                        // Clears the normal, mask and emissive maps and their keywords, leaving
                        // albedo as the only texture.
                        foreach (string disabledMap in new[] { "_NormalMap", "_MaskMap", "_EmissiveColorMap" }) if (clone.HasProperty(disabledMap)) clone.SetTexture(disabledMap, null);
                        if (clone.HasProperty("_EmissiveColor")) clone.SetColor("_EmissiveColor", Color.black);
                        clone.DisableKeyword("_EMISSIVE_COLOR_MAP"); clone.DisableKeyword("_NORMALMAP_TANGENT_SPACE"); clone.DisableKeyword("_MASKMAP");
                        clone.SetTexture("_BaseColorMap", null);
                        Texture albedo = source.GetTexture("_BaseColorMap");
                        // Source materials with either of the two listed prefixes that carry no
                        // albedo take a named texture from the bundle instead.
                        if (!albedo) {
                            string fallback = source.name.StartsWith("00000000A237") || source.name.StartsWith("00000000A239") ? "00000002CDAD" : null;
                            if (fallback != null) albedo = bundle.LoadAsset<Texture2D>(fallback);
                        }
                        if (albedo) clone.SetTexture("_BaseColorMap", albedo);
                        else clone.SetColor("_BaseColor", source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white);
                        // Resets tiling, offset and UV mapping to the first UV channel with planar
                        // and triplanar off, so the albedo maps as the mesh's UVs lay it out.
                        clone.SetTextureScale("_BaseColorMap", Vector2.one); clone.SetTextureOffset("_BaseColorMap", Vector2.zero); clone.SetFloat("_UVBase", 0f); clone.SetVector("_UVMappingMask", new Vector4(1f, 0f, 0f, 0f)); clone.DisableKeyword("_MAPPING_PLANAR"); clone.DisableKeyword("_MAPPING_TRIPLANAR");
                        // Forces an opaque surface with the full alpha range.
                        clone.SetFloat("_SurfaceType", 0f); clone.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        clone.SetFloat("_AlphaRemapMin", 0f); clone.SetFloat("_AlphaRemapMax", 1f);
                        // Materials with these prefixes also lose shadow casting and alpha
                        // clipping and render in queue 2000.
                        if (source.name.StartsWith("00000000A237") || source.name.StartsWith("00000000A239")) {
                            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            clone.SetFloat("_AlphaCutoffEnable", 0f); clone.DisableKeyword("_ALPHATEST_ON"); clone.renderQueue = 2000;
                        }
                        // Face-card materials and the same prefixed ones render double-sided with
                        // culling off, so their back faces show as opaque.
                        if (source.name.StartsWith("JQ_FaceCard_") || source.name.StartsWith("00000000A237") || source.name.StartsWith("00000000A239")) {
                            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            clone.SetFloat("_AlphaCutoffEnable", 0f); clone.DisableKeyword("_ALPHATEST_ON");
                            clone.SetFloat("_DoubleSidedEnable", 1f); clone.EnableKeyword("_DOUBLESIDED_ON");
                            clone.SetFloat("_CullMode", 0f); clone.SetFloat("_CullModeForward", 0f);
                            clone.renderQueue = 2000; clone.SetOverrideTag("RenderType", "Opaque");
                        }
                        // Every clone gets the same non-metallic, low-smoothness finish.
                        clone.SetFloat("_Metallic", 0f); clone.SetFloat("_Smoothness", .35f); converted.Add(source, clone);
                    }
                    materials[i] = clone;
                }
                renderer.sharedMaterials = materials;
            }
            Logger.LogInfo("JQ_VISUAL_OK: previous height=" + previous + "; target posed height=" + 3.0741525f + " game units; native shader=" + nativeSurface.shader.name);
        }
        /// <summary>
        /// Every 0.05 s, except while falling, shifts the Visual child vertically so its base sits
        /// on the highest environment floor found by rays from 0.08 m above the actor reaching 0.9
        /// m down. The root stays where movement put it, and with no floor hit the last offset is
        /// kept. Example: baseline 0 with a floor 0.2 m above the root gives a local y of 0.2.
        /// </summary>
        private void GroundVisual() {
            if (!actor || !groundedVisual || Time.time < visualGroundAt) return;
            visualGroundAt = Time.time + .05f;
            if (rules != null && rules.Current == ChargeState.Phase.Falling) return;
            float highest = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(actor.transform.position + Vector3.up * .08f, Vector3.down, .9f, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                if (IsEnvironmentFloor(hit.collider) && hit.normal.y > .45f) highest = Mathf.Max(highest, hit.point.y);
            if (float.IsNegativeInfinity(highest)) return;
            Vector3 position = groundedVisual.localPosition;
            position.y = visualBaseY + highest - actor.transform.position.y;
            groundedVisual.localPosition = position;
        }
        /// <summary>
        /// Top of the body capsule used by wall, headroom and penetration checks: 1.2 m during a
        /// committed attack or turning, 1.8 m otherwise. With the lower top, NearestWall ignores
        /// overhangs between 1.2 and 1.8 m, and UpperBarrier checks head height separately.
        /// </summary>
        private float MotionBodyTop()
        {
            return rules != null && (rules.AttackCommitted || rules.Current == ChargeState.Phase.Turning) ? 1.2f : 1.8f;
        }

        /// <summary>
        /// Diagnostic only: logs nearby NavMesh and up to four colliders overlapping the body that
        /// belong neither to the actor nor to a player.
        /// </summary>
        private void ReportSupportLoss() {
            bool nearby = NavMesh.SamplePosition(actor.transform.position, out NavMeshHit h, .5f, NavMesh.AllAreas);
            Logger.LogWarning("JQ_SUPPORT_LOST: position=" + actor.transform.position + " nearbyNav=" + (nearby ? h.position.ToString() : "none") + " distance=" + rules.DistanceTravelled);
            int shown = 0;
            foreach (Collider c in Physics.OverlapCapsule(actor.transform.position + Vector3.up * .2f, actor.transform.position + Vector3.up * 1.9f, .65f, -1, QueryTriggerInteraction.Collide)) {
                if (c.transform.IsChildOf(actor.transform) || c.GetComponentInParent<PlayerControllerB>()) continue;
                Logger.LogInfo("JQ_EDGE_COLLIDER: name=" + c.name + " layer=" + c.gameObject.layer + " trigger=" + c.isTrigger + " bounds=" + c.bounds);
                if (++shown >= 4) break;
            }
        }
        /// <summary>
        /// Sweeps a capsule from 0.55 m up to MotionBodyTop and returns the closest hit that counts
        /// as an obstacle. Walkable ground at foot level and ceilings above 1.2 m are skipped. Door
        /// colliders count unless they are open triggers not being waited on. Other triggers and
        /// colliders outside the room mask are skipped. A zero-distance contact is ignored when the
        /// move reduces penetration, so a body touching a wall can still slide away.
        /// </summary>
        private bool NearestWall(Vector3 origin, Vector3 dir, float distance, out RaycastHit wall) {
            wall = new RaycastHit();
            bool found = false;
            float best = distance;
            foreach (RaycastHit hit in Physics.CapsuleCastAll(origin + Vector3.up * .55f, origin + Vector3.up * MotionBodyTop(), WallRadius, dir, distance, -1, QueryTriggerInteraction.Collide)) {
                if (hit.collider.transform.IsChildOf(actor.transform) || hit.collider.GetComponentInParent<PlayerControllerB>()) continue;
                // && binds tighter than ||, so these are two separate skips: floor-like hits no
                // more than 0.15 m above the feet, and ceiling-like hits above 1.2 m.
                if (hit.normal.y > .45f && hit.point.y <= origin.y + .15f || hit.normal.y < -.35f && hit.point.y > origin.y + 1.2f) continue;
                DoorLock door = FindDoor(hit.collider);
                if (door)
                {
                    // While a door is closed, or inside its post-open wait, its trigger stops
                    // movement, so a charge pauses at a door it has just slammed.
                    if (hit.collider.isTrigger && DoorIsOpen(door) && !WaitingForDoor(hit.collider)) continue;
                }
                else if (hit.collider.isTrigger || (StartOfRound.Instance.collidersAndRoomMask & 1 << hit.collider.gameObject.layer) == 0) continue;
                // Zero-distance hits are colliders already touching; probing a move of up to 0.1 m
                // tells whether the body is leaving them.
                if (hit.distance <= .001f && MovingOutOfContact(hit.collider, origin, dir * Mathf.Min(distance, .1f))) continue;
                if (hit.distance <= best) { best = hit.distance; wall = hit; found = true; }
            }
            // During attacks and turning, the shorter body capsule leaves head height unchecked,
            // so UpperBarrier's result replaces the wall whenever it is at least as close.
            if (rules != null && (rules.AttackCommitted || rules.Current == ChargeState.Phase.Turning) &&
                UpperBarrier(origin, dir, distance, out RaycastHit upper) && upper.distance <= best)
            {
                wall = upper;
                found = true;
            }
            return found;
        }
        /// <summary>
        /// Checks head-height walls with a thin 0.1 m capsule spanning 0.55 to 1.65 m. It sweeps
        /// forward, then backward from 0.22 m past the end, so faces can be hit from either side.
        /// Backward hits are converted to a forward distance and their normals flipped. Only
        /// environment colliders whose normal is not nearly vertical are kept. Example: distance 1
        /// and a backward hit at 0.5 give travelled = 1 + 0.02 - 0.5 = 0.52.
        /// </summary>
        private bool UpperBarrier(Vector3 origin, Vector3 direction, float distance, out RaycastHit barrier)
        {
            barrier = new RaycastHit();
            bool found = false;
            float best = distance;
            Vector3 head = origin + Vector3.up * 1.65f;
            for (int sweep = 0; sweep < 2; sweep++)
            {
                Vector3 source = sweep == 0 ? head : head + direction * (distance + .2f + .02f);
                Vector3 cast = sweep == 0 ? direction : -direction;
                float span = sweep == 0 ? distance : distance + .2f + .02f;
                foreach (RaycastHit hit in Physics.CapsuleCastAll(source - Vector3.up * 1.1f, source, .1f, cast, span, -1, QueryTriggerInteraction.Ignore))
                {
                    // Near-horizontal surfaces (|normal.y| over 0.85) and contacts where the sweep
                    // starts inside a collider are ignored here.
                    if (!IsEnvironmentFloor(hit.collider) || hit.distance <= .001f || Mathf.Abs(hit.normal.y) > .85f) continue;
                    float travelled = sweep == 0 ? hit.distance : distance + .02f - hit.distance;
                    if (travelled < -.01f || travelled > best) continue;
                    RaycastHit adjusted = hit;
                    adjusted.distance = Mathf.Max(0f, travelled);
                    if (sweep != 0) adjusted.normal = -hit.normal;
                    barrier = adjusted;
                    best = adjusted.distance;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Returns how deep a body-shaped trigger capsule placed at origin overlaps the collider,
        /// or 0 if it does not. The probe is created once as a child of the actor on the Ignore
        /// Raycast layer. Each call resizes it to span 0.34 m to MotionBodyTop plus 0.21 m, the
        /// same volume NearestWall's capsule covers.
        /// </summary>
        private float BodyPenetration(Collider collider, Vector3 origin) {
            if (!recoveryBodyProbe)
            {
                GameObject probe = new GameObject("JQ clearance probe");
                probe.transform.SetParent(actor.transform, false);
                probe.layer = LayerMask.NameToLayer("Ignore Raycast");
                recoveryBodyProbe = probe.AddComponent<CapsuleCollider>();
                recoveryBodyProbe.radius = WallRadius;
                recoveryBodyProbe.height = 1.67f;
                recoveryBodyProbe.center = Vector3.up * 1.175f;
                recoveryBodyProbe.isTrigger = true;
                recoveryBodyProbe.enabled = true;
                // Pushes the new transform into the physics scene before it is queried.
                Physics.SyncTransforms();
            }
            float top = MotionBodyTop();
            // For a top of 1.8 this gives height 1.67 and centre 1.175, matching the values set at
            // creation.
            recoveryBodyProbe.height = top - .55f + .42f;
            recoveryBodyProbe.center = Vector3.up * ((top + .55f) * .5f);
            return Physics.ComputePenetration(recoveryBodyProbe, origin, Quaternion.identity, collider, collider.transform.position, collider.transform.rotation, out _, out float distance) ? distance : 0f;
        }
        /// <summary>
        /// True when the move ends clear of the collider or does not deepen the overlap; for
        /// example, a penetration of 0.05 before and 0.03 after counts as moving out.
        /// </summary>
        private bool MovingOutOfContact(Collider collider, Vector3 origin, Vector3 movement){float current=BodyPenetration(collider,origin);float after=BodyPenetration(collider,origin+movement);return after<.001f||after<=current+.0001f;}
        /// <summary>
        /// Offers every collider overlapping a 0.35 m capsule from 0.5 to 2.5 m at origin, then
        /// every one along the sweep, to TryHit. A player found by both queries is offered twice,
        /// and rules.AcceptPlayerHit decides on repeats.
        /// </summary>
        private void DamageSegment(Vector3 origin, Vector3 dir, float distance) {
            foreach (Collider c in Physics.OverlapCapsule(origin + Vector3.up * .5f, origin + Vector3.up * 2.5f, DamageRadius, -1, QueryTriggerInteraction.Collide)) TryHit(c);
            if (distance <= 0) return;
            foreach (RaycastHit h in Physics.CapsuleCastAll(origin + Vector3.up * .5f, origin + Vector3.up * 2.5f, DamageRadius, dir, distance, -1, QueryTriggerInteraction.Collide)) TryHit(h.collider);
        }
        /// <summary>
        /// Treats a collider as level geometry unless it belongs to the actor, a player, an enemy
        /// or a grabbable item, is a closed door, or has a non-kinematic rigidbody; every floor,
        /// step and clearance test relies on this.
        /// </summary>
        private bool IsEnvironmentFloor(Collider c){return !c.transform.IsChildOf(actor.transform)&&!c.GetComponentInParent<PlayerControllerB>()&&!c.GetComponentInParent<EnemyAI>()&&!c.GetComponentInParent<GrabbableObject>()&&(!FindDoor(c)||DoorIsOpen(FindDoor(c)))&&(!c.attachedRigidbody||c.attachedRigidbody.isKinematic);}
        /// <summary>
        /// Physics-only support: a straight ray first, then a sphere footprint, allowing 1.3 m of
        /// drop during a committed attack and 0.65 m otherwise.
        /// </summary>
        private bool PhysicalFloor(Vector3 point, out Vector3 grounded)
        {
            return ChargeFloorRay(point, out grounded) || FootprintFloor(point, rules != null && rules.AttackCommitted ? 1.3f : .65f, out grounded);
        }
        /// <summary>
        /// Looks for support under point from physics, then from the NavMesh, then through a narrow
        /// fallback. The fallback needs a NavMesh point within 0.2 m horizontally and 0.3 m
        /// vertically that the agent can reach. It also needs a physical floor ray at one of four
        /// points 0.146 m around point, at a height near that NavMesh point. grounded keeps point's
        /// x and z and takes the floor height.
        /// </summary>
        private bool ChargeFloor(Vector3 point, out Vector3 grounded)
        {
            if (PhysicalFloor(point, out grounded)) return true;
            if (NavigationFloor(point, out grounded)) return true;
            if (!NavMesh.SamplePosition(point, out NavMeshHit mesh, .35f, NavMesh.AllAreas) || Mathf.Abs(mesh.position.y - point.y) > .3f) return false;
            Vector3 horizontal = mesh.position - point; horizontal.y = 0f;
            if (horizontal.sqrMagnitude > .04f) return false;
            // A NavMesh raycast that stops at an edge means the sample lies on a piece the agent
            // cannot reach directly.
            if (agent && agent.enabled && agent.isOnNavMesh && NavMesh.Raycast(agent.nextPosition, mesh.position, out _, agent.areaMask)) return false;
            float footprintRadius = .14625f;
            foreach (Vector3 offset in new[] { Vector3.forward * footprintRadius, Vector3.back * footprintRadius, Vector3.left * footprintRadius, Vector3.right * footprintRadius })
            {
                if (ChargeFloorRay(point + offset, out Vector3 adjacent) && Mathf.Abs(adjacent.y - mesh.position.y) <= .3f)
                {
                    grounded = new Vector3(point.x, adjacent.y, point.z);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Casts down from 0.7 m above point and keeps the highest walkable environment hit that is
        /// at most 0.65 m above and at most snapDown below point. Minimising the negated hit height
        /// selects the highest surface. Example: hits at point.y - 0.2 and point.y + 0.3 choose the
        /// +0.3 step. Any hit also calibrates the NavMesh offset.
        /// </summary>
        private bool ChargeFloorRay(Vector3 point, out Vector3 grounded)
        {
            grounded = point;
            float bestDistance = float.PositiveInfinity;
            float snapDown = rules != null && rules.AttackCommitted ? 1.3f : .65f;
            foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * .7f, Vector3.down, .75f + snapDown, -1, QueryTriggerInteraction.Ignore))
                if (IsEnvironmentFloor(hit.collider) && hit.normal.y >= .45f && hit.point.y - point.y <= .65f && point.y - hit.point.y <= snapDown)
                {
                    float descent = -hit.point.y;
                    if (descent < bestDistance) { bestDistance = descent; grounded = new Vector3(point.x, hit.point.y, point.z); }
                }
            bool found = !float.IsPositiveInfinity(bestDistance);
            if (found) RememberFloorOffset(grounded);
            return found;
        }
        /// <summary>
        /// At most every 0.2 s, records how far the NavMesh surface lies above a physical floor
        /// point almost directly under it (within 0.02 m horizontally and 0.35 m vertically).
        /// NavigationFloor subtracts this offset to turn NavMesh heights back into floor heights.
        /// </summary>
        private void RememberFloorOffset(Vector3 floor)
        {
            if (!agent || !agent.enabled || !agent.isOnNavMesh || Time.time < floorCalibrationAt) return;
            floorCalibrationAt = Time.time + .2f;
            if (!NavMesh.SamplePosition(floor, out NavMeshHit mesh, .4f, agent.areaMask)) return;
            Vector3 horizontal = mesh.position - floor; horizontal.y = 0f;
            if (horizontal.sqrMagnitude > .0004f || Mathf.Abs(mesh.position.y - floor.y) > .35f) return;
            floorNavOffset = mesh.position.y - floor.y; hasFloorNavOffset = true;
        }
        /// <summary>
        /// NavMesh support used when physics finds none. It needs a sample within 0.4 m that sits
        /// at most 0.35 m vertically and about 0.18 m horizontally from point. The agent's next
        /// position must also reach that sample without crossing a NavMesh edge.
        /// </summary>
        private bool NavigationFloor(Vector3 point, out Vector3 grounded)
        {
            grounded = point;
            if (!agent || !agent.enabled || !agent.isOnNavMesh) return false;
            if (!NavMesh.SamplePosition(point, out NavMeshHit mesh, .4f, agent.areaMask) || Mathf.Abs(mesh.position.y - point.y) > .35f) return false;
            Vector3 horizontal = mesh.position - point;
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > .032399997f) return false;
            if (NavMesh.Raycast(agent.nextPosition, mesh.position, out _, agent.areaMask)) return false;
            // Example: NavMesh at 1.10 with a remembered offset of 0.08 gives a floor height of
            // 1.02.
            grounded.y = mesh.position.y - (hasFloorNavOffset ? floorNavOffset : 0f);
            return true;
        }
        /// <summary>
        /// Sweeps a sphere of the wall radius down from about 0.91 m above point, so a gap under
        /// the centre still finds support at the body's edge. It keeps the highest walkable hit at
        /// most 0.65 m above and drop below point.
        /// </summary>
        private bool FootprintFloor(Vector3 point, float drop, out Vector3 grounded)
        {
            grounded = point;
            float best = float.NegativeInfinity;
            Vector3 feet = point + Vector3.up * .90999997f;
            foreach (RaycastHit hit in Physics.SphereCastAll(feet, WallRadius, Vector3.down, .75f + drop, -1, QueryTriggerInteraction.Ignore))
                if (IsEnvironmentFloor(hit.collider) && hit.normal.y >= .45f && hit.point.y - point.y <= .65f && point.y - hit.point.y <= drop && hit.point.y > best)
                {
                    best = hit.point.y;
                    grounded = new Vector3(point.x, hit.point.y, point.z);
                }
            bool found = !float.IsNegativeInfinity(best);
            if (found) RememberFloorOffset(grounded);
            return found;
        }
        /// <summary>
        /// Searches for ground within this frame's fall plus 0.7 m, both by a ray from 0.65 m above
        /// the feet and by the footprint sweep, and lands on the higher result. Landing zeroes the
        /// fall, calls rules.Land and starts wall recovery at once.
        /// </summary>
        private bool LandDuringFall(float distance) {
            RaycastHit body = new RaycastHit();
            bool have = false;
            float best = distance + .7f;
            foreach (RaycastHit h in Physics.RaycastAll(actor.transform.position + Vector3.up * .65f, Vector3.down, distance + .7f, -1, QueryTriggerInteraction.Ignore))
            {
                if (!IsEnvironmentFloor(h.collider) || h.normal.y < .45f || h.distance >= best) continue;
                best = h.distance; body = h; have = true;
            }
            bool footprint = FootprintFloor(actor.transform.position, distance + .05f, out Vector3 footprintPoint);
            if (!have && !footprint) return false;
            Vector3 landing = have ? body.point : footprintPoint;
            // The footprint result wins when it is higher, so a ledge under the body's edge beats
            // a deeper hit under its centre.
            if (footprint && footprintPoint.y > landing.y) landing = footprintPoint;
            actor.transform.position = new Vector3(actor.transform.position.x, landing.y, actor.transform.position.z);
            fallSpeed = 0f; fallStarted = 0f; rules.Land(); BeginWallRecovery();
            Logger.LogInfo("JQ_LANDED: " + (have ? body.collider.name : "physical footprint support"));
            return true;
        }
        /// <summary>
        /// Moves the body along desired in substeps of at most 0.1 m; for example, 0.35 m becomes
        /// four steps of 0.0875 m. Each substep first lifts the body onto higher floor ahead if the
        /// head clears, then slides, then snaps back to the floor. It stops on a wall, on lost
        /// floor, or when the lift is blocked. supported turns false only when a charging substep
        /// runs off an edge.
        /// </summary>
        private float SlideStep(Vector3 desired, out bool stopped, out bool supported) {
            float moved = 0f;
            stopped = false;
            supported = true;
            bool allowedDrop = rules.Current == ChargeState.Phase.Charging;
            int substeps = Mathf.Max(1, Mathf.CeilToInt(desired.magnitude / .1f));
            Vector3 increment = desired / substeps;
            for (int i = 0; i < substeps; i++) {
                Vector3 support = actor.transform.position;
                if (ChargeFloor(actor.transform.position + increment, out Vector3 stepFloor)) {
                    float entryY = actor.transform.position.y;
                    if (stepFloor.y > entryY)
                    {
                        if (!CanRaiseBody(actor.transform.position, stepFloor.y - entryY))
                        {
                            stopped = true;
                            return moved;
                        }
                        actor.transform.position = new Vector3(actor.transform.position.x, stepFloor.y, actor.transform.position.z);
                    }
                }
                bool wall, contact; moved += SlideSubstep(increment, out wall, out contact, out bool substepSupported, allowedDrop);
                if (!substepSupported) { supported = false; return moved; }
                // Snap to floor at the new spot. Failing that, try the new spot at the old height.
                // Failing both, undo the substep entirely.
                if (ChargeFloor(actor.transform.position, out Vector3 grounded)) actor.transform.position = grounded;
                else if (ChargeFloor(new Vector3(actor.transform.position.x, support.y, actor.transform.position.z), out grounded)) actor.transform.position = grounded;
                else { actor.transform.position = support; stopped = true; return moved; }
                // Breadcrumbs at least 0.2 m apart; RetreatToWalkable and the failsafe walk back
                // along them.
                if (rules.Current == ChargeState.Phase.Charging && (chargeTrail.Count == 0 || (actor.transform.position - chargeTrail[chargeTrail.Count - 1]).sqrMagnitude > .04f)) chargeTrail.Add(actor.transform.position);
                RememberWalkable();
                if (wall) { stopped = true; return moved; }
            }
            return moved;
        }
        /// <summary>
        /// Up to three passes. With no wall ahead, it damages along the move and applies it,
        /// refusing to leave the floor unless allowDrop. With a wall ahead, it tries a stair step,
        /// then a door wait or slam. Otherwise it advances to 0.01 m short of the wall and hands
        /// the leftover and the wall normal to WallSlideMath.Project for the next pass. Example: a
        /// 0.1 m move into a wall 0.04 m away advances 0.03 m and passes on the leftover 0.07 m.
        /// </summary>
        private float SlideSubstep(Vector3 desired, out bool stopped, out bool contact, out bool supported, bool allowDrop = false) {
            contact = false;
            supported = true;
            float moved = 0f;
            stopped = false;
            Vector3 remaining = desired;
            for (int pass = 0; pass < 3; pass++) {
                float magnitude = remaining.magnitude;
                if (magnitude < .001f) return moved;
                Vector3 dir = remaining / magnitude;
                if (!NearestWall(actor.transform.position, dir, magnitude + .01f, out RaycastHit h))
                {
                    if (!ChargeFloor(actor.transform.position + remaining, out Vector3 floor))
                    {
                        if (!allowDrop) { stopped = true; return moved; }
                        supported = false;
                    }
                    DamageSegment(actor.transform.position, dir, magnitude);
                    actor.transform.position += remaining;
                    return moved + magnitude;
                }
                if (TryStairStep(remaining, h))
                {
                    if (!ChargeFloor(actor.transform.position, out _)) supported = false;
                    return moved + magnitude;
                }
                contact = true;
                lastChargeWall = h.collider;
                // A door being waited on or just slammed holds the body in place without counting
                // as a stop, so the charge carries on once the door swings open.
                if (WaitingForDoor(h.collider) || SlamDoor(h.collider))
                {
                    stopped = false;
                    return moved;
                }
                // Keeps a 0.01 m gap so the next cast does not start inside the wall.
                float move = Mathf.Clamp(h.distance - .01f, 0, magnitude);
                DamageSegment(actor.transform.position, dir, move);
                actor.transform.position += dir * move; moved += move;
                lastWallNormal = h.normal;
                Vector3 leftover = remaining - dir * move;
                WallSlideMath.Project(leftover.x, leftover.z, h.normal.x, h.normal.z, out float px, out float pz);
                remaining = new Vector3(px, 0, pz);
                // A nearly head-on hit leaves almost nothing to slide along, and that ends the
                // move.
                if (remaining.magnitude < .01f) { stopped = true; return moved; }
            }
            stopped = true;
            return moved;
        }
        /// <summary>
        /// Sweeps the body capsule up by rise plus 0.02 m and refuses if it meets a downward-facing
        /// environment surface. A surface already touched still allows the lift when lifting
        /// reduces the overlap.
        /// </summary>
        private bool CanRaiseBody(Vector3 origin,float rise){
            foreach(RaycastHit h in Physics.CapsuleCastAll(origin+Vector3.up*.55f,origin+Vector3.up*MotionBodyTop(),WallRadius,Vector3.up,rise+.02f,StartOfRound.Instance.collidersAndRoomMask,QueryTriggerInteraction.Ignore)){
                if(IsEnvironmentFloor(h.collider)&&h.normal.y<-.1f&&(h.distance>.001f||!MovingOutOfContact(h.collider,origin,Vector3.up*(rise+.02f))))
                {
                    lastChargeWall=h.collider;
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Decides whether a blocking obstacle is a climbable step. Rays every 0.04 m along the
        /// move, at the centre and at both body edges, find the highest walkable surface within
        /// maximumRise (1.25 m while charging, turning or winding up, 0.65 m otherwise). It fails
        /// for a step under 0.05 m, no floor on top, no headroom, a wall at the raised height, or a
        /// destination more than 0.1 m below the feet. With applyMovement false it only answers the
        /// question.
        /// </summary>
        private bool TryStairStep(Vector3 movement, RaycastHit obstacle, bool applyMovement = true) {
            Vector3 body = actor.transform.position;
            float maximumRise = rules.Current == ChargeState.Phase.Charging || rules.Current == ChargeState.Phase.Turning || rules.Current == ChargeState.Phase.Windup ? 1.25f : .65f;
            if (!IsEnvironmentFloor(obstacle.collider) || obstacle.distance > .001f && obstacle.point.y > body.y + maximumRise) return false;
            float stepHeight = 0f;
            float reach = movement.magnitude + WallRadius + .04f;
            // The extra 0.039 lets the final sample reach reach even when reach is not a multiple
            // of 0.04.
            for (float distance = .04f; distance <= reach + .039f; distance += .04f)
            {
                Vector3 check = body + movement.normalized * Mathf.Min(distance, reach);
                Vector3 side = Vector3.Cross(Vector3.up, movement.normalized) * WallRadius;
                for (int offset = -1; offset <= 1; offset++)
                    foreach (RaycastHit hit in Physics.RaycastAll(check + side * offset + Vector3.up * (maximumRise + .08f), Vector3.down, maximumRise + .1f, -1, QueryTriggerInteraction.Ignore))
                        if (IsEnvironmentFloor(hit.collider) && hit.normal.y >= .45f && hit.point.y > body.y && hit.point.y <= body.y + maximumRise)
                            stepHeight = Mathf.Max(stepHeight, hit.point.y - body.y);
            }
            if (stepHeight < .05f || stepHeight > maximumRise) return false;
            // Looks for a landing just past the body radius plus clearance on top of the step.
            Vector3 topSearch = body + Vector3.up * stepHeight + movement.normalized * (movement.magnitude + .42f + .1f);
            if (!ChargeFloor(topSearch, out Vector3 top)) return false;
            if (!CanRaiseBody(body, stepHeight)) return false;
            Vector3 raised = body + Vector3.up * (stepHeight + .01f);
            if (NearestWall(raised, movement.normalized, movement.magnitude + .01f, out _)) return false;
            bool advances = ChargeFloor(raised + movement, out Vector3 destinationFloor) || ChargeFloor(body + movement, out destinationFloor);
            // Only a charge may step on into unsupported space; the fall phase handles what
            // follows.
            if (!advances && !(rules.Current == ChargeState.Phase.Charging)) return false;
            if (advances && destinationFloor.y < body.y - .1f) return false;
            if (applyMovement)
            {
                DamageSegment(raised, movement.normalized, movement.magnitude);
                actor.transform.position = raised + movement;
            }
            return true;
        }
        /// <summary>
        /// Puts the rules into repositioning and tries to restore the agent onto the NavMesh. If
        /// that works, it walks to a short recovery point away from the wall; otherwise
        /// RecoveryTick retries every second.
        /// </summary>
        private void BeginWallRecovery() {
            StartRecoveryWatch();
            recoveryStartedAt = Time.time;
            recoveryAttempts = 0;
            rules.BeginRepositioning();
            recoveryStart = actor.transform.position;
            recoveryPosition = recoveryStart;
            if (!RestoreWalking()) {
                recoveryCheckAt = Time.time + 1f;
                return;
            }
            agent.updateRotation = false;
            agent.isStopped = false;
            recoveryCheckAt = Time.time + 1f;
            ChooseRecoveryPath();
            Logger.LogInfo("JQ_WALL_RECOVERY: repositioning before next windup");
        }
        /// <summary>
        /// Also moves the agent's simulated position there while the transform is driven manually,
        /// so the agent stays in step with the body.
        /// </summary>
        private void RememberWalkable() {
            if (!actor) return;
            if (NavMesh.SamplePosition(actor.transform.position, out NavMeshHit h, .3f, -1) && Mathf.Abs(h.position.y - actor.transform.position.y) < .3f) {
                Vector3 offset = h.position - actor.transform.position;offset.y=0;
                if (offset.sqrMagnitude>=.04f)return;
                lastWalkablePosition = h.position;
                hasWalkablePosition = true;
                if (agent.enabled && agent.isOnNavMesh && !agent.updatePosition) agent.nextPosition = h.position;
            }
        }
        /// <summary>
        /// Walks back along chargeTrail at roaming speed, discarding crumbs already reached within
        /// 0.1 m horizontally and 0.7 m vertically. With no crumbs left, it heads for
        /// lastWalkablePosition when that is within 4 m, stepping up onto higher floor first.
        /// </summary>
        private void RetreatToWalkable() {
            while (chargeTrail.Count > 0) {
                Vector3 delta = chargeTrail[chargeTrail.Count - 1] - actor.transform.position;
                float verticalGap = Mathf.Abs(delta.y);delta.y=0;
                // Pruning stops at the first crumb not yet reached.
                if (delta.sqrMagnitude >= .01f || verticalGap > .7f) break;
                chargeTrail.RemoveAt(chargeTrail.Count - 1);
            }
            if (chargeTrail.Count > 0) {
                Vector3 toward = chargeTrail[chargeTrail.Count - 1] - actor.transform.position; toward.y = 0;
                SlideStep(Vector3.ClampMagnitude(toward, roam * Time.deltaTime), out _, out _);
                return;
            }
            if (!hasWalkablePosition) return;
            Vector3 desired = lastWalkablePosition - actor.transform.position;
            desired.y = 0;
            if (desired.magnitude > 4) return;
            Vector3 point = actor.transform.position + Vector3.ClampMagnitude(desired, roam * Time.deltaTime);
            if (!ChargeFloor(point, out Vector3 floor)) return;
            float baseY = actor.transform.position.y;
            if (floor.y > baseY) actor.transform.position = new Vector3(actor.transform.position.x, floor.y, actor.transform.position.z);
            bool wall, contact, supported;
            SlideSubstep(Vector3.ClampMagnitude(desired, roam * Time.deltaTime), out wall, out contact, out supported, false);
            if (ChargeFloor(actor.transform.position, out floor)) actor.transform.position = floor;
        }
        /// <summary>
        /// Tests the body position, then 32 points in four rings of eight directions at 0.2, 0.3,
        /// 0.4 and 0.5 m. A point needs NavMesh within 0.55 m of height, no unclimbable wall on the
        /// way, and a physical floor close to it. The first one that warps becomes the agent's
        /// position with agent-driven movement. Example: pass 9 is angle 2 pi at radius 0.3.
        /// </summary>
        private bool RestoreWalking() {
            Vector3 center = actor.transform.position;
            for (int pass = 0; pass < 33; pass++) {
                float angle = (pass - 1) * Mathf.PI * .25f;
                Vector3 sample = pass == 0 ? center : center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (.2f + .1f * ((pass - 1) / 8));
                if (!NavMesh.SamplePosition(sample, out NavMeshHit h, .45f, NavMesh.AllAreas) || Mathf.Abs(h.position.y - center.y) > .55f) continue;
                Vector3 offset = h.position - center; offset.y = 0;
                if (offset.sqrMagnitude > .0001f && NearestWall(center, offset.normalized, offset.magnitude, out RaycastHit stairWall) && !TryStairStep(offset, stairWall, false)) continue;
                if (!ChargeFloor(h.position, out Vector3 floor) || h.position.y - floor.y > .55f || floor.y - h.position.y > .3f) continue;
                // The agent must be enabled to warp; a failed warp just moves on to the next
                // candidate.
                agent.enabled = true;
                if (!agent.Warp(h.position)) continue;
                actor.transform.position = h.position;
                agent.updatePosition = true;
                agent.updateRotation = false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Scores 24 NavMesh points at 1.25 and 2.5 m around the body. Each must be at least 0.4 m
        /// away and reachable by a complete path under 7 m that no closed door blocks. Free space
        /// toward the last sighting (or forward), weighted by 4, dominates; alignment with the last
        /// wall normal adds up to 1, and each metre of path subtracts 0.2. Example: 1 m clear,
        /// fully aligned, 2 m path scores 4 + 1 - 0.4 = 4.6. It returns false when no point
        /// qualifies.
        /// </summary>
        private bool ChooseRecoveryPath() {
            recoveryAttempts++;
            Vector3 center = actor.transform.position;
            float best = -9999; Vector3 bestPoint = center;
            NavMeshPath path = new NavMeshPath();
            for (int ring = 0; ring < 2; ring++) {
                for (int i = 0; i < 12; i++) {
                    float angle = i * Mathf.PI / 6f;
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (ring == 0 ? 1.25f : 2.5f);
                    if (!NavMesh.SamplePosition(center + offset, out NavMeshHit h, .6f, NavMesh.AllAreas) || (h.position - center).sqrMagnitude < .16f) continue;
                    if (!NavMesh.CalculatePath(center, h.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete || WalkPathBlockedByDoor(path)) continue;
                    float length = 0;
                    for (int c = 1; c < path.corners.Length; c++) length += Vector3.Distance(path.corners[c - 1], path.corners[c]);
                    if (length > 7) continue;
                    Vector3 toward = target ? lastSeenPosition - h.position : actor.transform.forward; toward.y = 0;
                    float exit = NearestWall(h.position, toward.normalized, 1, out RaycastHit exitHit) ? exitHit.distance : 1;
                    float score = exit * 4 + Vector3.Dot(offset.normalized, lastWallNormal) - length * .2f;
                    if (score > best) { best = score; bestPoint = h.position; }
                }
            }
            if (best <= -9998) return false;
            agent.SetDestination(bestPoint);
            return true;
        }
        /// <summary>
        /// Repositioning loop. After the failsafe runs, it gives up after 4 s or four path choices,
        /// resuming pursuit if walking can be restored. Off the NavMesh it retreats along crumbs
        /// and retries restoration every second. Arriving within 0.25 m of a point more than 0.4 m
        /// from the start ends repositioning; a charge is requested only when the target is visible
        /// and a charge route exists. A stuck walk picks a new path each second.
        /// </summary>
        private void RecoveryTick() {
            if (RecoveryFailsafe()) return;
            if (Time.time - recoveryStartedAt > 4f || recoveryAttempts >= 4) {
                if (agent.enabled && agent.isOnNavMesh && agent.updatePosition) { ResumePursuitAfterRecovery(); return; }
                if (RestoreWalking()) { ResumePursuitAfterRecovery(); return; }
                Logger.LogWarning("JQ_RECOVERY_RETRACE: position=" + actor.transform.position + " walkingAnchor=" + (hasWalkablePosition ? lastWalkablePosition.ToString() : "none") + " breadcrumbs=" + chargeTrail.Count);
                // Restarts the timeout window so the retreat keeps running instead of retrying
                // every frame.
                recoveryStartedAt = Time.time;
                recoveryAttempts = 0;
            }
            if (!agent.enabled || !agent.isOnNavMesh || !agent.updatePosition) {
                RetreatToWalkable();
                // Roaming chatter continues while stranded, under the same kill and dialogue gates
                // as RoamingTick.
                if (killQueue.Count == 0 && Time.time >= roamVoiceAt && Time.time >= roamingAfterKillUntil && Time.time >= dialogueUntil) {
                    Say(PickVoice(11, 11, ref previousRoaming), false, actor.transform.position);
                    roamVoiceAt = Time.time + UnityEngine.Random.Range(25f, 45f);
                }
                if (Time.time < recoveryCheckAt) return;
                recoveryCheckAt = Time.time + 1;
                if (!RestoreWalking()) return;
                agent.isStopped = false;
                ChooseRecoveryPath();
            }
            if (RoamingDoorTick()) return;
            if (agent.velocity.sqrMagnitude > .01f) actor.transform.rotation = Quaternion.RotateTowards(actor.transform.rotation, Quaternion.LookRotation(agent.velocity.normalized), turn * Time.deltaTime);
            if (!agent.pathPending && agent.remainingDistance < .25f && (actor.transform.position - recoveryStart).sqrMagnitude > .16f) {
                agent.isStopped = true; agent.ResetPath();
                // During the charge retry cooldown it returns to walking pursuit instead of
                // preparing another charge.
                if (Time.time < chargeRetryAt) ResumePursuitAfterRecovery();
                else rules.FinishRepositioning(target && KnownTargetVisible(target) && ChargeRoute(lastSeenPosition));
            }
            else if (Time.time >= recoveryCheckAt) {
                if ((actor.transform.position - recoveryPosition).sqrMagnitude < .01f || !agent.hasPath) ChooseRecoveryPath();
                recoveryPosition = actor.transform.position; recoveryCheckAt = Time.time + 1f;
            }
        }
        /// <summary>
        /// Ends repositioning without a charge and blocks charges for 3 s. It walks to the last
        /// sighting if that is under 8 s old, and searches otherwise.
        /// </summary>
        private void ResumePursuitAfterRecovery() {
            agent.isStopped = false;
            agent.ResetPath();
            rules.FinishRepositioning(false);
            chargeRetryAt = Time.time + 3;
            repathAt = Time.time + 1;
            if (!(Time.time - lastSeenAt < 8 && WalkTo(lastSeenPosition))) FindSearchDestination();
            Logger.LogInfo("JQ_RECOVERY_FALLBACK: walking/searching; remembered target=" + (target ? target.playerClientId.ToString() : "none"));
        }
        /// <summary>
        /// A player counts as seen only when inside the forward cone, alive and controlled, inside
        /// the facility, within visionRange, not flagged by the optional external tool, and not
        /// occluded.
        /// </summary>
        private bool Visible(PlayerControllerB p) {
            return p && InVisionCone(p) && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory && (p.transform.position - actor.transform.position).sqrMagnitude < visionRange * visionRange && !ImperiumHidden(p) && !Occluded(p);
        }
        /// <summary>
        /// Like Visible, but drops the cone check for the current target until
        /// recognizeTargetUntil, which is set for 10 s after a charge; the actor thus keeps
        /// tracking a target it has turned away from.
        /// </summary>
        private bool KnownTargetVisible(PlayerControllerB p)
        {
            return p && (Visible(p) || Time.time < recognizeTargetUntil && p == target && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory && !ImperiumHidden(p) && (p.transform.position - actor.transform.position).sqrMagnitude < visionRange * visionRange && !Occluded(p));
        }
        /// <summary>
        /// Approves a straight charge only when the NavMesh path is complete, ends within 0.65 m of
        /// the destination height, and keeps every corner within 0.65 m of the straight line, from
        /// 0.3 m behind the start to 0.3 m past the goal. A missing path or a corner off the line
        /// falls back to OpenGapCharge. Example: a corner 1 m to the side sends the decision to
        /// OpenGapCharge.
        /// </summary>
        private bool ChargeRoute(Vector3 destination) {
            Vector3 actorPosition = actor.transform.position;
            Vector3 delta = destination - actorPosition;
            delta.y = 0f;
            if (delta.sqrMagnitude < .01f) return false;
            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(actorPosition, destination, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) return OpenGapCharge(destination);
            if (path.corners.Length == 0 || Mathf.Abs(path.corners[path.corners.Length - 1].y - destination.y) > .65f) return false;
            Vector3 travel = delta.normalized;
            foreach (Vector3 corner in path.corners)
            {
                Vector3 step = corner - actorPosition;
                step.y = 0f;
                float along = Vector3.Dot(step, travel);
                if (along < -.3f || along > delta.magnitude + .3f || (step - travel * along).magnitude > .65f)
                    return OpenGapCharge(destination);
            }
            return true;
        }
        /// <summary>
        /// Skipped during committed attacks and falls. It picks the nearest visible player not
        /// rejected and lets TargetPriority.SwitchToVisible decide whether to switch; switching
        /// during turning drops the aim. When the target is no longer known to be visible, the aim
        /// stops. The target itself is forgotten only when dead, gone, hidden or unseen for 8 s.
        /// During turning and windup, the aim is also dropped when no charge route reaches the last
        /// sighting.
        /// </summary>
        private void UpdateAwareness() {
            if (rules.AttackCommitted || rules.Current == ChargeState.Phase.Falling) return;
            PlayerControllerB best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts) {
                if (TemporarilyRejected(p) || !Visible(p)) continue;
                float distance = (p.transform.position - actor.transform.position).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = p; }
            }
            bool knownVisible = target && !TemporarilyRejected(target) && KnownTargetVisible(target);
            if (best && TargetPriority.SwitchToVisible(knownVisible, best == target, target ? (target.transform.position - actor.transform.position).sqrMagnitude : float.PositiveInfinity, bestDistance))
            {
                if (target != best && rules.Current == ChargeState.Phase.Turning)
                {
                    rules.LoseTarget();
                    CancelPreparatoryVoice();
                }
                target = best; lastSeenPosition = best.transform.position; lastSeenAt = Time.time;
            }
            else if (target && !knownVisible) {
                if (target.isPlayerDead || !target.isPlayerControlled || !target.isInsideFactory || ImperiumHidden(target) || Time.time - lastSeenAt > 8f) target = null;
                rules.LoseTarget();
                CancelPreparatoryVoice();
                if (rules.Current == ChargeState.Phase.Roaming && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
            }
            if (target && KnownTargetVisible(target)) { lastSeenPosition = target.transform.position; lastSeenAt = Time.time; }
            if (target && (rules.Current == ChargeState.Phase.Turning || rules.Current == ChargeState.Phase.Windup) && !ChargeRoute(lastSeenPosition)) { rules.LoseTarget(); CancelPreparatoryVoice(); agent.isStopped = false; }
        }
        /// <summary>
        /// Looks only along the first path leg, up to 3 m. The path is blocked when the nearest
        /// wall there is a closed door that is locked or has no animation component.
        /// </summary>
        private bool WalkPathBlockedByDoor(NavMeshPath path) {
            if (path.corners.Length < 2) return false;
            Vector3 origin = actor.transform.position;
            Vector3 direction = path.corners[1] - origin; direction.y = 0;
            if (direction.sqrMagnitude <= .01f || !NearestWall(origin, direction.normalized, Mathf.Min(direction.magnitude, 3), out RaycastHit wall)) return false;
            DoorLock door = FindDoor(wall.collider);
            return door && !DoorIsOpen(door) && (door.isLocked || !DoorAnimation(door));
        }
        /// <summary>
        /// Walks only while the agent drives the transform. The goal is projected onto the NavMesh
        /// and rejected when within 0.5 m. It then passes through the AI's SetDestinationToPosition
        /// and is re-pathed by the agent, so a partial or door-blocked path is refused before it is
        /// set.
        /// </summary>
        private bool WalkTo(Vector3 position) {
            if (!agent.enabled || !agent.isOnNavMesh || !agent.updatePosition) return false;
            if (!ProjectWalkingGoal(position, out Vector3 safeGoal) || (safeGoal - actor.transform.position).sqrMagnitude < .25f) return false;
            JunkerQueenAI ai = actor.GetComponent<JunkerQueenAI>();
            ai.agentMask = agent.areaMask;
            if (ai.path1 == null) ai.path1 = new NavMeshPath();
            if (!ai.SetDestinationToPosition(safeGoal, true)) return false;
            NavMeshPath corridor = new NavMeshPath();
            if (!agent.CalculatePath(ai.destination, corridor) || corridor.status != NavMeshPathStatus.PathComplete || WalkPathBlockedByDoor(corridor)) return false;
            agent.isStopped = false;
            return agent.SetPath(corridor);
        }
        /// <summary>
        /// Listens for players, then starts detection when the target is known visible, the retry
        /// cooldown has passed and a charge route exists. Otherwise it handles doors, faces the
        /// walking direction, and re-paths at most once a second: toward the last sighting while a
        /// target exists or was seen under 8 s ago, else to a search point. A stall means a path
        /// exists but the body moved under 0.1 m in 1.5 s.
        /// </summary>
        private void RoamingTick(float dt) {
            ListenForNearbySteps();
            if (target && Time.time >= chargeRetryAt && KnownTargetVisible(target) && ChargeRoute(lastSeenPosition))
            {
                rules.Detect();
                agent.isStopped = true;
                agent.ResetPath();
                return;
            }
            if (RoamingDoorTick()) return;
            if (agent.velocity.sqrMagnitude > .01f) actor.transform.rotation = Quaternion.RotateTowards(actor.transform.rotation, Quaternion.LookRotation(agent.velocity.normalized), turn * dt);
            bool stalled = false;
            if (Time.time >= walkCheckAt) { stalled = agent.hasPath && (actor.transform.position - walkCheckPosition).sqrMagnitude < .01f; walkCheckPosition = actor.transform.position; walkCheckAt = Time.time + 1.5f; }
            if (Time.time >= repathAt && ((target || Time.time - lastSeenAt < 8) || stalled || !agent.hasPath || agent.remainingDistance < .5f)) {
                repathAt = Time.time + 1.0f;
                // A failed walk toward a known target marks it unreachable for 8 s before
                // searching.
                if (!((target || Time.time - lastSeenAt < 8) && !stalled && WalkTo(lastSeenPosition))) {
                    if (target) RejectCurrentGoal();
                    agent.ResetPath();
                    FindSearchDestination();
                }
            }
            // Roaming lines play only with no kill queued, no target, no sighting in 8 s, and
            // after both the post-kill quiet period and current dialogue.
            if (killQueue.Count == 0 && !target && Time.time - lastSeenAt > 8f && Time.time >= roamVoiceAt && Time.time >= roamingAfterKillUntil && Time.time >= dialogueUntil) {
                Say(PickVoice(11, 11, ref previousRoaming), false, actor.transform.position);
                roamVoiceAt = Time.time + UnityEngine.Random.Range(25f, 45f);
            }
        }
        /// <summary>
        /// When a closed, unlocked, animated door lies within 0.8 m along the steering direction,
        /// it halts the agent for roamingDoorDelay seconds. It then opens the door through the
        /// animation, the server RPC and the local call, and sets a 0.5 s wait during which the
        /// door's trigger still blocks movement. Returns true while handling a door, so callers
        /// skip the rest of their tick.
        /// </summary>
        private bool RoamingDoorTick() {
            if (!agent.enabled || !agent.hasPath) { roamingDoor = null; return false; }
            Vector3 toward = agent.steeringTarget - actor.transform.position; toward.y = 0;
            DoorLock door = null;
            if (toward.sqrMagnitude > .001f && NearestWall(actor.transform.position, toward.normalized, 1.2f, out RaycastHit obstruction))
            {
                DoorLock candidate = FindDoor(obstruction.collider);
                if (candidate && !DoorIsOpen(candidate) && obstruction.distance < .8f && !candidate.isLocked && DoorAnimation(candidate)) door = candidate;
            }
            if (!door)
            {
                if (roamingDoor) { roamingDoor = null; agent.isStopped = false; }
                return false;
            }
            // A new door restarts the delay; the same door keeps its deadline across frames.
            if (roamingDoor != door) { roamingDoor = door; roamingDoorReady = Time.time + roamingDoorDelay; }
            agent.isStopped = true;
            if (Time.time < roamingDoorReady) return true;
            AnimatedObjectTrigger animation = DoorAnimation(door);
            animation.TriggerAnimationNonPlayer(true, true, false);
            door.OpenDoorAsEnemyServerRpc();
            door.OpenDoorAsEnemy(true);
            doorWaitUntil[door] = Time.time + .5f;
            roamingDoor = null; agent.isStopped = false;
            Logger.LogInfo("JQ_ROAM_DOOR_OPEN: waited " + roamingDoorDelay + " seconds: " + door.name);
            return true;
        }
        /// <summary>
        /// Maps a collider to its DoorLock. Names containing frame, threshold, floor, stair or step
        /// never count unless the collider carries the component itself, so these stay walkable.
        /// Otherwise a DoorLock among the parents wins. A name containing door then searches up to
        /// two parent levels for exactly one DoorLock; finding several counts as none.
        /// </summary>
        private DoorLock FindDoor(Collider collider) {
            string lowerName = collider.name.ToLowerInvariant();
            if (!collider.GetComponent<DoorLock>() &&
                (lowerName.Contains("frame") || lowerName.Contains("threshold") || lowerName.Contains("floor") || lowerName.Contains("stair") || lowerName.Contains("step")))
                return null;
            DoorLock direct = collider.GetComponentInParent<DoorLock>();
            if (direct) return direct;
            if (lowerName.Contains("door"))
            {
                Transform parent = collider.transform.parent;
                for (int levels = 0; levels < 2 && parent; levels++, parent = parent.parent)
                {
                    DoorLock[] nearby = parent.GetComponentsInChildren<DoorLock>();
                    if (nearby.Length == 1) return nearby[0];
                }
            }
            return null;
        }
        private AnimatedObjectTrigger DoorAnimation(DoorLock door) { return door.GetComponent<AnimatedObjectTrigger>(); }
        /// <summary>
        /// Open means the animation trigger's boolValue is set; a door without that component
        /// always counts as closed.
        /// </summary>
        private bool DoorIsOpen(DoorLock door) { AnimatedObjectTrigger animation = DoorAnimation(door); return animation && animation.boolValue; }
        private bool WaitingForDoor(Collider collider)
        {
            DoorLock door = FindDoor(collider);
            return door && doorWaitUntil.TryGetValue(door, out float until) && Time.time < until;
        }
        /// <summary>
        /// Restores the door animator's speed 0.3 s after a slam, if the animator still exists.
        /// </summary>
        private IEnumerator RestoreDoorSpeed(Animator animator,float speed) { yield return new WaitForSeconds(.3f); if(animator)animator.speed=speed; }
        /// <summary>
        /// Opens a closed door the charge runs into, once per door per charge. It unlocks the door
        /// first when locked and triples its animator speed for 0.3 s. A 0.18 s wait holds the
        /// slide while the door swings. Missing, open, already slammed or animation-less doors
        /// return false and stop the charge as walls.
        /// </summary>
        private bool SlamDoor(Collider collider) {
            DoorLock door = FindDoor(collider);
            if (!door || slammedDoors.Contains(door) || DoorIsOpen(door)) return false;
            AnimatedObjectTrigger animation = DoorAnimation(door);
            if (!animation) { Logger.LogWarning("JQ_DOOR_NO_ANIMATOR: treating as solid wall"); return false; }
            slammedDoors.Add(door);
            doorWaitUntil[door] = Time.time + .18f;
            if (door.isLocked) door.UnlockDoorServerRpc();
            if (animation.triggerAnimator)
            {
                float restore = animation.triggerAnimator.speed;
                animation.triggerAnimator.speed = 3f;
                StartCoroutine(RestoreDoorSpeed(animation.triggerAnimator, restore));
            }
            animation.TriggerAnimationNonPlayer(true, true, false);
            door.OpenDoorAsEnemyServerRpc();
            door.OpenDoorAsEnemy(true);
            Logger.LogInfo("JQ_DOOR_SLAM: native animation + network state, waiting for physical opening: " + door.name);
            return true;
        }
        /// <summary>
        /// Among floor hits level enough, environmental, and within 1.25 m of the requested height,
        /// it picks the NavMesh point closest to the request whose height matches its hit within
        /// 0.25 m. Failing that, it accepts NavMesh directly under the request, within 0.02 m
        /// horizontally and 0.25 m vertically; otherwise the spawn is rejected.
        /// </summary>
        private bool GroundedSpawn(Vector3 requested, out Vector3 placement)
        {
            placement = requested;
            float best = float.PositiveInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(requested + Vector3.up * 1.5f, Vector3.down, 3, -1, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < .7f || !IsEnvironmentFloor(h.collider) || Mathf.Abs(h.point.y - requested.y) > 1.25f) continue;
                if (NavMesh.SamplePosition(h.point, out NavMeshHit nav, .75f, NavMesh.AllAreas) && Mathf.Abs(nav.position.y - h.point.y) < .25f)
                {
                    float distance = Vector3.Distance(nav.position, requested);
                    if (distance < best) { best = distance; placement = nav.position; }
                }
            }
            if (!float.IsPositiveInfinity(best)) return true;
            if (!NavMesh.SamplePosition(requested, out NavMeshHit floor, .3f, -1) || Mathf.Abs(floor.position.y - requested.y) > .25f) return false;
            Vector3 offset = floor.position - requested; offset.y = 0;
            if (offset.sqrMagnitude > .0004f) return false;
            placement = floor.position;
            return true;
        }
        private Type imperiumType;
        private bool imperiumLookedUp;
        private bool imperiumWarning;
        /// <summary>
        /// Looks the optional type up by name across loaded assemblies once per controller and
        /// caches the result. If present, it reads two fields of the type's static player manager
        /// holding sets of client ids, and hides players listed in either. Any reflection error
        /// returns false and is logged once.
        /// </summary>
        private bool ImperiumHidden(PlayerControllerB p)
        {
            try
            {
                if (!imperiumLookedUp)
                {
                    imperiumLookedUp = true;
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) { imperiumType = assembly.GetType("Imperium.Imperium"); if (imperiumType != null) break; }
                }
                if (imperiumType == null) return false;
                object manager = imperiumType.GetProperty("PlayerManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                if (manager == null) return false;
                foreach (string name in new[] { "untargetablePlayers", "invisiblePlayers" })
                {
                    object flag = manager.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(manager);
                    HashSet<ulong> ids = flag?.GetType().GetProperty("Value")?.GetValue(flag) as HashSet<ulong>;
                    if (ids != null && ids.Contains(p.actualClientId)) return true;
                }
            }
            catch (Exception ex) { if (!imperiumWarning) { imperiumWarning = true; Logger.LogWarning("JQ_IMPERIUM_FLAGS: " + ex.Message); } }
            return false;
        }
        /// <summary>
        /// Tests lines from 2.6 m above the actor to the player's camera in both directions,
        /// because physics rays do not report back faces of mesh colliders by default. A closed
        /// door along the line, trigger colliders included, also blocks sight.
        /// </summary>
        private bool Occluded(PlayerControllerB p) {
            Vector3 from = actor.transform.position + Vector3.up * 2.6f, to = p.gameplayCamera.transform.position;
            int mask = StartOfRound.Instance.collidersAndRoomMask;
            if (Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore) || Physics.Linecast(to, from, mask, QueryTriggerInteraction.Ignore)) return true;
            Vector3 delta = to - from;
            foreach (RaycastHit h in Physics.RaycastAll(from, delta.normalized, delta.magnitude, -1, QueryTriggerInteraction.Collide))
            {
                if (h.collider.transform.IsChildOf(actor.transform) || h.collider.GetComponentInParent<PlayerControllerB>()) continue;
                DoorLock door = FindDoor(h.collider);
                if (door && !DoorIsOpen(door)) return true;
            }
            return false;
        }
        private AudioClip rampageBell;
        private AudioSource rampageSound;
        /// <summary>
        /// A failure is logged and leaves the bell null, which PlayRampageSound treats as silence.
        /// </summary>
        private void LoadRampageSound() {
            string path = Path.Combine(owner.AssetFolder, "RampageBell.wav");
            try { rampageBell = LoadPcmAudio(path, "Rampage original bell 2B1591"); Logger.LogInfo("JQ_RAMPAGE_BELL_READY: " + rampageBell.length + " seconds"); }
            catch (Exception ex) { Logger.LogError("Could not load Rampage bell: " + ex); }
        }
        /// <summary>
        /// Reads a WAV from an embedded resource named after the file, falling back to the file on
        /// disk, and walks its RIFF chunks. Only mono 16-bit PCM at 48 kHz with a non-empty data
        /// chunk of at most 10,000,000 bytes is accepted; anything else throws
        /// InvalidDataException. Samples are little-endian and scaled by 1/32768 into the -1 to 1
        /// range.
        /// </summary>
        private AudioClip LoadPcmAudio(string path, string clipName) {
            Stream source = typeof(Plugin).Assembly.GetManifestResourceStream("JunkerQueen.Audio." + Path.GetFileName(path)) ?? File.OpenRead(path);
            using (BinaryReader r = new BinaryReader(source)) {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF");
                r.ReadUInt32(); if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Missing WAVE");
                ushort format = 0, channels = 0, bits = 0; int rate = 0; byte[] pcm = null;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length) {
                    string chunk = new string(r.ReadChars(4)); uint size = r.ReadUInt32(); long next = r.BaseStream.Position + size;
                    if (next > r.BaseStream.Length) throw new InvalidDataException("Truncated WAV chunk");
                    if (chunk == "fmt " && size >= 16) { format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadUInt32(); r.ReadUInt16(); bits = r.ReadUInt16(); }
                    else if (chunk == "data") { if (size > 10000000u) throw new InvalidDataException("Oversized WAV"); pcm = r.ReadBytes((int)size); }
                    // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one
                    // padding byte.
                    r.BaseStream.Position = next + (size & 1);
                }
                if (format != 1 || channels != 1 || bits != 16 || rate != 48000 || pcm == null || pcm.Length == 0 || pcm.Length % 2 != 0) throw new InvalidDataException("Expected mono PCM16 48kHz bell");
                float[] samples = new float[pcm.Length / 2];
                // Example: bytes 0x00 then 0x40 form 16384, which becomes 0.5.
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768f;
                AudioClip clip = AudioClip.Create(clipName, samples.Length, 1, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }
        /// <summary>
        /// Replaces any bell still sounding with a new source 1.6 m above the event point,
        /// following the actor when one exists. It uses linear rolloff from 2 to 30 m with the same
        /// hard distance cutoff as the voices.
        /// </summary>
        private void PlayRampageSound(Vector3 position) {
            if (!rampageBell) return;
            if (rampageSound) Destroy(rampageSound.gameObject);
            GameObject soundObject = new GameObject("JunkerQueenRampageBell");
            soundObject.transform.position = position + Vector3.up * 1.6f;
            if (actor) soundObject.transform.SetParent(actor.transform, true);
            rampageSound = soundObject.AddComponent<AudioSource>();
            rampageSound.spatialBlend = 1f; rampageSound.minDistance = 3f; rampageSound.maxDistance = 40f; rampageSound.rolloffMode = AudioRolloffMode.Logarithmic; rampageSound.dopplerLevel = 0f;
            ConfigureSpatialVoice(rampageSound, 30f, 2f);
            ApplyVoiceDistance(rampageSound, 30f);
            rampageSound.mute = !LocalListenerInside();
            rampageSound.PlayOneShot(rampageBell, 1.5f);
            Destroy(soundObject, rampageBell.length + .2f);
        }
        private Dictionary<ulong, Vector3> previousStepPositions = new Dictionary<ulong, Vector3>();
        /// <summary>
        /// Every 0.2 s, compares each eligible player's position with the last sample. A player who
        /// moved more than 0.05 m and stands within the step range for their crouch and sprint
        /// state makes a noise: 0.08 loud when crouching, 0.35 otherwise. Every 0.75 s while no
        /// target exists, speaking players within their voice range also make a noise. Meanwhile
        /// the actor turns toward the last heard position.
        /// </summary>
        private void ListenForNearbySteps() {
            if (Time.time >= stepCheckAt) {
                stepCheckAt = Time.time + .2f;
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts) {
                    if (!p || TemporarilyRejected(p) || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory || ImperiumHidden(p)) continue;
                    // A player's first sample only stores the position; movement needs two
                    // samples.
                    bool moved = previousStepPositions.TryGetValue(p.actualClientId, out Vector3 previous) && (p.transform.position - previous).sqrMagnitude > .0025f;
                    previousStepPositions[p.actualClientId] = p.transform.position;
                    float range = HearingRanges.Steps(p.isCrouching, p.isSprinting);
                    if (!target && moved && Vector3.Distance(p.transform.position, actor.transform.position) < range) Hear(actor.GetComponent<JunkerQueenAI>(), p.transform.position, p.isCrouching ? .08f : .35f, 0);
                }
            }
            if (!target && Time.time >= voiceCheckAt) {
                voiceCheckAt = Time.time + .75f;
                foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts) {
                    if (!p || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory || ImperiumHidden(p) || TemporarilyRejected(p)) continue;
                    VoicePlayerState voice = p.voicePlayerState;
                    if (voice == null || !voice.IsConnected || !voice.IsSpeaking) continue;
                    float range = HearingRanges.Voice(voice.Amplitude);
                    if (Vector3.Distance(p.transform.position, actor.transform.position) > range) continue;
                    // Loudness grows with range: a range of 24 gives (24 - 12) / 24 = 0.5, and any
                    // range under 14.4 gets the 0.1 floor.
                    Hear(actor.GetComponent<JunkerQueenAI>(), p.transform.position, Mathf.Max(.1f, (range - 12f) / 24f), 0);
                }
            }
            if (!target && Time.time < listenUntil)
            {
                Vector3 toward = heardPosition - actor.transform.position;
                toward.y = 0;
                if (toward.sqrMagnitude > .01f)
                    actor.transform.rotation = Quaternion.RotateTowards(actor.transform.rotation, Quaternion.LookRotation(toward), turn * Time.deltaTime);
            }
        }
        /// <summary>
        /// Flat XZ test against the actor's forward using visionDegrees, so height differences do
        /// not matter.
        /// </summary>
        private bool InVisionCone(PlayerControllerB player) {
            Vector3 toward = player.transform.position - actor.transform.position; toward.y = 0;
            return VisionCone.Contains(actor.transform.forward.x, actor.transform.forward.z, toward.x, toward.z, visionDegrees);
        }
        private float visionRange = 28f, visionDegrees = 120f;
        private float heardAt = -100f;
        /// <summary>
        /// Server-only reaction to noise near this actor. It is ignored during attacks and falls,
        /// when a target exists, for sounds under 0.06 loud or within 0.2 s of the last accepted
        /// one, and near a goal rejected in the last 8 s. Within the HearingRanges.Noise radius the
        /// actor turns toward the sound. Unless repositioning, it also walks to NavMesh near it and
        /// records the spot as the last sighting, so RoamingTick keeps heading there.
        /// </summary>
        internal void Hear(JunkerQueenAI ai, Vector3 position, float loudness, int repetitions) {
            // Within 1 m of a goal rejected less than 8 s ago.
            if (Time.time<rejectedGoalUntil&&(position-rejectedGoalPosition).sqrMagnitude<1)return;
            if (!ai.IsServer || ai.gameObject != actor || rules == null || rules.AttackCommitted || target || rules.Current == ChargeState.Phase.Falling) return;
            if (loudness < .06f || Time.time - heardAt < .2f) return;
            Vector3 ear = actor.transform.position + Vector3.up * 2.0f;
            bool blocked = Physics.Linecast(ear, position + Vector3.up, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
            float radius = HearingRanges.Noise(loudness, blocked);
            if (Vector3.Distance(actor.transform.position, position) > radius) return;
            Vector3 heading = position - actor.transform.position; heading.y = 0;
            if (heading.sqrMagnitude > .001f)
            {
                heardPosition = position; listenUntil = Time.time + 5f;
            }
            if (rules.Current == ChargeState.Phase.Repositioning) return;
            if (!agent.enabled || !agent.isOnNavMesh) return;
            if (!NavMesh.SamplePosition(position, out NavMeshHit goal, 1.2f, -1) || !WalkTo(goal.position)) return;
            heardAt = Time.time;
            lastSeenPosition = goal.position; lastSeenAt = Time.time; repathAt = Time.time + 1;
            Logger.LogInfo("JQ_NOISE_INVESTIGATE: position only; visual confirmation required");
        }
        /// <summary>
        /// Defaults that Initialize replaces with the plugin's settings.
        /// </summary>
        private float killDelay = 1.5f, roamingDoorDelay = 3f;
        private int previousKill = -1;
        private int pendingKillVoice = -1;
        /// <summary>
        /// One entry per confirmed kill; each is voiced once, in order, after killDelay.
        /// </summary>
        private readonly Queue<float> killQueue = new Queue<float>();
        private float killReadyAt, roamingAfterKillUntil;
        private AudioClip movementClip;
        private AudioSource movementSource;
        /// <summary>
        /// Maps the damage serial to the client id for hits sent to remote owners, so an
        /// acknowledgement is accepted only from the player that was hit.
        /// </summary>
        private readonly Dictionary<uint, ulong> pendingKillHits = new Dictionary<uint, ulong>();
        private string KillAckChannel;
        private float movementVolume = .55f;
        private void ClearKillDialogue()
        {
            killQueue.Clear(); pendingKillHits.Clear(); killReadyAt = 0f; roamingAfterKillUntil = 0f; pendingKillVoice = -1;
        }
        /// <summary>
        /// Readies the line at least killDelay after both now and the current dialogue; for
        /// example, dialogue ending in 2 s with a 1.5 s delay makes it ready in 3.5 s.
        /// </summary>
        private void QueueKill()
        {
            killQueue.Enqueue(Time.time);
            killReadyAt = Mathf.Max(killReadyAt, Mathf.Max(Time.time, dialogueUntil) + killDelay);
            Logger.LogInfo("JQ_KILL_CONFIRMED: queued elimination dialogue");
        }
        /// <summary>
        /// Server-side. It waits until killDelay after both the dialogue hold and the current clip
        /// end, then picks a kill line once. The same line is retried until Say plays it, so a
        /// protected charge line delays it rather than dropping it. Afterwards roaming chatter
        /// stays quiet for 10 to 16 s past the line, and the next kill line waits another
        /// killDelay.
        /// </summary>
        private void TickKillDialogue()
        {
            if (killQueue.Count == 0 || !actor) return;
            killReadyAt = Mathf.Max(killReadyAt, Mathf.Max(dialogueUntil, voicePlaybackUntil) + killDelay);
            if (Time.time < killReadyAt) return;
            if (pendingKillVoice < 0) pendingKillVoice = PickVoice(22, 8, ref previousKill);
            if (!Say(pendingKillVoice, false, actor.transform.position)) return;
            killQueue.Dequeue();
            pendingKillVoice = -1;
            roamingAfterKillUntil = dialogueUntil + UnityEngine.Random.Range(10f, 16f);
            roamVoiceAt = Mathf.Max(roamVoiceAt, roamingAfterKillUntil);
            killReadyAt = dialogueUntil + killDelay;
        }
        /// <summary>
        /// Damage is applied by the peer that owns the player. On this peer it checks the death
        /// transition directly to queue a kill line. Otherwise a serial-numbered request goes to
        /// that client, and its acknowledgement confirms any kill.
        /// </summary>
        private void SendDamage(PlayerControllerB p)
        {
            if (p.IsOwner)
            {
                bool wasAlive = !p.isPlayerDead;
                p.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, actor.transform.forward * 10f);
                if (wasAlive && p.isPlayerDead) QueueKill();
                return;
            }
            // Serials rise per controller, so receivers drop repeats and acknowledgements can be
            // matched.
            uint number = ++damageSerial;
            pendingKillHits[number] = p.actualClientId;
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(number);
                writer.WriteValueSafe(damage);
                registered.CustomMessagingManager.SendNamedMessage(DamageChannel, p.actualClientId, writer, NetworkDelivery.Reliable);
            }
        }
        private uint lastDamage, damageSerial;
        /// <summary>
        /// On the owning client, applies each server request once, ignoring serials not above the
        /// last one seen. It always replies with whether the local player died, so the server can
        /// clear the pending entry.
        /// </summary>
        private void ReceiveDamage(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !RoundGameplayReady() || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out uint number);
            reader.ReadValueSafe(out int amount);
            if (number <= lastDamage) return;
            lastDamage = number;
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            bool killed = false;
            if (local && !local.isPlayerDead)
            {
                local.DamagePlayer(amount, true, true, CauseOfDeath.Mauling, 0, false, Vector3.zero);
                killed = local.isPlayerDead;
            }
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(number); writer.WriteValueSafe(killed);
                registered.CustomMessagingManager.SendNamedMessage(KillAckChannel, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }
        /// <summary>
        /// Server-side: an acknowledgement counts only for a pending serial and only from the
        /// client it was sent to. The entry is removed once matched, and a kill queues a line while
        /// the actor exists.
        /// </summary>
        private void ReceiveKillAck(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !RoundGameplayReady() || !registered.IsServer) return;
            reader.ReadValueSafe(out uint number);
            reader.ReadValueSafe(out bool killed);
            if (!pendingKillHits.TryGetValue(number, out ulong expected) || expected != sender) return;
            pendingKillHits.Remove(number);
            if (killed && actor) QueueKill();
        }
        private void LoadMovementAudio()
        {
            // A missing scrape leaves movementClip null, which keeps UpdateMovementLoop silent.
            try { movementClip = LoadPcmAudio(Path.Combine(owner.AssetFolder, "MovementScrape.wav"), "Concrete movement scrape"); }
            catch (Exception exception) { Logger.LogWarning("Movement scrape unavailable: " + exception.Message); }
        }
        private void StopMovementLoop()
        {
            movementWanted = false;
            if (movementSource)
            {
                movementSource.Stop(); Destroy(movementSource.gameObject); movementSource = null;
            }
        }
        /// <summary>
        /// Creates the looping scrape source 0.15 m up on the actor the first time it is wanted.
        /// Whenever the actor, clip, wish or listener condition fails, it stops the source without
        /// destroying it.
        /// </summary>
        private void UpdateMovementLoop()
        {
            if (!actor || !movementClip || !movementWanted || !LocalListenerInside())
            {
                if (movementSource && movementSource.isPlaying) movementSource.Stop();
                return;
            }
            if (!movementSource)
            {
                GameObject sound = new GameObject("JunkerQueenMovementScrape");
                sound.transform.SetParent(actor.transform, false);
                sound.transform.localPosition = Vector3.up * .15f;
                movementSource = sound.AddComponent<AudioSource>();
                movementSource.playOnAwake = false; movementSource.loop = true; movementSource.clip = movementClip;
                movementSource.spatialBlend = 1f; movementSource.dopplerLevel = 0f; movementSource.rolloffMode = AudioRolloffMode.Logarithmic;
                movementSource.minDistance = 3f; movementSource.maxDistance = 22f; movementSource.volume = movementVolume;
            }
            if (!movementSource.isPlaying) movementSource.Play();
        }
        /// <summary>
        /// Server-side. Advancing means the agent walks faster than 0.05 m/s or the transform moved
        /// at all this tick; turning means the rotation changed by more than 0.02 degrees.
        /// MovementSoundRules.ShouldPlay combines these with the phase into movementWanted, which
        /// Broadcast forwards.
        /// </summary>
        private void SetMovementAudio(Vector3 before, Quaternion rotation)
        {
            bool advancing = agent && agent.enabled && agent.isOnNavMesh && !agent.isStopped && agent.velocity.sqrMagnitude > .0025f || (actor.transform.position - before).sqrMagnitude > .000001f;
            bool turning = Quaternion.Angle(rotation, actor.transform.rotation) > .02f;
            movementWanted = MovementSoundRules.ShouldPlay(rules.Current, advancing, turning);
            UpdateMovementLoop();
        }
        /// <summary>
        /// Per-client expiry of a rejection and the position where it happened; TemporarilyRejected
        /// lifts the block early once the player moves more than 0.5 m from there.
        /// </summary>
        private readonly Dictionary<ulong, float> rejectedPlayers = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, Vector3> rejectedPlayerPositions = new Dictionary<ulong, Vector3>();
        /// <summary>
        /// Instance ids of AI nodes the search already tried, each with the time it becomes
        /// eligible again.
        /// </summary>
        private readonly Dictionary<int, float> searchedNodes = new Dictionary<int, float>();
        /// <summary>
        /// Defaults that Initialize replaces; roam and turn also become the agent's speed and
        /// angular speed.
        /// </summary>
        private float roam = 1, turn = 60, windup = 1, speed = 33, range = 25;
        private int damage = 50;
        /// <summary>
        /// Removes both entries as soon as the player has moved, so a player who repositions can be
        /// targeted again before the 8 s pass.
        /// </summary>
        private bool TemporarilyRejected(PlayerControllerB player)
        {
            if (!player) return false;
            if (!rejectedPlayers.TryGetValue(player.actualClientId, out float until) || Time.time >= until) return false;
            if (rejectedPlayerPositions.TryGetValue(player.actualClientId, out Vector3 stuck) && (player.transform.position - stuck).sqrMagnitude > .25f)
            {
                rejectedPlayers.Remove(player.actualClientId); rejectedPlayerPositions.Remove(player.actualClientId);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Marks the last sighting and the current target unreachable for 8 s, drops the target and
        /// any aim, and clears the search cooldown so FindSearchDestination runs at once.
        /// </summary>
        private void RejectCurrentGoal() {
            rejectedGoalPosition = lastSeenPosition;
            rejectedGoalUntil = Time.time + 8f;
            if (target) { rejectedPlayers[target.actualClientId] = Time.time + 8f; rejectedPlayerPositions[target.actualClientId] = lastSeenPosition; }
            target = null; lastSeenAt = -100; listenUntil = 0; rules.LoseTarget(); CancelPreparatoryVoice();
            searchRetryAt = 0;
            Logger.LogInfo("JQ_UNREACHABLE_GOAL: searching elsewhere; retry if player moves or eight seconds elapse");
        }
        private float searchRetryAt, rejectedGoalUntil, recoveryEpisodeAt = -100f;
        private float visualBaseY, visualGroundAt, lastBlockedAt = -100f;
        private Vector3 rejectedGoalPosition;
        /// <summary>
        /// At most once a second, walks to the first interior AI node, starting from a random
        /// index, that was not tried in the last 12 s and is at least 1 m away. Nodes are marked
        /// tried even when the walk fails. Without a usable node it tries 24 points on rings of 2,
        /// 4 and 6 m at jittered angles. During the cooldown it only reports whether a path already
        /// exists.
        /// </summary>
        private bool FindSearchDestination()
        {
            if (Time.time < searchRetryAt) return agent.hasPath;
            searchRetryAt = Time.time + 1;
            RoundManager manager = RoundManager.Instance;
            GameObject[] nodes = manager ? manager.insideAINodes : null;
            if (nodes != null && nodes.Length > 0) {
                int start = UnityEngine.Random.Range(0, nodes.Length);
                for (int i = 0; i < nodes.Length; i++) {
                    GameObject node = nodes[(start + i) % nodes.Length];
                    if (!node) continue;
                    int id = node.GetInstanceID();
                    if (searchedNodes.TryGetValue(id, out float until) && Time.time < until) continue;
                    searchedNodes[id] = Time.time + 12f;
                    if ((node.transform.position - actor.transform.position).sqrMagnitude < 1f) continue;
                    if (WalkTo(node.transform.position)) return true;
                }
            }
            for (int ring = 1; ring <= 3; ring++) for (int i = 0; i < 8; i++) {
                float angle = (i + UnityEngine.Random.value) * Mathf.PI / 4f;
                Vector3 offset = actor.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * 2f;
                if (WalkTo(offset)) return true;
            }
            return false;
        }
        /// <summary>
        /// Uses NavMesh within 0.5 m of the point. Otherwise it casts 6 m down from just above the
        /// point and takes the nearest walkable floor with NavMesh within 0.5 m of its height, so a
        /// point above the floor resolves to the floor below.
        /// </summary>
        private bool ProjectWalkingGoal(Vector3 position, out Vector3 goal) {
            goal = position;
            if (NavMesh.SamplePosition(position, out NavMeshHit direct, .5f, NavMesh.AllAreas)) { goal = direct.position; return true; }
            float best = float.PositiveInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(position + Vector3.up * .15f, Vector3.down, 6f, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                if (IsEnvironmentFloor(h.collider) && h.normal.y >= .45f && h.distance < best && NavMesh.SamplePosition(h.point, out NavMeshHit grounded, .6f, NavMesh.AllAreas) && Mathf.Abs(grounded.position.y - h.point.y) <= .5f) { best = h.distance; goal = grounded.position; }
            return !float.IsPositiveInfinity(best);
        }
        private float shakeTravel, shakeSincePulse, nextChargeShake;
        private Vector3 shakePosition;
        private bool remoteCharging, shakeWasCharging;
        /// <summary>
        /// Static, so pulses from several controllers stay at least 0.25 s apart.
        /// </summary>
        private static float sharedShakeAt;
        /// <summary>
        /// Caches the last OpenGapCharge answer for 0.2 s while start and goal each move less than
        /// 0.2 m.
        /// </summary>
        private float gapCheckAt;
        private Vector3 gapStart, gapEnd;
        private bool gapClear;
        /// <summary>
        /// Runs on every peer: the server reads its own phase, and clients read the snapshot flag.
        /// It accumulates horizontal travel between frames and shakes the listener's camera after
        /// at least 1.5 m of charge and 3 m since the last pulse, with the listener within 24 m and
        /// 8 m of height. Closer than 7 m gives a big shake. The next pulse waits 0.4 to 0.65 s,
        /// longer with distance; 14 m gives 0.4 + 0.25 × 0.5 = 0.525 s.
        /// </summary>
        private void UpdateChargeShake()
        {
            NetworkManager network = NetworkManager.Singleton;
            bool charging = actor && (network && network.IsServer ? rules != null && rules.Current == ChargeState.Phase.Charging : remoteCharging);
            if (!charging) { shakeWasCharging = false; shakeSincePulse = shakeTravel = 0f; return; }
            Vector3 pulsePosition = actor.transform.position;
            // The first charging frame only sets the reference point, so travel before the charge
            // does not count.
            if (!shakeWasCharging) { shakeWasCharging = true; shakePosition = pulsePosition; shakeSincePulse = shakeTravel = 0f; return; }
            Vector3 travel = pulsePosition - shakePosition; travel.y = 0f;
            shakePosition = pulsePosition;
            float distance = travel.magnitude;
            // Movement under 0.005 m or over 5 m in one frame is not counted.
            if (distance < .005f || distance > 5f) return;
            shakeTravel += distance;
            shakeSincePulse += distance;
            if (shakeTravel < 1.5f || shakeSincePulse < 3f || Time.time < nextChargeShake || Time.time < sharedShakeAt || !LocalListenerInside() || !HUDManager.Instance) return;
            PlayerControllerB listener = ListeningPlayer();
            if (!listener) return;
            Vector3 between = pulsePosition - listener.transform.position; float directDistance = between.magnitude;
            if (directDistance > 24f || Mathf.Abs(between.y) > 8f) return;
            HUDManager.Instance.ShakeCamera(directDistance < 7f ? ScreenShakeType.Big : ScreenShakeType.Small);
            shakeSincePulse = 0f;
            sharedShakeAt = Time.time + .25f;
            nextChargeShake = Time.time + Mathf.Lerp(.4f, .65f, Mathf.InverseLerp(4f, 24f, directDistance));
        }
        /// <summary>
        /// Approves a straight charge without a NavMesh route when the goal is at least 1 m away,
        /// within 0.65 m of height, on floor and with no wall in between. It also needs two
        /// consecutive 0.5 m samples along the way with no floor. Example: a 3 m charge samples 0.5
        /// to 2.5 m, and misses at 1.0 and 1.5 approve it. Results are cached for 0.2 s.
        /// </summary>
        private bool OpenGapCharge(Vector3 destination) {
            Vector3 actorPosition = actor.transform.position;
            if (Time.time < gapCheckAt && (actorPosition - gapStart).sqrMagnitude < .04f && (destination - gapEnd).sqrMagnitude < .04f) return gapClear;
            gapCheckAt = Time.time + .2f; gapStart = actorPosition; gapEnd = destination; gapClear = false;
            if (Mathf.Abs(destination.y - actorPosition.y) > .65f || !ChargeFloor(destination, out _)) return false;
            Vector3 delta = destination - actorPosition; delta.y = 0;
            if (delta.magnitude < 1f || NearestWall(actorPosition, delta.normalized, delta.magnitude, out _)) return false;
            int consecutiveMisses = 0;
            for (float step = .5f; step < delta.magnitude; step += .5f)
            {
                if (!ChargeFloor(actorPosition + delta.normalized * step, out _))
                {
                    if (++consecutiveMisses >= 2) { gapClear = true; return true; }
                }
                else consecutiveMisses = 0;
            }
            return false;
        }
        private int blockedCharges;
        private Vector3 blockedAnchor;
        /// <summary>
        /// Counts blocked charges that fall within 20 s and 3 m of the first; the second one blocks
        /// charging for 8 s, so the actor walks instead.
        /// </summary>
        private void RecordBlockedCharge() {
            if (Time.time - lastBlockedAt > 20 || (actor.transform.position - blockedAnchor).sqrMagnitude > 9) blockedCharges = 0;
            if (blockedCharges == 0) blockedAnchor = actor.transform.position;
            lastBlockedAt = Time.time; blockedCharges++;
            if (blockedCharges >= 2) { chargeRetryAt = Time.time + 8; Logger.LogWarning("JQ_REPEATED_BLOCK: abandoning repeated charge route for native walking"); }
        }
        /// <summary>
        /// Starts a new episode when the last one began over 20 s ago or 3 m away, resetting the
        /// failsafe clock and candidate counter. Otherwise the episode continues, so repeated
        /// recoveries in one spot widen the failsafe search.
        /// </summary>
        private void StartRecoveryWatch()
        {
            if (Time.time - recoveryEpisodeAt > 20f || (actor.transform.position - recoveryProgressPosition).sqrMagnitude > 9f)
            {
                recoveryEpisodeAt = recoveryProgressAt = Time.time;
                recoveryRepairAt = Time.time + 3f;
                recoveryCandidate = 0;
            }
            recoveryProgressPosition = actor.transform.position;
        }
        /// <summary>
        /// Once the body has gone 3 s without moving 0.2 m, tries one candidate per 0.05 s.
        /// Candidate 0 is the last walkable point, then come breadcrumbs newest first, then 72
        /// points on six rings of 12 directions out to radius. The radius grows from 1.5 to 3 m
        /// after 8 s in the episode. Example: ring index 13 is ring 2 at angle pi/6, 1 m out when
        /// the radius is 3. An accepted point resumes pursuit.
        /// </summary>
        private bool RecoveryFailsafe()
        {
            if ((actor.transform.position - recoveryProgressPosition).sqrMagnitude > .04f)
            {
                recoveryProgressAt = Time.time;
                recoveryProgressPosition = actor.transform.position;
            }
            if (Time.time - recoveryProgressAt < 3f || Time.time < recoveryRepairAt) return false;
            recoveryRepairAt = Time.time + .05f;
            float radius = Time.time - recoveryEpisodeAt > 8f ? 3f : 1.5f;
            int candidate = recoveryCandidate++ % (73 + chargeTrail.Count);
            Vector3 point;
            if (candidate == 0)
            {
                if (!hasWalkablePosition) return false;
                point = lastWalkablePosition;
            }
            else if (candidate <= chargeTrail.Count) point = chargeTrail[chargeTrail.Count - candidate];
            else
            {
                int index = candidate - chargeTrail.Count - 1;
                int ring = index / 12 + 1;
                float angle = index % 12 * Mathf.PI / 6f;
                point = actor.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius * ring / 6f;
            }
            if (!TryRecoveryPoint(point, radius)) return false;
            ResumePursuitAfterRecovery();
            return true;
        }
        /// <summary>
        /// Accepts NavMesh within radius, at least 0.3 m away and within 0.75 m of height, whose
        /// physical floor matches it and whose body space is free. It then walks the straight line
        /// in 0.15 m samples, checking floor continuity (no jump over 0.7 m), body clearance and
        /// clear rays. Only then does it enable the agent and warp it there.
        /// </summary>
        private bool TryRecoveryPoint(Vector3 point, float radius)
        {
            Vector3 start = actor.transform.position;
            if (!NavMesh.SamplePosition(point, out NavMeshHit mesh, .6f, NavMesh.AllAreas) || (mesh.position - start).sqrMagnitude > radius * radius || (mesh.position - start).sqrMagnitude < .09f || Mathf.Abs(mesh.position.y - start.y) > .75f) return false;
            if (!PhysicalFloor(mesh.position, out Vector3 floor) || mesh.position.y - floor.y > .55f || floor.y - mesh.position.y > .3f) return false;
            foreach (Collider c in Physics.OverlapCapsule(mesh.position + Vector3.up * .55f, mesh.position + Vector3.up * 1.8f, WallRadius, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                if (IsEnvironmentFloor(c)) return false;
            Vector3 previous = start;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, mesh.position) / .15f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 sample = Vector3.Lerp(start, mesh.position, (float)i / steps);
                if (!PhysicalFloor(sample, out Vector3 support) || Mathf.Abs(support.y - previous.y) > .7f) return false;
                sample.y = Mathf.Max(sample.y, support.y);
                foreach (Collider c in Physics.OverlapCapsule(sample + Vector3.up * .55f, sample + Vector3.up * 1.8f, WallRadius, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                    if (IsEnvironmentFloor(c) && !MovingOutOfContact(c, previous, sample - previous)) return false;
                if (!RecoverySegmentClear(previous, sample)) return false;
                previous = sample;
            }
            agent.enabled = true;
            if (!agent.Warp(mesh.position)) return false;
            actor.transform.position = mesh.position;
            agent.updatePosition = true;
            agent.updateRotation = false;
            Logger.LogWarning("JQ_RECOVERY_FAILSAFE: verified reposition " + start + " -> " + mesh.position);
            return true;
        }
        /// <summary>
        /// Casts at 0.4, 1 and 1.8 m above the higher endpoint in both directions, because a ray
        /// starting inside a collider does not report it. An environment or door hit blocks the
        /// segment unless the body already overlaps that collider at from and the move takes it
        /// out.
        /// </summary>
        private bool RecoverySegmentClear(Vector3 from, Vector3 to)
        {
            float height = Mathf.Max(from.y, to.y);
            from.y = to.y = height;
            foreach (float level in new[] { .4f, 1f, 1.8f })
            {
                Vector3 start = from + Vector3.up * level;
                Vector3 end = to + Vector3.up * level;
                Vector3 span = end - start;
                if (span.sqrMagnitude < 1e-05f) continue;
                foreach (RaycastHit h in Physics.RaycastAll(start, span.normalized, span.magnitude, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                {
                    if (!IsEnvironmentFloor(h.collider) && !FindDoor(h.collider)) continue;
                    if (BodyPenetration(h.collider, from) > .001f && MovingOutOfContact(h.collider, from, to - from)) continue;
                    return false;
                }
                foreach (RaycastHit h in Physics.RaycastAll(end, -span.normalized, span.magnitude, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                {
                    if (!IsEnvironmentFloor(h.collider) && !FindDoor(h.collider)) continue;
                    if (BodyPenetration(h.collider, from) > .001f && MovingOutOfContact(h.collider, from, to - from)) continue;
                    return false;
                }
            }
            return true;
        }
        private CapsuleCollider recoveryBodyProbe;
        /// <summary>
        /// Height of the NavMesh above the physical floor, recorded by RememberFloorOffset; valid
        /// only once hasFloorNavOffset is set.
        /// </summary>
        private float floorNavOffset;
        private float audioSpatialAt;
        private float floorCalibrationAt;
        private bool hasFloorNavOffset;
        /// <summary>
        /// Last collider that stopped a slide or a lift, logged when a charge ends blocked.
        /// </summary>
        private Collider lastChargeWall;
        /// <summary>
        /// Returns the local player, or the spectated player after death, so a spectator hears the
        /// actor from the spectated viewpoint.
        /// </summary>
        private PlayerControllerB ListeningPlayer()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round) return null;
            PlayerControllerB local = round.localPlayerController;
            return local && local.isPlayerDead && local.spectatedPlayerScript ? local.spectatedPlayerScript : local;
        }
        private Vector3 ListeningPosition()
        {
            PlayerControllerB listener = ListeningPlayer();
            return listener && listener.gameplayCamera ? listener.gameplayCamera.transform.position : Vector3.zero;
        }
        /// <summary>
        /// Makes the source fully 3D with linear rolloff from near to range and full reverb zone
        /// mix, and adds an OccludeAudio component if none is present.
        /// </summary>
        private void ConfigureSpatialVoice(AudioSource source, float range, float near = 1f)
        {
            source.spatialBlend = 1f;
            source.minDistance = near;
            source.maxDistance = range;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.reverbZoneMix = 1f;
            if (!source.GetComponent<OccludeAudio>()) source.gameObject.AddComponent<OccludeAudio>();
        }
        /// <summary>
        /// Reapplies the hard distance cutoffs at most every 0.08 s as the listener or the actor
        /// moves.
        /// </summary>
        private void UpdateSpatialVoices()
        {
            if (!StartOfRound.Instance || Time.time < audioSpatialAt) return;
            audioSpatialAt = Time.time + .08f;
            ApplyVoiceDistance(speaking, 28f);
            ApplyVoiceDistance(rampageSound, 30f);
        }
        /// <summary>
        /// Silences the source at or beyond range from the listener's camera and restores full
        /// volume inside it; within range, the linear rolloff still shapes loudness.
        /// </summary>
        private void ApplyVoiceDistance(AudioSource source, float range)
        {
            if (!source) return;
            source.volume = (source.transform.position - ListeningPosition()).sqrMagnitude >= range * range ? 0f : 1f;
        }

        private float radarRetryAt;
        private bool radarReady;
        /// <summary>
        /// Adds scan data at once; the radar is retried each second by UpdateRadar until
        /// ScanRadar.TryAddRadar succeeds.
        /// </summary>
        private void SetupScanRadar()
        {
            ScanRadar.AddScan(actor);
            radarReady = ScanRadar.TryAddRadar(actor);
            radarRetryAt = Time.time + 1f;
            Logger.LogInfo("JQ_SCAN_READY: Junker Queen; bestiary disabled; Thumper radar=" + radarReady);
        }
        private void UpdateRadar()
        {
            if (radarReady || !actor || Time.time < radarRetryAt) return;
            radarRetryAt = Time.time + 1f;
            radarReady = ScanRadar.TryAddRadar(actor);
            if (radarReady) Logger.LogInfo("JQ_RADAR_READY: native Thumper map-dot geometry and size copied");
        }

        private float lastSeenAt = -100f;
        private readonly HashSet<DoorLock> slammedDoors = new HashSet<DoorLock>();
        private readonly Dictionary<DoorLock, float> doorWaitUntil = new Dictionary<DoorLock, float>();
        /// <summary>
        /// True while not detached and an actor is either attached or waiting to attach.
        /// </summary>
        internal bool HasLivingQueen { get { return !detached && (actor || pendingActor); } }
        private Plugin owner;
        private ulong queenId;
        private bool detached, assetsReady;
        private float disposeAfter;
        private string StateChannel, DamageChannel;
        private ManualLogSource Logger { get { return owner.Log; } }
        /// <summary>
        /// Must run before Attach. It copies settings from the host, builds four channel names
        /// scoped to this AI's network id, and queues the AI for Update to attach.
        /// </summary>
        internal void Initialize(Plugin host, JunkerQueenAI ai)
        {
            owner = host; queenId = ai.NetworkObjectId; bundle = host.Bundle; prefab = host.Prefab; movementVolume = host.MovementVolume;
            killDelay = host.KillDelay; roamingDoorDelay = host.DoorDelay;
            roam = host.Roam; turn = host.Turn; windup = host.Windup; speed = host.Speed; range = host.Range; damage = host.Damage;
            StateChannel = QueenScope.Channel("State", queenId); DamageChannel = QueenScope.Channel("Damage", queenId); VoiceChannel = QueenScope.Channel("Voice", queenId); KillAckChannel = QueenScope.Channel("KillAck", queenId);
            pendingActor = ai;
        }
        /// <summary>
        /// Lets the plugin drop its record for this id, then destroys the controller object, which
        /// runs OnDestroy's cleanup.
        /// </summary>
        private void DisposeController()
        {
            if (owner) owner.Forget(queenId, this);
            Destroy(gameObject);
        }
        private int runtimePhase = -1;
        /// <summary>
        /// Unregisters all four handlers, stops local audio, and destroys the two clips built at
        /// runtime with AudioClip.Create.
        /// </summary>
        private void OnDestroy() { if (registered && registered.CustomMessagingManager != null) { registered.CustomMessagingManager.UnregisterNamedMessageHandler(StateChannel); registered.CustomMessagingManager.UnregisterNamedMessageHandler(DamageChannel); registered.CustomMessagingManager.UnregisterNamedMessageHandler(VoiceChannel); registered.CustomMessagingManager.UnregisterNamedMessageHandler(KillAckChannel); } StopLocalAudio(); if (rampageBell) Destroy(rampageBell); if (movementClip) Destroy(movementClip); }
        /// <summary>
        /// Order matters here. A detached controller is disposed only after its voice and bell
        /// finish. Without a listening network, local effects are suspended. Handlers are
        /// registered once per new NetworkManager. Outside a landed round the server despawns the
        /// actor, and a queued AI attaches only once spawned. Every peer then updates radar, shake,
        /// audio and grounding; only the server runs dialogue, Tick, movement audio and a snapshot
        /// about every 0.05 s.
        /// </summary>
        private void Update()
        {
            if (detached && Time.time >= disposeAfter && !speaking && !rampageSound)
            {
                DisposeController();
                return;
            }
            NetworkManager network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                TraceRuntime(0);
                SuspendRoundEffects();
                registered = null;
                return;
            }
            if (registered != network)
            {
                // Damage serials restart with each network session, so the last seen serial resets
                // too.
                registered = network; lastDamage = 0;
                network.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, ReceiveState);
                network.CustomMessagingManager.RegisterNamedMessageHandler(DamageChannel, ReceiveDamage);
                network.CustomMessagingManager.RegisterNamedMessageHandler(VoiceChannel, ReceiveVoice);
                network.CustomMessagingManager.RegisterNamedMessageHandler(KillAckChannel, ReceiveKillAck);
            }
            StartOfRound round = StartOfRound.Instance;
            if (!(round && round.shipHasLanded && !round.inShipPhase) || round.shipIsLeaving)
            {
                TraceRuntime(1);
                SuspendRoundEffects();
                if (network.IsServer && actor) DespawnActor();
                return;
            }
            if (!RoundGameplayReady())
            {
                TraceRuntime(2);
                SuspendRoundEffects();
                return;
            }
            if (pendingActor)
            {
                JunkerQueenAI queued = pendingActor; pendingActor = null;
                if (queued.NetworkObject && queued.NetworkObject.IsSpawned) Attach(queued);
            }
            if (!actor && !speaking && !rampageSound)
            {
                TraceRuntime(3);
                if (movementSource) StopMovementLoop();
                return;
            }
            if (actor)
            {
                NetworkObject spawnedActor = actor.GetComponent<NetworkObject>();
                // An actor that exists but is not spawned or active pauses effects without
                // detaching.
                if (!spawnedActor || !spawnedActor.IsSpawned || !actor.activeInHierarchy) { SuspendRoundEffects(); return; }
            }
            TraceRuntime(4);
            UpdateRadar();
            UpdateChargeShake();
            UpdateLocalAudio();
            UpdateMovementLoop();
            if (actor) GroundVisual();
            if (!network.IsServer || !actor || rules == null) return;
            Vector3 beforeLogic = actor.transform.position; Quaternion beforeRotation = actor.transform.rotation;
            TickKillDialogue();
            Tick(Time.deltaTime);
            if (actor && rules != null) SetMovementAudio(beforeLogic, beforeRotation); else StopMovementLoop();
            // Fixed 0.05 s interval; a long frame sends once and restarts the interval.
            timer -= Time.deltaTime; if (timer <= 0) { timer = .05f; Broadcast(); }
        }
        /// <summary>
        /// Logs only when the phase changes; phase indexes the names array, so it must be 0 to 4.
        /// </summary>
        private void TraceRuntime(int phase)
        {
            if (runtimePhase == phase) return;
            runtimePhase = phase;
            string[] names = new[]{"disconnected","loading-or-orbit; effects suspended","awaiting-local-player; effects suspended","dormant; no active queen","landed gameplay/effects active"};
            Logger.LogInfo("JQ_RUNTIME_PHASE: " + names[phase]);
        }
        /// <summary>
        /// Stops audio only when something would otherwise keep playing or waiting, then resets the
        /// shake flag and voice timers so nothing resumes from stale state.
        /// </summary>
        private void SuspendRoundEffects()
        {
            if (speaking || rampageSound || movementSource || killQueue.Count > 0 || pendingKillHits.Count > 0) StopLocalAudio();
            movementWanted = false; remoteCharging = false; audioSpatialAt = 0f;
            dialogueUntil = 0f; voicePlaybackUntil = 0f; activeVoiceIndex = -1;
        }
        /// <summary>
        /// Requires a listening network, a landed ship not in orbit or leaving, and a spawned,
        /// active local player; every message handler checks this, so messages outside gameplay are
        /// dropped.
        /// </summary>
        private bool RoundGameplayReady()
        {
            NetworkManager network = NetworkManager.Singleton;
            StartOfRound round = StartOfRound.Instance;
            if (network == null || !network.IsListening || !round || !round.shipHasLanded ||
                round.inShipPhase || round.shipIsLeaving) return false;
            PlayerControllerB local = round.localPlayerController;
            return local && local.gameObject.activeInHierarchy && local.NetworkObject && local.NetworkObject.IsSpawned;
        }
        /// <summary>
        /// Defers itself when the round is not ready. Audio loads once per controller, and a
        /// failure detaches it and despawns the AI on the server. Each attach resets search,
        /// rejection, recovery, shake and dialogue state, then prepares visuals and radar on every
        /// peer. Clients disable the agent and stop there. The server snaps the spawn to floor and
        /// NavMesh or despawns it, configures the agent and builds fresh charge rules.
        /// </summary>
        internal void Attach(JunkerQueenAI ai)
        {
            if (!RoundGameplayReady()) { pendingActor = ai; return; }
            if (!assetsReady)
            {
                try { LoadVoices(); LoadRampageSound(); LoadMovementAudio(); assetsReady = true; }
                catch (Exception exception) { Logger.LogError(exception); detached = true; if (ai.IsServer && ai.NetworkObject.IsSpawned) ai.NetworkObject.Despawn(true); return; }
            }
            searchedNodes.Clear(); rejectedPlayers.Clear(); rejectedPlayerPositions.Clear(); chargeTrail.Clear();
            searchRetryAt = rejectedGoalUntil = recognizeTargetUntil = chargeRetryAt = 0f; remoteCharging = false; nextChargeShake = 0f; gapCheckAt = 0f; hasWalkablePosition = false;
            StopMovementLoop();
            // The probe was a child of the previous actor, so it is dropped and BodyPenetration
            // builds a new one.
            ClearKillDialogue(); blockedCharges = 0; lastBlockedAt = recoveryEpisodeAt = -100f; shakeWasCharging = false; recoveryBodyProbe = null; lastChargeWall = null;
            actor = ai.gameObject;
            agent = ai.agent;
            // Adds the AI to the round's enemy list only if it is not already there.
            if (RoundManager.Instance && !RoundManager.Instance.SpawnedEnemies.Contains(ai)) RoundManager.Instance.SpawnedEnemies.Add(ai);
            SetupVisual(actor);
            SetupScanRadar();
            StartCoroutine(RefreshImperiumEntities());
            if (!ai.IsServer)
            {
                // Clients take positions from snapshots, so their agent stays off.
                agent.enabled = false;
                return;
            }
            Vector3 requested = actor.transform.position;
            if (!GroundedSpawn(requested, out Vector3 placement))
            {
                Logger.LogWarning("JQ_REJECTED_SPAWN: no matching floor/NavMesh at " + requested);
                ai.NetworkObject.Despawn(true); actor = null; return;
            }
            actor.transform.position = placement;
            agent.enabled = true;
            agent.Warp(placement);
            // With updateRotation false, this controller turns the body itself at turn degrees per
            // second.
            agent.updatePosition = true; agent.speed = roam; agent.angularSpeed = turn; agent.height = 2.9583337f; agent.radius = BodyRadius; agent.updateRotation = false;
            Logger.LogInfo("JQ_SPAWN_FLOOR: requested=" + requested + " placed=" + placement);
            rules = new ChargeState { Speed = speed, MaximumDistance = range, WindupSeconds = windup };
            lastSeenAt = -100;
            walkCheckAt = Time.time + 1.5f; walkCheckPosition = actor.transform.position;
            roamVoiceAt = Time.time + UnityEngine.Random.Range(25f, 45f);
            target = null;
            fallSpeed = 0f; fallStarted = 0f; dialogueUntil = 0;
            Logger.LogInfo("JQ_SPAWNED: network enemy initialized; speed=" + speed);
        }
        /// <summary>
        /// Server state machine, run each frame. Roaming or turning without a working agent goes
        /// straight to recovery. Falling integrates gravity and lands, or despawns on a kill
        /// trigger or after 8 s. Charging slides along the rules' direction; when the rules leave
        /// charging, it records blocks, keeps the target recognised for 10 s and recovers. Turning
        /// rotates toward the target, refuses to aim into a flat wall, then locks aim and speaks;
        /// the windup waits for that voice.
        /// </summary>
        private void Tick(float dt)
        {
            RememberWalkable();
            // These phases expect an agent on the NavMesh that drives the transform.
            bool unmanagedRecovery = rules.Current == ChargeState.Phase.Roaming || rules.Current == ChargeState.Phase.Turning;
            if (unmanagedRecovery && (!agent.enabled || !agent.isOnNavMesh || !agent.updatePosition)) { BeginWallRecovery(); return; }
            UpdateAwareness();
            if (rules.Current == ChargeState.Phase.Repositioning) { RecoveryTick(); return; }
            if (rules.Current == ChargeState.Phase.Falling)
            {
                if (fallStarted == 0) fallStarted = Time.time;
                // Example: after 0.5 s at 60 fps the speed is about 4.9 m/s, a drop of about 0.08
                // m per frame.
                fallSpeed += 9.81f * dt;
                if (LandDuringFall(fallSpeed * dt)) return;
                actor.transform.position += Vector3.down * fallSpeed * dt;
                // A kill trigger ends the actor. The death line plays at the trigger's closest
                // point without a parent, so it outlives the despawn.
                foreach (Collider c in Physics.OverlapSphere(actor.transform.position + Vector3.up, .6f, -1, QueryTriggerInteraction.Collide)) if (c.GetComponent<KillLocalPlayer>()) { Say(PickVoice(8, 3, ref previousDeath), true, c.ClosestPoint(actor.transform.position + Vector3.up)); DespawnActor(); return; }
                if (Time.time - fallStarted > 8f) { Logger.LogWarning("JQ_FALL_CLEANUP: missing pit trigger; removing out-of-bounds actor"); DespawnActor(); }
                return;
            }
            if (rules.Current == ChargeState.Phase.Roaming) { RoamingTick(dt); return; }
            if (rules.Current != ChargeState.Phase.Turning && rules.Current != ChargeState.Phase.Windup)
            {
                if (rules.Current != ChargeState.Phase.Charging) return;
                Vector3 direction = new Vector3(rules.DirectionX, 0, rules.DirectionZ);
                actor.transform.rotation = Quaternion.LookRotation(direction);
                float step = SlideStep(direction * rules.RequestedStep(dt), out bool stopped, out bool supported);
                if (!supported) ReportSupportLoss();
                if (stopped && lastChargeWall) Logger.LogInfo("JQ_BLOCK_DETAIL: position=" + actor.transform.position + " collider=" + lastChargeWall.name + " parent=" + (lastChargeWall.transform.parent ? lastChargeWall.transform.parent.name : "none") + " bounds=" + lastChargeWall.bounds);
                rules.CommitMovement(step, stopped, supported);
                // CommitMovement has moved the rules out of charging, so this frame ends the
                // charge.
                if (rules.Current == ChargeState.Phase.Turning) {
                    if (stopped) RecordBlockedCharge(); else blockedCharges = 0;
                    recognizeTargetUntil = Time.time + 10f;
                    heardPosition = lastSeenPosition; listenUntil = Time.time + 6f;
                    Logger.LogInfo("JQ_CHARGE_END: " + (stopped ? "blocked after slide" : "range") + " distance=" + rules.DistanceTravelled);
                    // A charge that ended by range stops the agent where it stands; a blocked one
                    // also repositions.
                    if (RestoreWalking()) { agent.isStopped = true; if (stopped) BeginWallRecovery(); }
                    else BeginWallRecovery();
                }
                return;
            }
            if (rules.Current == ChargeState.Phase.Turning && (!(target && !target.isPlayerDead && target.isPlayerControlled) || !target.isInsideFactory))
            {
                rules.LoseTarget(); CancelPreparatoryVoice();
                agent.enabled = true; agent.isStopped = false;
                Logger.LogInfo("JQ_TARGET_LOST: returning to indoor roaming");
                return;
            }
            if (rules.Current == ChargeState.Phase.Turning)
            {
                // Aim is held while a kill line is queued.
                if (killQueue.Count > 0) return;
                Vector3 direction = target.transform.position - actor.transform.position; direction.y = 0;
                if (direction.sqrMagnitude < .001f) { BeginWallRecovery(); return; }
                Quaternion desired = Quaternion.LookRotation(direction);
                actor.transform.rotation = Quaternion.RotateTowards(actor.transform.rotation, desired, turn * dt);
                // Aim must be within 2 degrees and dialogue finished before it locks.
                if (Quaternion.Angle(actor.transform.rotation, desired) > 2 || Time.time < dialogueUntil) return;
                if (NearestWall(actor.transform.position, direction.normalized, .12f, out RaycastHit frontWall))
                {
                    WallSlideMath.Project(direction.normalized.x, direction.normalized.z, frontWall.normal.x, frontWall.normal.z, out float tangentX, out float tangentZ);
                    // A wall within 0.12 m whose projected vector is shorter than 0.2, and that is
                    // neither a door nor a step, would stop the charge at once, so the actor
                    // repositions instead.
                    if (tangentX * tangentX + tangentZ * tangentZ < .04f && !FindDoor(frontWall.collider) && !TryStairStep(direction.normalized * .1f, frontWall, false))
                    { lastWallNormal = frontWall.normal; BeginWallRecovery(); return; }
                }
                lockedAim = direction.normalized;
                agent.updateRotation = false;
                rules.Aligned();
                DetectionVoice(target);
                // The windup ends no sooner than windup seconds after aiming and 0.15 s after the
                // detection line.
                windupReadyAt = Mathf.Max(Time.time + windup, dialogueUntil + .15f);
                Logger.LogInfo("JQ_AIM_LOCKED: " + lockedAim);
            }
            // The flag lets the windup finish only when its timer, the kill queue and dialogue all
            // allow it.
            if (rules.AdvanceWindup(dt, Time.time >= windupReadyAt && killQueue.Count == 0 && Time.time >= dialogueUntil)) {
                if (!ChargeFloor(actor.transform.position, out Vector3 floor)) { BeginWallRecovery(); return; }
                actor.transform.position = floor;
                // The charge starts at the snapped floor point and aims one unit along lockedAim.
                if (!rules.BeginCharge(floor.x, floor.z, floor.x + lockedAim.x, floor.z + lockedAim.z)) return;
                recognizeTargetUntil = Time.time + 10f;
                lastChargeWall = null;
                chargeTrail.Clear(); chargeTrail.Add(floor);
                // Each charge may slam each door once, and no door waits carry over.
                slammedDoors.Clear(); doorWaitUntil.Clear();
                Say(7, false, actor.transform.position);
                // The agent stops driving the transform; SlideStep now moves the body, and
                // RememberWalkable keeps the agent's next position in step.
                agent.isStopped = true; agent.updatePosition = false;
                actor.transform.rotation = Quaternion.LookRotation(lockedAim);
                Logger.LogInfo("JQ_CHARGE_BEGIN: " + rules.Sequence + " direction=" + lockedAim);
            }
        }
        /// <summary>
        /// Clears references before despawning, so later calls see no actor, then broadcasts alive
        /// false so clients stop movement audio.
        /// </summary>
        private void DespawnActor()
        {
            StopMovementLoop();
            ClearKillDialogue();
            if (!actor) return;
            GameObject body = actor; actor = null; rules = null; agent = null;
            NetworkObject spawned = body.GetComponent<NetworkObject>();
            if (spawned && spawned.IsSpawned) spawned.Despawn(true);
            else Destroy(body);
            Broadcast();
        }
        /// <summary>
        /// Marks the controller for disposal after 0.5 s and once its audio ends, and drops the
        /// actor references without despawning.
        /// </summary>
        internal void Detach(JunkerQueenAI ai)
        {
            detached = true;
            disposeAfter = Time.time + .5f;
            if (pendingActor == ai) pendingActor = null;
            if (actor == ai.gameObject)
            {
                StopMovementLoop();
                actor = null; rules = null; agent = null; target = null;
            }
        }
        /// <summary>
        /// Only a living, controlled player's own controller collider counts, with no room geometry
        /// on the line between points 1 m above each, and only when rules.AcceptPlayerHit agrees.
        /// </summary>
        private void TryHit(Collider collider) {
            PlayerControllerB p = collider.GetComponentInParent<PlayerControllerB>();
            if (!p || collider != p.thisController || p.isPlayerDead || !p.isPlayerControlled || Physics.Linecast(actor.transform.position + Vector3.up, p.transform.position + Vector3.up, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore) || !rules.AcceptPlayerHit(p.playerClientId)) return;
            SendDamage(p);
        }
        private readonly List<Vector3> chargeTrail = new List<Vector3>();
        /// <summary>
        /// Sends one JSON snapshot to each client other than the host over a reliable sequenced
        /// channel, so clients receive them in order.
        /// </summary>
        private void Broadcast()
        {
            if (registered == null) return;
            Snapshot state = new Snapshot { alive = actor != null, charging = rules != null && rules.Current == ChargeState.Phase.Charging, movementAudio = movementWanted, position = actor ? actor.transform.position : Vector3.zero, rotation = actor ? actor.transform.rotation : Quaternion.identity };
            string json = JsonUtility.ToJson(state);
            foreach (ulong client in registered.ConnectedClientsIds)
            {
                if (client == NetworkManager.ServerClientId) continue;
                using (FastBufferWriter writer = new FastBufferWriter(1024, Allocator.Temp))
                {
                    writer.WriteValueSafe(json, false);
                    registered.CustomMessagingManager.SendNamedMessage(StateChannel, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }
        /// <summary>
        /// Clients only, from the server, during gameplay; position and rotation are applied
        /// directly without smoothing.
        /// </summary>
        private void ReceiveState(ulong sender, FastBufferReader reader)
        {
            if (registered == null || !RoundGameplayReady() || sender != NetworkManager.ServerClientId || registered.IsServer) return;
            reader.ReadValueSafe(out string json, false);
            Snapshot state = JsonUtility.FromJson<Snapshot>(json);
            remoteCharging = state.alive && state.charging;
            if (!state.alive) { StopMovementLoop(); return; }
            movementWanted = state.movementAudio;
            if (actor) { actor.transform.position = state.position; actor.transform.rotation = state.rotation; }
        }
        /// <summary>
        /// One frame after attach, clears hide flags and moves a root actor out of the
        /// HideAndDontSave scene into the round's scene. If the optional external tool is loaded,
        /// it then asks it to refresh its entity list and logs whether the AI appears. Any
        /// reflection failure is logged as a warning.
        /// </summary>
        private IEnumerator RefreshImperiumEntities()
        {
            yield return null;
            try
            {
                if (actor) { actor.hideFlags = HideFlags.None; JunkerQueenAI ai = actor.GetComponent<JunkerQueenAI>(); if (ai) ai.hideFlags = HideFlags.None; }
                if (actor && actor.scene.name == "HideAndDontSave" && !actor.transform.parent && RoundManager.Instance && RoundManager.Instance.gameObject.scene.IsValid()) SceneManager.MoveGameObjectToScene(actor, RoundManager.Instance.gameObject.scene);
                Type imperium = Type.GetType("Imperium.Imperium, giosuel.Imperium", false);
                if (imperium == null) yield break;
                PropertyInfo managerProperty = imperium.GetProperty("ObjectManager", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                object manager = managerProperty?.GetValue(null, null);
                if (manager == null) yield break;
                MethodInfo refresh = manager.GetType().GetMethod("RefreshLevelEntities", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (refresh == null) yield break;
                refresh.Invoke(manager, null);
                string status = "n/a";
                if (actor)
                {
                    FieldInfo entities = manager.GetType().GetField("CurrentLevelEntities", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    object state = entities?.GetValue(manager);
                    PropertyInfo value = state?.GetType().GetProperty("Value");
                    if (value?.GetValue(state, null) is IEnumerable tracked)
                    {
                        status = "false";
                        JunkerQueenAI ai = actor.GetComponent<JunkerQueenAI>();
                        foreach (object entity in tracked) if (entity == ai) { status = "true"; break; }
                    }
                }
                Logger.LogInfo("JQ_IMPERIUM_ENTITIES_REFRESH: tracked=" + status + "; scene=" + (actor ? actor.scene.name : "despawned"));
            }
            catch (Exception error)
            {
                Logger.LogWarning("Imperium entity refresh failed: " + error.Message);
            }
        }
    }
}
