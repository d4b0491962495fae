/*
 * Lets the local player carry another networked player on their back, or a nearby NPC when no
 * server is running. A radial-menu entry starts a handshake over reliable module messages. The
 * carrier sends Start, the carried side answers Ack or Refuse, and either side can send Stop.
 * While carried, each physics step drives the local body's rigidbodies toward a point just behind
 * and above the carrier's pelvis, and each frame turns the local rig to follow the carrier's
 * heading. Collisions between the two bodies are ignored until the carry ends. All state is
 * static: OnUpdate handles timeouts, lost rigs, collision refresh, rotation and the menu,
 * OnFixedUpdate moves the body, and the static menu actions and OnMessage change the same fields.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(PorterJoueurs.Main), "PorterJoueurs", "1.0.0", "PorterJoueurs")]

namespace PorterJoueurs
{
    public class Main : MelonMod
    {
        // === Réglages ===
        private static int _fwdAxis = -1;
        /// <summary>
        /// Multiplier applied to the SmoothRotate stick; AlignToCarrier flips it when the rig turns
        /// the wrong way. StopCarried does not reset it, so a learned sign is kept for later
        /// carries.
        /// </summary>
        private static float _turnSign = +1f;

        /// <summary>
        /// Strict upper bound in metres: from the local head to another player's head, or to an
        /// NPC's pelvis.
        /// </summary>
        private const float PickupRange = 2.5f;
        /// <summary>
        /// Subtracted along the smoothed heading, so the target sits behind the pelvis.
        /// </summary>
        private const float BackOffset = 0.28f;   // dégagement derrière le joueur (corps rigides)
        /// <summary>
        /// Added straight up from the carrier's pelvis when building the follow target.
        /// </summary>
        private const float HeightOffset = 0.15f;
        /// <summary>
        /// For an NPC the catch-up is a direct position shift of every bone rather than a teleport.
        /// </summary>
        private const float MaxLeash = 2f;        // au-delà : rattrapage par téléportation
        /// <summary>
        /// Seconds the carrier waits after sending Start before OnUpdate gives up for lack of an
        /// Ack.
        /// </summary>
        private const float AckTimeout = 3f;

        // === Actions réseau ===
        internal const byte ActStart = 1;
        /// <summary>
        /// Action codes sent in CarryData.Action; both ends must use the same values.
        /// </summary>
        internal const byte ActStop = 2;
        internal const byte ActAck = 3;
        internal const byte ActRefuse = 4;

        // === État ===
        private static byte? _carrying;     // id distant que JE porte
        /// <summary>
        /// Set only when the matching Ack arrives; until then the Ack deadline is checked every
        /// frame.
        /// </summary>
        private static bool _carryConfirmed;
        /// <summary>
        /// Absolute Time.time value, set to now plus AckTimeout when Start is sent.
        /// </summary>
        private static float _ackDeadline;
        private static byte? _carriedBy;   // id de celui qui me porte
        /// <summary>
        /// Label currently inserted in the radial menu, or null; SetRadial compares against it to
        /// avoid re-inserting.
        /// </summary>
        private static string _radialShown;
        /// <summary>
        /// Next Time.time at which UpdateRadial checks that the entry is still in the menu.
        /// </summary>
        private static float _radialCheck;
        /// <summary>
        /// Stays false if handler registration threw, and OnUpdate then does nothing at all.
        /// </summary>
        private static bool _handlerOk;

        // Suivi de la porte (côté porté)
        private static Rigidbody[] _myRbs;
        /// <summary>
        /// Carrier pelvis position from the previous physics step, used for a finite-difference
        /// velocity.
        /// </summary>
        private static Vector3 _lastCarrierPos;
        /// <summary>
        /// Smoothed carrier velocity, added to every bone's velocity in FollowCarrier.
        /// </summary>
        private static Vector3 _carrierVel;
        /// <summary>
        /// False until the first sample after a carry starts, so the first step uses zero velocity
        /// instead of a jump from a stale position.
        /// </summary>
        private static bool _hasLast;
        /// <summary>
        /// Vector3.zero means no heading yet. FollowCarrier then takes the raw heading, and
        /// AlignToCarrier waits.
        /// </summary>
        private static Vector3 _smoothFwd;

        // Rotation du corps (côté porté)
        private static bool _ballLocoDisabled;
        /// <summary>
        /// Earliest Time.time for the next catch-up teleport.
        /// </summary>
        private static float _nextTeleport;
        /// <summary>
        /// Cleared at each carry start and stop so AlignToCarrier recomputes its target from
        /// scratch.
        /// </summary>
        private static bool _turnInit;
        private static int _turnMode; // 0 = SmoothRotate · 1 = transform.RotateAround · 2 = abandonné
        /// <summary>
        /// Desired world yaw of the rig root in degrees. It accumulates the carrier's turns.
        /// </summary>
        private static float _targetRigYaw;
        /// <summary>
        /// Carrier yaw from the previous frame, used to add only the change to the target.
        /// </summary>
        private static float _lastCarrierYaw;
        /// <summary>
        /// Rig yaw from the previous frame, used to measure how far the rig actually turned.
        /// </summary>
        private static float _lastRigYaw;
        /// <summary>
        /// Accumulated turning command, in seconds-equivalent of full stick, since the last probe
        /// check.
        /// </summary>
        private static float _probeCmd;
        /// <summary>
        /// Accumulated measured rig turn in degrees, signed so that turning toward the target is
        /// positive.
        /// </summary>
        private static float _probeMeas;

        // === PNJ (test solo) — hors réseau ===
        private sealed class NpcCarry
        {
            /// <summary>
            /// NPC being carried; a destroyed brain ends the carry in OnUpdate.
            /// </summary>
            public AIBrain Brain;
            /// <summary>
            /// Every active rigidbody under the brain, captured once at start and driven as a
            /// block.
            /// </summary>
            public Rigidbody[] Rbs;
            /// <summary>
            /// Reference bone for distance and follow error; a missing pelvis ends the carry.
            /// </summary>
            public Rigidbody Pelvis;
            /// <summary>
            /// Index into Axes chosen by BodyForward for the local player's pelvis, or -1 until
            /// chosen.
            /// </summary>
            public int Axis = -1;
            /// <summary>
            /// Smoothed heading; zero until the first physics step.
            /// </summary>
            public Vector3 SmoothFwd;
        }
        /// <summary>
        /// Non-null while an NPC is carried; this only happens with no server running.
        /// </summary>
        private static NpcCarry _npc;
        /// <summary>
        /// Cached brains with their pelvis bones, rebuilt at most once per second by
        /// FindNearestNpc.
        /// </summary>
        private static readonly List<(AIBrain, Rigidbody)> _brains = new List<(AIBrain, Rigidbody)>();
        /// <summary>
        /// Next Time.time at which the brain cache may be rebuilt.
        /// </summary>
        private static float _brainScan;

        // === Collisions entre corps ===
        private static readonly Dictionary<long, (Collider, Collider)> _ignored = new Dictionary<long, (Collider, Collider)>();
        /// <summary>
        /// Shared by the NPC and player carries; setting it to 0 makes the next OnUpdate apply
        /// ignores at once.
        /// </summary>
        private static float _ignoreRefresh;

        public override void OnInitializeMelon()
        {
            // A level unload ends every carry without messages and empties the NPC cache, since
            // those objects are gone.
            Hooking.OnLevelUnloaded += () => { ForceStopAll(false); StopNpc(); _brains.Clear(); _radialShown = null; };
            Hooking.OnLevelLoaded += (_) => { _radialShown = null; };
            Hooking.OnPlayerDeath += (rig) =>
            {
                // Only the local player's death counts; it also tells the other player, unlike the
                // unload path.
                if (rig != null && rig == BoneLib.Player.RigManager) { ForceStopAll(true); StopNpc(); }
            };
        }

        public override void OnLateInitializeMelon()
        {
            try
            {
                // Registration fails when the networking module is absent; the mod then stays
                // inert.
                ModuleMessageManager.RegisterHandler<CarryMessage>();
                _handlerOk = true;
                LoggerInstance.Msg("Message réseau enregistré.");
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Impossible d'enregistrer le message réseau (Fusion absent ?) : " + ex);
            }
        }

        public override void OnUpdate()
        {
            // Without a registered message nothing can be sent or received, so the whole update is
            // skipped.
            if (!_handlerOk) return;
            try
            {
                // Plus de connexion : on arrête tout sans prévenir l'autre.
                if (!NetworkInfo.HasServer)
                {
                    // No server means no route for a Stop message, so both roles end locally.
                    if (_carrying != null || _carriedBy != null) ForceStopAll(false);
                }

                if (_npc != null)
                {
                    // NPC carrying is solo-only, so joining a server ends it, as does losing the
                    // brain or pelvis.
                    if (_npc.Brain == null || _npc.Pelvis == null || NetworkInfo.HasServer) StopNpc();
                    else if (Time.time > _ignoreRefresh)
                    {
                        // The refresh every two seconds catches colliders that appeared since;
                        // pairs already known are skipped.
                        _ignoreRefresh = Time.time + 2f;
                        IgnoreWithObject(_npc.Brain.gameObject);
                    }
                }

                // No Ack within AckTimeout, for example because the target lacks the mod, so the
                // request is dropped without telling the other side.
                if (_carrying != null && !_carryConfirmed && Time.time > _ackDeadline)
                {
                    Notify(LabelCarry, "Pas de réponse : l'autre joueur doit aussi avoir le mod PorterJoueurs.", NotificationType.Warning);
                    StopCarrying(false);
                }
                // A rig that vanished ends the carry without a message, because there may be
                // nobody to receive it.
                if (_carrying != null && GetRig(_carrying.Value) == null) StopCarrying(false);
                if (_carriedBy != null && GetRig(_carriedBy.Value) == null) StopCarried(false);

                // Les deux corps ne doivent ni s'entrechoquer ni se catapulter.
                var other = _carrying ?? _carriedBy;
                // Shared with the NPC refresh. Both never run together because an NPC carry
                // requires no server, and player carries end without one.
                if (other != null && Time.time > _ignoreRefresh)
                {
                    _ignoreRefresh = Time.time + 2f;
                    // Only the ignore direction is used here; collisions are re-enabled by
                    // RestoreCollisions.
                    IgnoreWith(GetRig(other.Value), true);
                }

                // Rotation runs per frame with the frame delta, while body movement runs in
                // OnFixedUpdate.
                if (_carriedBy != null) AlignToCarrier(Time.deltaTime);

                // Runs last, so labels reflect any carry that just ended in this frame.
                UpdateRadial();
            }
            catch (Exception ex) { LoggerInstance.Error(ex.ToString()); }
        }

        public override void OnFixedUpdate()
        {
            if (_npc != null)
            {
                // A failure while moving the NPC ends that carry instead of repeating the error
                // every step.
                try { FollowNpc(Time.fixedDeltaTime); }
                catch (Exception ex) { LoggerInstance.Error(ex.ToString()); StopNpc(); }
            }

            // Only the carried side moves a body; the carrier's physics are untouched.
            if (_carriedBy == null) return;
            try { FollowCarrier(Time.fixedDeltaTime); }
            catch (Exception ex) { LoggerInstance.Error(ex.ToString()); StopCarried(true); }
        }

        // =====================================================================
        //  Menu radial
        // =====================================================================

        private const string LabelCarry = "Porter";
        private const string LabelDrop = "Poser";
        private const string LabelGetDown = "Descendre";

        /// <summary>
        /// Chooses one label and keeps exactly that label in the menu. It ranks Get down above
        /// Drop, and Drop above Carry.
        /// </summary>
        private void UpdateRadial()
        {
            // Libellé d'action exclusif : "Descendre" si on est porté,
            // sinon "Poser" si on porte, sinon "Porter" si un joueur est à portée.
            string want = null;
            if (_carriedBy != null) want = LabelGetDown;
            else if (_carrying != null || _npc != null) want = LabelDrop;
            else if (FindNearest() != null || FindNearestNpc() != null) want = LabelCarry;

            var menu = UIRig.Instance;
            // The popup counts as open only when the menu, its popup and its active flag are all
            // present.
            bool open = menu != null && menu.popUpMenu != null && menu.popUpMenu.isActive;

            // Pendant que le menu est ouvert on n'ajoute ni ne retire "Porter".
            if (open && want == LabelCarry && _radialShown == null) return;
            // Only the Carry entry is frozen while open. If a player walks out of range with the
            // menu up, the entry stays until the menu closes. Drop and Get down changes still go
            // through.
            if (open && want == null && _radialShown == LabelCarry) return;

            SetRadial(want);

            // Once per second it checks the entry is really present. If another mod or a menu
            // rebuild removed it, clearing _radialShown makes SetRadial insert it again.
            if (want != null && Time.time > _radialCheck)
            {
                _radialCheck = Time.time + 1f;
                if (!RadialHas(want)) { _radialShown = null; SetRadial(want); }
            }
        }

        private static void SetRadial(string want)
        {
            // Same label means no work. Each change costs a menu edit and a re-render.
            if (want == _radialShown) return;
            if (UIRig.Instance == null) return;
            try
            {
                // The old entry is removed before the new one is added, so a direction slot is
                // free for it.
                if (_radialShown != null) RadialSetItem(_radialShown, null);
                if (want != null) RadialSetItem(want, ActionFor(want));
                // Updated only if both edits succeeded; after an exception the old value stays and
                // the next frame retries.
                _radialShown = want;
                MelonLogger.Msg("[Porter] menu rapide : " + (want ?? "(rien)"));
            }
            catch (Exception ex) { MelonLogger.Error("[Porter] menu : " + ex.Message); }
        }

        /// <summary>
        /// Ajoute (action != null) ou retire (action == null) une entrée du menu rapide.
        /// </summary>
        private static void RadialSetItem(string name, Action action)
        {
            // Any missing link in the chain returns quietly, for example while the UI rig is
            // loading.
            var view = UIRig.Instance?.popUpMenu?.radialPageView;
            var page = view?.m_HomePage;
            if (page == null) return;
            var items = page.items;

            // Walks backwards so RemoveAt does not skip the element that slides into the removed
            // index, and drops every entry with this name.
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i] != null && items[i].name == name) items.RemoveAt(i);

            if (action != null)
            {
                var used = new HashSet<int>();
                // Directions are treated as eight slots numbered 0 to 7.
                for (int i = 0; i < items.Count; i++)
                    if (items[i] != null) used.Add((int)items[i].direction);

                int free = -1;
                // Takes the lowest unused slot. For example, with slots 0, 1 and 3 taken, the new
                // entry gets slot 2.
                for (int d = 0; d < 8; d++) if (!used.Contains(d)) { free = d; break; }

                if (free < 0)
                {
                    // Warned at most once per session; the flag is never cleared.
                    if (!_warnedFull)
                    {
                        _warnedFull = true;
                        Notify(LabelCarry, "Le menu rapide est plein : impossible d'ajouter \"" + name + "\".", NotificationType.Warning);
                    }
                }
                else
                    items.Add(new PageItem(name, (PageItem.Directions)free, (Il2CppSystem.Action)action));
            }

            // Re-rendering is needed for additions and removals to appear.
            view.Render(page); // recalcule et place les entrées
        }

        private static bool _warnedFull;

        /// <summary>
        /// Drop ends the NPC carry first. Any label other than Carry or Drop maps to getting down.
        /// </summary>
        private static Action ActionFor(string label)
        {
            if (label == LabelCarry) return OnCarryPressed;
            if (label == LabelDrop) return () => { if (_npc != null) StopNpc(); else StopCarrying(true); };
            return () => StopCarried(true);
        }

        /// <summary>
        /// Any exception while reading the menu counts as absent, which makes UpdateRadial re-add
        /// the entry.
        /// </summary>
        private static bool RadialHas(string label)
        {
            try
            {
                var page = UIRig.Instance?.popUpMenu?.radialPageView?.m_HomePage;
                if (page == null) return false;
                var items = page.items;
                for (int i = 0; i < items.Count; i++)
                    if (items[i] != null && items[i].name == label) return true;
            }
            catch { }
            return false;
        }

        private static void OnCarryPressed()
        {
            // One carry at a time in either role, including NPCs.
            if (_carrying != null || _carriedBy != null || _npc != null) return;
            byte? near = FindNearest();
            if (near == null)
            {
                // Players win over NPCs. Since FindNearest needs a server and FindNearestNpc needs
                // none, only one kind can be found at a time anyway.
                var brain = FindNearestNpc();
                if (brain != null) { StartNpc(brain); return; }
                Notify(LabelCarry, "Personne n'est assez près de toi.", NotificationType.Warning);
                return;
            }

            // State is set before sending, so an Ack or Refuse arriving later finds _carrying
            // already equal to the sender.
            _carrying = near;
            _carryConfirmed = false;
            _ackDeadline = Time.time + AckTimeout;
            Send(near.Value, ActStart);
        }

        private static void StopCarrying(bool notifyOther)
        {
            // Calling it again, or when not carrying, is a no-op.
            if (_carrying == null) return;
            byte id = _carrying.Value;
            // Cleared before Send, so a failing send still leaves the local state stopped.
            _carrying = null;
            _carryConfirmed = false;
            // Restores every remembered pair, not only those with this player.
            RestoreCollisions();
            if (notifyOther) Send(id, ActStop);
        }

        /// <summary>
        /// Resets all follow and rotation tracking, so the next carry picks its axis and yaw target
        /// afresh. _turnMode and _turnSign are kept.
        /// </summary>
        private static void StopCarried(bool notifyOther)
        {
            if (_carriedBy == null) return;
            byte id = _carriedBy.Value;
            _carriedBy = null;
            RestoreCollisions();
            _myRbs = null;
            _hasLast = false;
            _fwdAxis = -1;
            _turnInit = false;
            // Ball locomotion is re-enabled only if StartCarried actually disabled it.
            if (_ballLocoDisabled)
            {
                try { BoneLib.Player.PhysicsRig?.EnableBallLoco(); } catch { }
                _ballLocoDisabled = false;
            }
            if (notifyOther) Send(id, ActStop);
        }

        /// <summary>
        /// Used on death, unload and disconnect; both stops are no-ops for a role that isn't
        /// active.
        /// </summary>
        private static void ForceStopAll(bool notify)
        {
            StopCarrying(notify);
            StopCarried(notify);
        }

        // =====================================================================
        //  Réception des messages
        // =====================================================================

        internal static void OnMessage(byte sender, byte action)
        {
            // Each branch checks the sender against the current state, so stray or late messages
            // are ignored.
            switch (action)
            {
                case ActStart:
                    // Refuses if already carrying or carried, or if the sender's rig is unknown.
                    if (_carrying != null || _carriedBy != null || GetRig(sender) == null)
                    {
                        Send(sender, ActRefuse);
                        return;
                    }
                    // Tracking state is reset so the first physics step starts from the carrier's
                    // current pose.
                    _carriedBy = sender;
                    _hasLast = false;
                    _fwdAxis = -1;
                    _myRbs = null;
                    _smoothFwd = Vector3.zero;
                    _turnInit = false;
                    _ignoreRefresh = 0f; // collisions immédiates
                    // Disabled so the local locomotion does not fight the velocities set by
                    // FollowCarrier; failure is ignored and the carry goes on.
                    try { BoneLib.Player.PhysicsRig?.DisableBallLoco(); _ballLocoDisabled = true; }
                    catch { }
                    // The Ack is sent after local state is ready, so the carrier confirms only an
                    // accepted carry.
                    Send(sender, ActAck);
                    Notify(LabelCarry, NameOf(sender) + " te porte. Menu rapide → \"Descendre\" pour descendre.", NotificationType.Information);
                    break;

                case ActAck:
                    // Only an Ack from the player we asked counts. A late Ack after a timeout
                    // finds _carrying null and is ignored.
                    if (_carrying != null && _carrying == sender)
                    {
                        _carryConfirmed = true;
                        _ignoreRefresh = 0f; // collisions immédiates
                        Notify(LabelCarry, "Tu portes " + NameOf(sender) + ". Menu rapide → \"Poser\" pour le poser.", NotificationType.Success);
                    }
                    break;

                case ActRefuse:
                    if (_carrying != null && _carrying == sender)
                    {
                        StopCarrying(false);
                        Notify(LabelCarry, NameOf(sender) + " ne peut pas être porté pour l'instant.", NotificationType.Warning);
                    }
                    break;

                // Stop can arrive in either role, so both are checked against the sender.
                case ActStop:
                    if (_carriedBy != null && _carriedBy == sender) StopCarried(false);
                    if (_carrying != null && _carrying == sender)
                    {
                        StopCarrying(false);
                        Notify(LabelCarry, NameOf(sender) + " est descendu.", NotificationType.Information);
                    }
                    break;
            }
        }

        private static void Send(byte target, byte action)
        {
            try
            {
                // Sent reliably to one player only.
                MessageRelay.RelayModule<CarryMessage, CarryData>(new CarryData { Action = action }, new MessageRoute(target, NetworkChannel.Reliable));
            }
            catch (Exception ex) { MelonLogger.Error("[Porter] envoi : " + ex.Message); }
        }

        // =====================================================================
        //  Joueurs
        // =====================================================================

        private static RigManager GetRig(byte smallId)
        {
            // Returns null if the player is unknown, has no rig, or its rig references are
            // invalid.
            NetworkPlayer np = null;
            if (!NetworkPlayerManager.TryGetPlayer(smallId, out np) || np == null || !np.HasRig) return null;
            var refs = np.RigRefs;
            if (refs == null || !refs.IsValid) return null;
            return refs.RigManager;
        }

        private static string NameOf(byte smallId)
        {
            NetworkPlayer np = null;
            // Falls back to a generic label when the player or username is missing.
            if (NetworkPlayerManager.TryGetPlayer(smallId, out np) && np != null && !string.IsNullOrEmpty(np.Username)) return np.Username;
            return "Le joueur";
        }

        /// <summary>
        /// Returns the closest other player whose head is strictly within PickupRange of the local
        /// head. On equal distances the first one found wins, and it returns null with no server.
        /// </summary>
        private static byte? FindNearest()
        {
            var me = BoneLib.Player.Head;
            if (me == null || !NetworkInfo.HasServer) return null;

            byte? best = null;
            float bestDist = PickupRange;
            foreach (PlayerID pid in PlayerIDManager.PlayerIDs)
            {
                if (pid == null || pid.IsMe) continue;
                NetworkPlayer np = null;
                if (!NetworkPlayerManager.TryGetPlayer(pid.SmallID, out np) || np == null || !np.HasRig) continue;
                var refs = np.RigRefs;
                if (refs == null || !refs.IsValid || refs.Head == null) continue;
                float d = Vector3.Distance(me.position, refs.Head.position);
                if (d < bestDist) { bestDist = d; best = pid.SmallID; }
            }
            return best;
        }

        // =====================================================================
        //  Emportage
        // =====================================================================

        /// <remarks>
        /// Le corps porté reçoit la vélocité du bassin du porteur, plus une
        /// correction vers une cible placée juste derrière et au-dessus de lui.
        /// La téléportation n'est gardée qu'en rattrapage si le corps s'éloigne trop.
        /// </remarks>
        private static void FollowCarrier(float dt)
        {
            var rig = GetRig(_carriedBy.Value);
            var me = BoneLib.Player.PhysicsRig;
            // A vanished carrier rig ends the carry locally, without a message.
            if (rig == null || me == null) { StopCarried(rig != null); return; }

            var pCarrierT = rig.physicsRig != null ? rig.physicsRig.torso : null;
            // A carrier without a torso or pelvis skips this step but keeps the carry.
            if (pCarrierT == null || pCarrierT.rbPelvis == null) return;
            var pel = pCarrierT.rbPelvis.transform;
            Vector3 pp = pel.position;

            // Vitesse instantanée du bassin du porteur, lissée
            if (_hasLast)
            {
                // The divisor is floored at 1 ms so a zero step cannot divide by zero.
                Vector3 inst = (pp - _lastCarrierPos) / Mathf.Max(dt, 0.001f);
                // Over 20 m/s counts as a teleport; the jump is dropped and not turned into a
                // launch.
                if (inst.sqrMagnitude > 20f * 20f) inst = Vector3.zero; // téléportation du porteur
                // Blends 35% per step toward the new sample. At a steady 3 m/s from rest this
                // gives 1.05, then 1.73, then 2.17 m/s.
                _carrierVel = Vector3.Lerp(_carrierVel, inst, 0.35f);
            }
            else _carrierVel = Vector3.zero;
            _lastCarrierPos = pp;
            _hasLast = true;

            Transform head = null;
            NetworkPlayer np = null;
            // The head reference comes from the carrier's network rig refs; it may stay null, and
            // BodyForward then uses the pelvis.
            if (NetworkPlayerManager.TryGetPlayer(_carriedBy.Value, out np) && np?.RigRefs != null) head = np.RigRefs.Head;
            // Cap du porteur, à plat.
            Vector3 fw = BodyForward(pel, head, ref _fwdAxis);

            // Cap lissé.
            _smoothFwd = _smoothFwd == Vector3.zero ? fw : Vector3.Slerp(_smoothFwd, fw, 1f - Mathf.Exp(-8f * dt));
            // Smoothing uses 1 - exp(-8 dt) per step; with dt = 0.02 s that moves about 15% toward
            // the raw heading. A near-zero result falls back to the raw heading.
            Vector3 dfw = _smoothFwd.sqrMagnitude > 0.01f ? _smoothFwd.normalized : fw;

            // With the pelvis at (0, 1, 0) and heading +z, the target is (0, 1.15, -0.28).
            Vector3 target = pp + (Vector3.up * HeightOffset) - dfw * BackOffset;

            var pMe = me.torso != null ? me.torso.rbPelvis : null;
            if (pMe == null) return;
            Vector3 diff = target - pMe.position;

            // Past MaxLeash, velocity control is skipped and a throttled teleport is used instead.
            if (diff.magnitude > MaxLeash)
            {
                if (Time.time >= _nextTeleport)
                {
                    _nextTeleport = Time.time + 0.5f; // au plus un saut par demi-seconde
                    // Teleports to a point 0.9 m below the pelvis target, facing the smoothed
                    // heading.
                    BoneLib.Player.RigManager.Teleport(target - Vector3.up * 0.9f, dfw, true);
                }
                return;
            }

            // The bone list is cached and rebuilt only when empty or after a destroyed bone clears
            // it.
            if (_myRbs == null || _myRbs.Length == 0) _myRbs = BodyRbs(me);
            // Adds a correction of 12 per metre of error, capped at 8 m/s. An error of 0.5 m adds
            // 6 m/s, while 1 m would give 12 and is clamped to 8.
            Vector3 want = _carrierVel + Vector3.ClampMagnitude(diff * 12f, 8f);
            for (int i = 0; i < _myRbs.Length; i++)
            {
                var rb = _myRbs[i];
                // A destroyed bone drops the cache and skips the rest of this step; the next step
                // rebuilds it.
                if (rb == null) { _myRbs = null; return; }
                // Every non-kinematic bone gets the same velocity, so the body moves as a block
                // without bending.
                if (!rb.isKinematic) rb.velocity = want;
            }
        }

        // =====================================================================
        //  Rotation du corps porté
        // =====================================================================

        private static float Yaw(Vector3 flatDir)
            => Mathf.Atan2(flatDir.x, flatDir.z) * Mathf.Rad2Deg;

        /// <remarks>
        /// Oriente le rig du porté selon les virages du porteur. Mode 0 : via
        /// ControllerRig.SmoothRotate ; si le rig ne tourne pas, mode 1 : rotation
        /// directe du transform autour de la tête ; puis abandon.
        /// </remarks>
        private static void AlignToCarrier(float dt)
        {
            // Skips once every mode has been given up, or before FollowCarrier has produced a
            // heading.
            if (_turnMode >= 2 || _smoothFwd.sqrMagnitude < 0.01f) return;
            var ctrl = BoneLib.Player.ControllerRig;
            var head = BoneLib.Player.Head;
            if (ctrl == null || head == null) return;
            // Uses the VR root when present, since its yaw is what the rotation calls turn.
            var rigRoot = ctrl.vrRoot != null ? ctrl.vrRoot : ctrl.transform;

            float wantRig = Yaw(_smoothFwd.normalized);
            float curRig = rigRoot.eulerAngles.y;

            if (!_turnInit)
            {
                _turnInit = true;
                // Cible initiale : yaw actuel du rig corrigé de l'écart entre
                // le regard et le cap du porteur.
                Vector3 h = Flat(head.forward);
                float headYaw = h == Vector3.zero ? curRig : Yaw(h);
                // Offsets the rig so the head, not the rig root, faces the carrier's heading. With
                // rig 90°, head 100° and carrier 0°, DeltaAngle(100, 0) is -100, so the target is
                // -10°.
                _targetRigYaw = curRig + Mathf.DeltaAngle(headYaw, wantRig);
                _lastCarrierYaw = wantRig;
                _lastRigYaw = curRig;
                _probeCmd = 0f;
                _probeMeas = 0f;
                // The first frame only initialises; turning starts on the next frame.
                return;
            }

            // La cible suit les virages du porteur ; on mesure la rotation propre du rig.
            _targetRigYaw += Mathf.DeltaAngle(_lastCarrierYaw, wantRig);
            _lastCarrierYaw = wantRig;
            // The rig's own turn since the last frame, whatever caused it, feeds the probe below.
            float ownDelta = Mathf.DeltaAngle(_lastRigYaw, curRig);
            _lastRigYaw = curRig;

            float err = Mathf.DeltaAngle(curRig, _targetRigYaw);
            // Within 2° the rig counts as aligned, and the probe restarts so idle time is not
            // mistaken for a failed turn.
            if (Mathf.Abs(err) < 2f) { _probeCmd = 0f; _probeMeas = 0f; return; }
            float wantSign = Mathf.Sign(err);

            if (_turnMode == 0)
            {
                // Proportionnel, saturé à ±1.
                float stick = Mathf.Clamp(err / 25f, -1f, 1f);
                // Proportional stick: an error of 10° gives 0.4, and 25° or more gives full stick.
                ctrl.SmoothRotate(stick * _turnSign, dt);
                // Counts how much turning was asked for, for the direction probe.
                _probeCmd += Mathf.Abs(stick) * dt;
            }
            else
            {
                // Rotation directe du rig autour de la tête.
                float step = Mathf.Clamp(err, -150f * dt, 150f * dt);
                // Rotating around the head keeps the viewpoint in place while the rig turns.
                ctrl.transform.RotateAround(head.position, Vector3.up, step);
                // At most 150° per second; dividing by 150 keeps the command units the same as in
                // mode 0.
                _probeCmd += Mathf.Abs(step) / 150f; // secondes-ÉQUIVALENTES à 150°/s
            }

            // Le rig tourne-t-il VRAIMENT dans le sens voulu ?
            _probeMeas += ownDelta * wantSign;
            // Judged after 0.35 s of full-command equivalent, so one bad frame cannot switch
            // modes.
            if (_probeCmd > 0.35f)
            {
                // In mode 0 a clearly wrong-way turn of more than 3° flips the sign and keeps the
                // mode.
                if (_turnMode == 0 && _probeMeas < -3f)
                {
                    // Le mode 0 tourne dans le mauvais sens : on inverse le signe.
                    _turnSign = -_turnSign;
                    MelonLogger.Msg("[Porter] rotation : sens inversé");
                }
                else if (Mathf.Abs(_probeMeas) < 2f)
                {
                    // Less than 2° of net movement means the mode has no effect, so the next one
                    // is tried. In mode 1, a wrong-way turn of 2° or more changes nothing.
                    _turnMode++; // mode suivant
                    MelonLogger.Msg("[Porter] rotation : passage au mode " + _turnMode);
                }
                _probeCmd = 0f;
                _probeMeas = 0f;
            }
        }

        /// <summary>Tous les os utiles du corps porté.</summary>
        private static Rigidbody[] BodyRbs(PhysicsRig rig)
        {
            // Uses the named torso, knee and foot bones. Only if none exist does it take every
            // rigidbody under the rig, inactive ones included.
            var list = new List<Rigidbody>();
            var t = rig.torso;
            if (t != null)
            {
                if (t.rbPelvis != null) list.Add(t.rbPelvis);
                if (t.rbSpine != null) list.Add(t.rbSpine);
                if (t.rbChest != null) list.Add(t.rbChest);
                if (t.rbNeck != null) list.Add(t.rbNeck);
                if (t.rbHead != null) list.Add(t.rbHead);
            }
            if (rig.rbKnee != null) list.Add(rig.rbKnee);
            if (rig.rbFeet != null) list.Add(rig.rbFeet);
            if (list.Count == 0) foreach (var r in rig.GetComponentsInChildren<Rigidbody>(true)) if (r != null) list.Add(r);
            return list.ToArray();
        }

        /// <summary>
        /// Avant du corps, axe du bassin le mieux aligné au regard.
        /// L'axe est choisi une seule fois puis réutilisé.
        /// </summary>
        private static Vector3 BodyForward(Transform pel, Transform head, ref int axis)
        {
            // Référence de cap : la tête si elle existe, sinon le bassin.
            Vector3 refFwd = head != null ? Flat(head.forward) : Flat(pel.forward);
            // The axis is chosen once per carry and kept in the caller's field; callers reset it
            // to -1 to force a new choice.
            if (axis < 0)
            {
                float best = -2f;
                for (int i = 0; i < Axes.Length; i++)
                {
                    // Each of the six pelvis axes is flattened; an axis that points straight up or
                    // down becomes zero and is skipped.
                    Vector3 c = Flat(pel.TransformDirection(Axes[i]));
                    if (c == Vector3.zero) continue;
                    float dot = Vector3.Dot(c, refFwd);
                    if (dot > best) { best = dot; axis = i; }
                }
                // If every axis was vertical, index 0 is used.
                if (axis < 0) axis = 0;
            }
            Vector3 fw = Flat(pel.TransformDirection(Axes[axis]));
            // World forward is the fallback when the chosen axis is currently vertical.
            return fw != Vector3.zero ? fw : Vector3.forward;
        }

        // =====================================================================
        //  PNJ (test solo)
        // =====================================================================

        private static AIBrain FindNearestNpc()
        {
            var me = BoneLib.Player.Head;
            // Only offline, matching the solo-only NPC carry.
            if (me == null || NetworkInfo.HasServer) return null;

            // The scene is searched at most once per second; between scans the cached list is
            // reused and destroyed entries are skipped.
            if (Time.time > _brainScan)
            {
                _brainScan = Time.time + 1f;
                _brains.Clear();
                foreach (var b in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                {
                    // Inactive NPCs and those without any rigidbody are not cached.
                    if (b == null || !b.gameObject.activeInHierarchy) continue;
                    var pel = NpcPelvis(b);
                    if (pel != null) _brains.Add((b, pel));
                }
            }

            AIBrain best = null;
            float bd = PickupRange;
            foreach (var (b, pel) in _brains)
            {
                if (b == null || pel == null) continue;
                float d = Vector3.Distance(me.position, pel.position);
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first active rigidbody whose name contains pelvis or hip, ignoring case.
        /// Otherwise it returns the heaviest one, or null if there are none.
        /// </summary>
        private static Rigidbody NpcPelvis(AIBrain b)
        {
            Rigidbody any = null;
            foreach (var rb in b.GetComponentsInChildren<Rigidbody>(false))
            {
                if (rb == null) continue;
                string n = rb.name.ToLowerInvariant();
                if (n.Contains("pelvis") || n.Contains("hip")) return rb;
                if (any == null || rb.mass > any.mass) any = rb;
            }
            return any;
        }

        private static void StartNpc(AIBrain brain)
        {
            // Copied into a plain array once, so later physics steps do not search the hierarchy.
            var all = brain.GetComponentsInChildren<Rigidbody>(false);
            var arr = new Rigidbody[all.Length];
            for (int i = 0; i < all.Length; i++) arr[i] = all[i];
            _npc = new NpcCarry { Brain = brain, Rbs = arr, Pelvis = NpcPelvis(brain) };
            // Forces the next refresh right away, in addition to the immediate ignore below.
            _ignoreRefresh = 0f;
            IgnoreWithObject(brain.gameObject);
            Notify("Porter (test solo)", "Tu portes un PNJ. Menu rapide → \"Poser\" pour le poser.", NotificationType.Success);
        }

        private static void StopNpc()
        {
            if (_npc == null) return;
            _npc = null;
            // Clears every remembered pair, including any left from a player carry.
            RestoreCollisions();
        }

        /// <summary>Le PNJ suit le joueur local, placé derrière lui (mêmes pas que FollowCarrier).</summary>
        private static void FollowNpc(float dt)
        {
            var me = BoneLib.Player.PhysicsRig;
            var myPel = me != null && me.torso != null ? me.torso.rbPelvis : null;
            // Uses the local player's own pelvis and head as the carrier.
            if (myPel == null || _npc.Pelvis == null) return;

            Vector3 fw = BodyForward(myPel.transform, BoneLib.Player.Head, ref _npc.Axis);
            _npc.SmoothFwd = _npc.SmoothFwd == Vector3.zero ? fw : Vector3.Slerp(_npc.SmoothFwd, fw, 1f - Mathf.Exp(-8f * dt));
            Vector3 dfw = _npc.SmoothFwd.sqrMagnitude > 0.01f ? _npc.SmoothFwd.normalized : fw;

            Vector3 target = myPel.position + Vector3.up * HeightOffset - dfw * BackOffset;
            Vector3 diff = target - _npc.Pelvis.position;
            // Uses the pelvis rigidbody velocity directly, without the finite difference used for
            // a remote carrier.
            Vector3 pv = myPel.velocity;
            // Past MaxLeash every bone is shifted by the full error and given only the carrier
            // velocity; otherwise the same correction as FollowCarrier applies.
            bool far = diff.magnitude > MaxLeash;

            Vector3 want = pv + Vector3.ClampMagnitude(diff * 12f, 8f);
            foreach (var rb in _npc.Rbs)
            {
                if (rb == null || rb.isKinematic) continue;
                if (far) rb.position += diff;
                rb.velocity = far ? pv : want;
                // Angular velocity is cut by 20% each step to limit spinning.
                rb.angularVelocity *= 0.8f;
            }
        }

        // =====================================================================
        //  Utilitaires
        // =====================================================================

        private static readonly Vector3[] Axes =
        {
            Vector3.forward, -Vector3.forward, Vector3.right, -Vector3.right, Vector3.up, -Vector3.up
        };

        /// <summary>
        /// Drops the vertical part and normalises: (3, 5, 4) becomes (0.6, 0, 0.8). A vector with
        /// almost no horizontal length becomes zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude < 0.0001f ? Vector3.zero : v.normalized; }

        /// <summary>
        /// Les deux corps ne doivent pas s'entrechoquer : on ignore toutes les
        /// collisions entre nos deux corps.
        /// </summary>
        private static void IgnoreWith(RigManager other, bool ignore)
        {
            var me = BoneLib.Player.RigManager;
            // Does nothing unless both rigs have a physics rig.
            if (other == null || me == null || me.physicsRig == null || other.physicsRig == null) return;

            // Inactive colliders are included, so parts that switch on later are already covered.
            var a = me.physicsRig.GetComponentsInChildren<Collider>(true);
            var b = other.physicsRig.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < a.Length; i++)
            {
                var ca = a[i];
                if (ca == null) continue;
                for (int j = 0; j < b.Length; j++)
                {
                    var cb = b[j];
                    if (cb == null) continue;

                    // Packs the first ID in the high 32 bits and the second, as unsigned, in the
                    // low 32, so a negative second ID cannot spread its sign over the first.
                    long key = (((long)ca.GetInstanceID()) << 32) ^ (uint)cb.GetInstanceID();
                    // Known pairs are skipped, so the two-second refresh only touches new
                    // colliders.
                    if (_ignored.ContainsKey(key)) continue;

                    // Chaque paire est mémorisée pour être restaurée plus tard.
                    UnityEngine.Physics.IgnoreCollision(ca, cb, ignore);
                    _ignored[key] = (ca, cb);
                }
            }
        }

        /// <summary>Ignore les collisions entre mon corps et un corps quelconque (PNJ).</summary>
        private static void IgnoreWithObject(GameObject other)
        {
            // Same pairing as IgnoreWith, but against every collider under any object; it always
            // ignores.
            var me = BoneLib.Player.RigManager;
            if (other == null || me == null || me.physicsRig == null) return;

            var a = me.physicsRig.GetComponentsInChildren<Collider>(true);
            var b = other.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < a.Length; i++)
            {
                var ca = a[i];
                if (ca == null) continue;
                for (int j = 0; j < b.Length; j++)
                {
                    var cb = b[j];
                    if (cb == null) continue;

                    long key = (((long)ca.GetInstanceID()) << 32) ^ (uint)cb.GetInstanceID();
                    if (_ignored.ContainsKey(key)) continue;

                    UnityEngine.Physics.IgnoreCollision(ca, cb, true);
                    _ignored[key] = (ca, cb);
                }
            }
        }

        private static void RestoreCollisions()
        {
            // Pairs whose colliders were destroyed are skipped; errors are swallowed so one bad
            // pair does not block the rest.
            foreach (var pair in _ignored.Values)
            {
                try
                {
                    if (pair.Item1 != null && pair.Item2 != null)
                        UnityEngine.Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
                }
                catch { }
            }
            // The map is emptied even if some restores failed, so the next carry starts clean.
            _ignored.Clear();
        }

        private static void Notify(string title, string msg, NotificationType type)
        {
            try
            {
                // Three-second popup with the title shown. If the notifier throws, the message
                // goes to the log instead.
                Notifier.Send(new Notification
                {
                    Title = title,
                    Message = msg,
                    Type = type,
                    PopupLength = 3f,
                    ShowTitleOnPopup = true
                });
            }
            catch { MelonLogger.Msg("[Porter] " + msg); }
        }
    }
}
