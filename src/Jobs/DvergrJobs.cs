/*
 * Runs a tamed dvergr's job on the client that owns it. Each jobs tick, Tick hands control to
 * hunting, fishing or gathering, and each of these walks a small step machine (Seek, Approach,
 * Work, Collect, Haul, Deposit) whose fields live on this component. Whatever other clients must
 * see is read from and written to the creature's ZDO: job, argument, post, chest key, tool and
 * durability, the carried bag and the shown state. Gathered items go into a string-encoded bag
 * that is parsed on demand and carried to the chest matched by its key, and each chest visit also
 * tops up arrows or bait. A private tool copy from BuildSwing is equipped while working and
 * removed when work stops, and Update swaps the animator's bash clips for a player swing that fits
 * the job. ApplyOrder resets the in-memory fields for a new order, and DropBag, DropTool and
 * OnDying spawn carried items back into the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    /// <summary>
    /// The worker AI of a tamed dvergr with a job: woodcutting, mining, hunting or fishing on the
    /// owner, then hauling what it gathered to its chest. The tool it works with is a private, bare
    /// copy of the real item whose Attack definition is rewritten in code (a poke with no stamina,
    /// health or eitr cost and a short AI range), and <c>Humanoid.StartAttack</c> with no target
    /// swings it. The copy goes into the dvergr's inventory, never into the bag, and is removed when
    /// it is put away; the real tool and its durability live on the ZDO.
    /// </summary>
    public class DvergrJobs : MonoBehaviour
    {
        /// <summary>
        /// Component references filled once in Awake. Tick does nothing while the AI, humanoid or
        /// tameable is missing, and the view must be valid and owned.
        /// </summary>
        internal ZNetView m_nview;
        internal MonsterAI m_ai;
        internal Humanoid m_hum;
        internal Tameable m_tame;

        /// <summary>
        /// The phases of gathering and hunting. Go switches between them and restarts the progress
        /// and stuck clocks. Haul and Deposit are both served by HaulTick, which sets Deposit
        /// itself once it is at the chest.
        /// </summary>
        private enum Step { Seek, Approach, Work, Collect, Haul, Deposit }
        private Step step = Step.Seek;
        private GameObject target;          // current logs / rocks / tree / breakable
        /// <summary>
        /// Stable hash of the target's prefab name, taken when the target is chosen.
        /// </summary>
        private int targetHash;
        /// <summary>
        /// Prefab name plus rounded x,z position of the current target (see Key). This is what Skip
        /// records, so a skipped target is recognised again by its place rather than by its object.
        /// </summary>
        private string targetKey;
        private Vector3 workSpot;           // ground point of the target, for loose pickups
        /// <summary>
        /// Swings since the target was chosen. The sixty-swing give-up in the Work step reads it.
        /// </summary>
        private int swingsOnTarget;
        private float lastSwing;            // Time.time of the last swing
        private float nextSeek;             // Time.time before which a failed scan is not repeated
        private float waitUntil;            // hauling retry clock
        private float stepStarted;
        private float collectFrom;           // hold still until then, so the drops can land
        /// <summary>
        /// Where the worker was when it last moved more than half a metre, and when that was. Stuck
        /// measures the time since then, and Go resets both.
        /// </summary>
        private Vector3 progressPos;
        private float progressAt;
        private bool noTargets;             // in range, but drained (or only unreachable)
        private ItemDrop.ItemData toolItem;     // the equipped copy (see BuildSwing): bare, private, never in the bag
        private string toolItemRaw;        // prefab;quality the equipped copy was built from, to rebuild after a change
        private ItemDrop collecting;        // the pickup being walked to, so a second in range is not grabbed first
        private float collectingSince;
        /// <summary>
        /// Targets and drops given up on, keyed by Key. Each stays out of FindTarget, hunting and
        /// collecting for the configured skip time.
        /// </summary>
        private readonly SkipList skips = new SkipList();
        private JobBag bagCache = new JobBag();          // parsed copy of Bag, refreshed only when the ZDO string changes
        private string bagRaw;
        // Swing clips from the player prefab's own animator, looked up once.
        private static AnimationClip s_axeSwing, s_pickSwing, s_bowFire;
        /// <summary>
        /// Names of the dvergr animator clips that SetSwingLook replaces. Every other clip stays as
        /// it is.
        /// </summary>
        private static readonly string[] BashClips = { "Crossbow Kolv Attack", "Staff Poke" };
        private Animator m_anim;                          // the dvergr's own
        private RuntimeAnimatorController m_origController;
        private int m_swingLook;            // which clip set is shown: 0 none, 1 axe, 2 pick, 3 bow
        private float m_nextLook;
        private uint lastTargetRev;         // target's ZDO revision at the last swing
        /// <summary>
        /// Swings since lastTargetRev last changed. Eight in a row with no change drop the target.
        /// </summary>
        private int swingsSinceProgress;
        private static bool s_clipsLooked;
        /// <summary>
        /// Layers that block the hunter's view of its prey. Only these world layers stop the sight
        /// line, and characters and items are not among them.
        /// </summary>
        private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        private ItemDrop.ItemData arrowItem;    // the equipped ammo copy, built from the loaded item
        private string arrowPrefab;
        private int shotStack = -1;         // arrow count before the last shot, until it is settled
        /// <summary>
        /// hunting is true while huntTarget holds a chosen prey. When that prey dies or vanishes,
        /// huntDeathAt and huntDeathTime record where and when, and a huntDeathTime of -1 means no
        /// kill is being collected.
        /// </summary>
        private bool hunting;
        private Character huntTarget;
        private Vector3 huntLastSeen;
        private Vector3 huntDeathAt;
        private float huntDeathTime = -1f;
        /// <summary>
        /// The land point the fisher stands on and the water point it faces, both found by
        /// FindShore. shoreKnown keeps them until the next order clears it.
        /// </summary>
        private Vector3 shore;
        private Vector3 shoreWater;
        private bool shoreKnown;
        /// <summary>
        /// Seconds spent at the shore since the last catch roll, compared against
        /// JobRules.FishSeconds.
        /// </summary>
        private float fishTimer;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_ai = GetComponent<MonsterAI>();
            m_hum = GetComponent<Humanoid>();
            m_tame = GetComponent<Tameable>();
        }

        private void Update()
        {
            // The look is checked only twice a second. It depends only on the job, the tool entry
            // and the config switch, so it does not need every frame.
            if (Time.time < m_nextLook) return;
            m_nextLook = Time.time + 0.5f;
            int want = 0;
            var kind = Kind;
            if (ConfigManager.EnableJobs != null && ConfigManager.EnableJobs.Value
                && (kind == JobKind.Woodcutter || kind == JobKind.Miner || kind == JobKind.Hunter)
                && !Tool.IsEmpty)
            {
                // Example: a miner with a tool wants 2 (pickaxe clip), a woodcutter 1 (axe clip)
                // and a hunter 3 (bow clip). A fisher, or any worker without a tool, wants 0 and
                // keeps its own animation.
                want = kind == JobKind.Miner ? 2 : kind == JobKind.Woodcutter ? 1 : 3;
            }
            SetSwingLook(want);
        }

        /// <summary>
        /// The player clip name that stands in for a dvergr's bash for a given look: the pickaxe
        /// swing, the axe swing (the pickaxe swing on a staff rig), else the bow.
        /// </summary>
        public static string SwingClipFor(int want, bool staffRig)
        {
            // Chooses by name the same clip that SetSwingLook chooses from the loaded clips. Any
            // value other than 1 or 2, including 0, yields the bow name.
            switch (want)
            {
                case 2: return "swing_pickaxe";
                case 1: return staffRig ? "swing_pickaxe" : "axe_swing";
                default: return "bow";
            }
        }

        /// <summary>
        /// Shows a player swing clip in place of the dvergr's own bash clips: 1 axe, 2 pickaxe,
        /// 3 bow. 0 restores the original controller.
        /// </summary>
        internal void SetSwingLook(int want)
        {
            // Without an animator or a controller, nothing changes and m_swingLook stays as it
            // was, so the next Update tries again.
            if (want == m_swingLook) return;
            if (m_anim == null) m_anim = GetComponentInChildren<Animator>();
            if (m_anim == null || m_anim.runtimeAnimatorController == null) return;
            // The dvergr's own controller is stored the first time, so every override is built
            // from it and never stacks on an earlier override.
            if (m_origController == null) m_origController = m_anim.runtimeAnimatorController;
            // The look is recorded before the clip lookup. A lookup that finds nothing below is
            // therefore not retried until the wanted look changes.
            m_swingLook = want;
            if (want == 0) { m_anim.runtimeAnimatorController = m_origController; return; }
            FindSwingClips();
            // A fresh override controller is built each time. GetOverrides fills the list with
            // every clip of the original, paired with its current override.
            var ov = new AnimatorOverrideController(m_origController);
            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            ov.GetOverrides(overrides);
            // A staff rig swings the pickaxe clip in place of the axe.
            bool staffRig = overrides.Any(p => p.Key != null && p.Key.name == "Staff Poke");
            // Example: want 1 on a rig that has a Staff Poke clip gets the pickaxe swing, want 1
            // on any other rig gets the axe swing, and want 3 gets whichever bow clip
            // FindSwingClips accepted.
            AnimationClip swing = want == 2 ? s_pickSwing
                : want == 1 ? (staffRig ? s_pickSwing : s_axeSwing)
                : s_bowFire;
            if (swing == null)
            {
                ConfigManager.LogJobs($"{name}: no player swing clip found; it keeps its own attack");
                return;
            }
            int bound = 0;
            for (int i = 0; i < overrides.Count; i++)
            {
                // Only the bash clips are swapped.
                if (overrides[i].Key != null && Array.IndexOf(BashClips, overrides[i].Key.name) >= 0)
                {
                    // The key stays the dvergr's clip and only the value changes, so the state
                    // machine keeps its states while the player clip plays.
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, swing);
                    bound++;
                }
            }
            if (bound == 0)
            {
                ConfigManager.LogJobs($"{name}: its animator has no bash clip to swap; it keeps its own attack");
                return;
            }
            // Applied only after at least one swap. A rig with no bash clip keeps its original
            // controller, although m_swingLook already records the new look.
            ov.ApplyOverrides(overrides);
            m_anim.runtimeAnimatorController = ov;
        }

        private static void FindSwingClips()
        {
            // The lookup runs once for all instances. The flag is set first, so if the Player
            // prefab or its animator is missing, the search is not repeated and the clips stay
            // null.
            if (s_clipsLooked) return;
            s_clipsLooked = true;
            var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            var anim = player != null ? player.GetComponentInChildren<Animator>(true) : null;
            // With no animator the clip list is empty, so all three clips end up null and
            // SetSwingLook logs and keeps the dvergr's own attack.
            var clips = (anim != null && anim.runtimeAnimatorController != null)
                ? anim.runtimeAnimatorController.animationClips
                : new AnimationClip[0];
            s_axeSwing = clips.FirstOrDefault(c => c != null && c.name == "axe_swing");
            s_pickSwing = clips.FirstOrDefault(c => c != null && c.name == "swing_pickaxe");
            // A bow clip is only used when it carries the attack event that fires the projectile.
            foreach (var name in new[] { "Bow Aim Recoil", "Fire Crossbow", "Bow" })
            {
                var c = clips.FirstOrDefault(x => x != null && x.name == name);
                if (c != null && c.events.Any(e => e.functionName == "OnAttackTrigger")) { s_bowFire = c; break; }
            }
            Jotunn.Logger.LogInfo("[Jobs] swing clips from the player's animator: axe "
                + (s_axeSwing != null ? "found" : "MISSING") + ", pickaxe "
                + (s_pickSwing != null ? "found" : "MISSING") + ", bow "
                + (s_bowFire != null ? s_bowFire.name : "none with a hit event: keeps its own"));
        }

        // ------------------------------------------------------------------ reading the ZDO

        internal ZDO Z => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

        /// <summary>
        /// Every property reads the ZDO afresh, so all clients see the same job. Without a valid
        /// ZDO they fall back to no job, an empty argument, the current position as post and an
        /// idle state.
        /// </summary>
        public JobKind Kind => Z == null ? JobKind.None : (JobKind)Z.GetInt(JobKeys.Job, (int)JobKind.None);
        public string Arg => Z == null ? "" : Z.GetString(JobKeys.Arg, "");
        public Vector3 Post => Z == null ? transform.position : Z.GetVec3(JobKeys.Post, transform.position);
        /// <summary>
        /// ChestKey and JobTool are parsed from their strings on every read. When there is no ZDO,
        /// they parse an empty string.
        /// </summary>
        public ChestKey Chest => ChestKey.Parse(Z != null ? Z.GetString(JobKeys.Chest, "") : "");
        public JobTool Tool => JobTool.Parse(Z != null ? Z.GetString(JobKeys.Tool, "") : "");
        public JobState State => Z == null ? JobState.Idle : (JobState)Z.GetInt(JobKeys.State, (int)JobState.Idle);
        public JobBag Bag
        {
            get
            {
                // The parsed bag is kept until the ZDO string differs from the one last parsed, so
                // repeated reads within one tick cost a string compare instead of a parse.
                var raw = Z != null ? Z.GetString(JobKeys.Bag, "") : "";
                if (raw != bagRaw)
                {
                    bagRaw = raw;
                    bagCache = JobBag.Parse(raw, out int skipped);
                    if (skipped > 0) ConfigManager.LogJobs($"{name}: {skipped} unreadable bag entr(ies) skipped");
                }
                return bagCache;
            }
        }

        /// <summary>
        /// Writes the formatted bag to the ZDO and re-parses that same string. The cache then
        /// matches exactly what other clients read, and the next Bag read does not parse again.
        /// </summary>
        private void SetBag(JobBag bag)
        {
            if (Z == null) return;
            var raw = bag.Format();
            Z.Set(JobKeys.Bag, raw);
            bagRaw = raw;
            bagCache = JobBag.Parse(raw);
        }
        private void SetTool(JobTool t) { Z?.Set(JobKeys.Tool, t.Format()); }
        /// <summary>
        /// The state is written only when it differs from the stored one, so a state set every tick
        /// does not rewrite the ZDO each time.
        /// </summary>
        internal void SetState(JobState s) { if (Z != null && Z.GetInt(JobKeys.State) != (int)s) Z.Set(JobKeys.State, (int)s); }

        private static float Now => Time.time;
        private bool IsOwner => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

        /// <summary>Runs every jobs tick on the owner; the client only reacts to ZDO changes.</summary>
        internal bool Tick(float dt)
        {
            // Only the ZDO owner runs the job. The method returns false on the paths where the job
            // does nothing this tick, such as no work, hunger, guarding or a fight, and leaves the
            // dvergr to its own AI there.
            if (!IsOwner || m_ai == null || m_hum == null || m_tame == null) return false;

            var kind = Kind;
            if (!ConfigManager.EnableJobs.Value || !JobRules.IsWork(kind) || !m_tame.IsTamed() || m_hum.IsDead())
            {
                // No work to do: the tool copy is put away.
                PutToolAway();
                return false;
            }
            // Hunger is checked before the guard branch, so when the setting is on, a hungry guard
            // also stops updating its state.
            if (ConfigManager.HungryWorkersStop.Value && m_tame.IsHungry()) { SetState(JobState.Hungry); return false; }

            // A guard only defends.
            if (kind == JobKind.Guard) { GuardTick(); return false; }

            // A target that has not hurt it for ten seconds is dropped when it is an animal or
            // beyond the defend range; any other target is fought before the job goes on.
            var foe = m_ai.m_targetCreature;
            // Example: with a defend range of 20, a non-animal foe that last hurt the dvergr 12 s
            // ago is dropped at 25 m but kept at 15 m. An animal is dropped at any distance once
            // ten seconds pass. Nothing is dropped within ten seconds of a hit.
            if (foe != null && m_ai.m_timeSinceHurt > 10f
                && (IsAnimal(foe) || Utils.DistanceXZ(foe.transform.position, transform.position) > ConfigManager.DefendRange.Value))
            {
                m_ai.m_targetCreature = null;
                m_ai.SetAlerted(false);
                foe = null;
            }
            if (foe != null) { SetState(JobState.Defending); return false; }

            try
            {
                // The job tick is wrapped so that one exception resets the step to Seek and clears
                // the target and pickup, instead of throwing on every later tick.
                return kind == JobKind.Hunter ? HuntTick(dt) : kind == JobKind.Fisher ? FishTick(dt) : GatherTick(dt, kind);
            }
            catch (Exception e)
            {
                ConfigManager.LogJobs($"{name}: job tick threw, resetting the step: {e}");
                step = Step.Seek; target = null; collecting = null;
                return false;
            }
        }

        /// <summary>
        /// A guard responds to whatever it is fighting, but lets go of an animal that has not hurt
        /// it for ten seconds.
        /// </summary>
        private void GuardTick()
        {
            // The state reads Defending while any target is set, even an animal that is released
            // just below. The release shows as Idle on the next tick.
            SetState(m_ai.m_targetCreature != null ? JobState.Defending : JobState.Idle);
            var foe = m_ai.m_targetCreature;
            if (foe != null && IsAnimal(foe) && m_ai.m_timeSinceHurt > 10f)
            {
                m_ai.m_targetCreature = null;
                m_ai.SetAlerted(false);
            }
        }

        private static bool IsAnimal(Character c)
        {
            // A humanoid never counts as an animal, even in the animal faction. For anything else,
            // either an AnimalAI or the AnimalsVeg faction is enough.
            return c != null && !(c is Humanoid) && (c.GetComponent<AnimalAI>() != null || c.m_faction == Character.Faction.AnimalsVeg);
        }

        private bool GatherTick(float dt, JobKind kind)
        {
            var tool = Tool;
            // The checks run in this order every tick: the tool must be present and match the job,
            // then it must not be broken. Either failure idles at the post; a broken tool is also
            // put away.
            if (tool.IsEmpty || !ToolFits(tool, kind)) { SetState(JobState.NoTool); return Idle(dt); }
            if (JobRules.Broken(tool.Durability)) { SetState(JobState.ToolBroken); PutToolAway(); return Idle(dt); }

            var bag = Bag;
            // Hauling starts only from Seek, Approach or Work, never in the middle of collecting
            // or while already hauling. JobRules.ShouldHaul decides from the bag total, the carry
            // limit and whether the last search found nothing.
            if (step != Step.Haul && step != Step.Deposit && step != Step.Collect
                && JobRules.ShouldHaul(bag.Total, ConfigManager.CarryLimit.Value, noTargets))
            {
                Go(Step.Haul);
            }

            switch (step)
            {
                case Step.Seek:
                    // A scan runs at most every three seconds. Between scans the worker idles at
                    // its post.
                    if (Now < nextSeek) return Idle(dt);
                    nextSeek = Now + 3f;
                    // Loose drops of the job's item near the post come before a new target.
                    if (bag.Total < CapFor(bag))
                    {
                        float r = kind == JobKind.Miner ? ConfigManager.OreSearchRadius.Value : ConfigManager.WorkRadius.Value;
                        var drop = NextDrop(Post, r, Arg);
                        if (drop != null)
                        {
                            workSpot = drop.transform.position;
                            collecting = drop;
                            collectingSince = Now;
                            // collectFrom is set to now, so there is no settle wait, because
                            // NextDrop only returns drops that are lying still.
                            collectFrom = Now;
                            return Go(Step.Collect);
                        }
                    }
                    target = FindTarget(kind, tool, out var why);
                    if (target == null)
                    {
                        // noTargets feeds ShouldHaul on later ticks. With something in the bag the
                        // worker hauls now instead of waiting for a full load. With an empty bag
                        // it idles, and its state gives the reason.
                        noTargets = true;
                        SetState(why);
                        if (bag.Total <= 0) return Idle(dt);
                        return Go(Step.Haul);
                    }
                    noTargets = false;
                    targetHash = Utils.GetPrefabName(target).GetStableHashCode();
                    // The key fixes the target's place now, so skipping it later records where it
                    // was chosen.
                    targetKey = Key(target);
                    swingsOnTarget = 0;
                    workSpot = target.transform.position;
                    Go(Step.Approach);
                    return true;

                case Step.Approach:
                    // A target that vanished on the way is treated like a felled one: whatever it
                    // left is collected around workSpot.
                    if (target == null) return Go(Step.Collect);
                    SetState(JobState.Walking);
                    var stand = StandPoint(target);
                    // The worker must come within 0.9 m to start work, and Work returns to
                    // Approach only beyond 1.5 m. Small shuffles while swinging therefore do not
                    // flip between the two steps.
                    if (Utils.DistanceXZ(transform.position, stand) <= 0.9f) return Go(Step.Work);
                    // Eight seconds without moving half a metre give the target up for the skip
                    // time.
                    if (Stuck(8f)) { Skip(); return Go(Step.Seek); }
                    MoveTo(dt, stand, 0.5f, false);
                    return true;

                case Step.Work:
                    if (target == null)
                    {
                        // The target is gone: wait a moment, then fetch what it left.
                        collectFrom = Now + 1.5f;
                        JobStats.Worked(this, kind);
                        return Go(Step.Collect);
                    }
                    SetState(JobState.Working);
                    var aim = AimPoint(target);
                    if (Utils.DistanceXZ(transform.position, StandPoint(target)) > 1.5f) return Go(Step.Approach);
                    // Stops, turns and equips on every Work tick, so the swing condition below
                    // sees the copy in hand.
                    m_ai.StopMoving();
                    Face(aim);
                    EquipTool(tool);
                    // A swing needs the previous attack finished, 1.4 s since the last swing, and
                    // the private copy actually equipped. EquipTool leaves toolItem null when it
                    // could not add the copy.
                    if (!m_hum.InAttack() && Now - lastSwing > 1.4f && toolItem != null && m_hum.GetCurrentWeapon() == toolItem)
                    {
                        if (swingsOnTarget >= 60)
                        {
                            // A fallback give-up: sixty swings on one target without felling it.
                            ConfigManager.LogJobs($"{name}: 60 swings on {target.name} without felling it: skipped");
                            Skip(); return Go(Step.Seek);
                        }
                        // A target whose ZDO revision has not moved in 8 swings is not being damaged.
                        var nv = target.GetComponent<ZNetView>();
                        // Example: revision 40 at the first check resets the count. If it still
                        // reads 40 when eight swings have passed, the target is skipped. A target
                        // with no valid view reads 0 every time, and because Go zeroed
                        // lastTargetRev, it is skipped after eight swings too.
                        uint rev = nv != null && nv.IsValid() ? nv.GetZDO().DataRevision : 0;
                        if (rev != lastTargetRev) { lastTargetRev = rev; swingsSinceProgress = 0; }
                        else if (swingsSinceProgress >= 8)
                        {
                            ConfigManager.LogJobs($"{name}: 8 swings at {target.name} changed nothing: skipped");
                            Skip(); return Go(Step.Seek);
                        }
                        // The attack height and look direction are set just before StartAttack, so
                        // the poke aims at the current aim point.
                        AimSwing(aim);
                        // StartAttack with no target swings at whatever the attack reaches. The
                        // swing is counted and durability is charged only when the attack actually
                        // started.
                        if (m_hum.StartAttack(null, false))
                        {
                            lastSwing = Now;
                            swingsOnTarget++;
                            swingsSinceProgress++;
                            // Durability lives on the ZDO tool entry, and each hit drains the
                            // copy's own per-use amount, or 1 without a copy. Breaking does not
                            // cut this swing short; the broken check on the next tick puts the
                            // tool away.
                            tool.Durability = JobRules.AfterHit(tool.Durability,
                                toolItem != null ? toolItem.m_shared.m_useDurabilityDrain : 1f);
                            SetTool(tool);
                            if (JobRules.Broken(tool.Durability))
                            {
                                SetState(JobState.ToolBroken);
                                Say("$dva_msg_tool_broken");
                            }
                        }
                    }
                    return true;

                case Step.Collect:
                    SetState(JobState.Collecting);
                    // Waits in place until collectFrom, then collects within 9 m of workSpot and
                    // returns to Seek once nothing more is taken.
                    if (Now < collectFrom) { m_ai.StopMoving(); return true; }
                    if (CollectTick(dt, workSpot, 9f, Arg)) return true;
                    return Go(Step.Seek);

                case Step.Haul:
                case Step.Deposit:
                    return HaulTick(dt);
            }
            return false;
        }

        private void AimSwing(Vector3 aim)
        {
            // Bows keep their own attack origin and height; only non-bow tools are aimed this way.
            if (toolItem == null || toolItem.m_shared.m_skillType == Skills.SkillType.Bows) return;
            var atk = toolItem.m_shared.m_attack;
            atk.m_attackOriginJoint = "";
            // Setting this on m_attack affects only this worker, because BuildSwing gave the copy
            // its own SharedData and Attack. Example: a log centre 0.1 m above the feet swings at
            // 0.25, and a rock face 3 m up swings at 1.6.
            atk.m_attackHeight = Mathf.Clamp(aim.y - transform.position.y, 0.25f, 1.6f);
            var d = aim - transform.position;
            d.y = 0;
            if (d.sqrMagnitude > 1e-4f) m_hum.SetLookDir(d.normalized);
        }

        /// <summary>
        /// Every step change clears the progress count and the stored revision and restarts the
        /// stuck clock from the current spot. It returns true so that callers can return Go(...)
        /// directly.
        /// </summary>
        private bool Go(Step s) { step = s; swingsSinceProgress = 0; lastTargetRev = 0; stepStarted = Now; progressPos = transform.position; progressAt = Now; return true; }

        private bool Idle(float dt)
        {
            var post = Post;
            // Walks back until within 3 m of the post, asking the AI to stop 2 m short, and then
            // stands. It always returns true, so an idling job still counts as handled.
            if (Utils.DistanceXZ(transform.position, post) > 3f) { MoveTo(dt, post, 2f, false); return true; }
            m_ai.StopMoving();
            return true;
        }

        private bool Stuck(float seconds)
        {
            // Any move over half a metre resets the clock, so Stuck is true only after the given
            // seconds spent within half a metre of one point.
            if (Vector3.Distance(transform.position, progressPos) > 0.5f) { progressPos = transform.position; progressAt = Now; return false; }
            return Now - progressAt > seconds;
        }

        private void Skip()
        {
            // With no key nothing is recorded, but the target is still dropped.
            if (targetKey != null) skips.Skip(targetKey, Now, ConfigManager.SkipTime.Value);
            target = null;
        }

        private static string Key(GameObject go)
        {
            var p = go.transform.position;
            // Example: a prefab at x 101.4, z -55.6 gives name@101,-56. Another of the same prefab
            // at x 101.2, z -56.3 gives the same key and is skipped along with it.
            return $"{Utils.GetPrefabName(go)}@{Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}";
        }

        /// <summary>
        /// Nearest target of the job within range of the post, by a collider query. Skipped targets,
        /// ones the tool's tier cannot work and, for a miner, rocks above the health cap are left out.
        /// </summary>
        private GameObject FindTarget(JobKind kind, JobTool tool, out JobState why)
        {
            why = JobState.NoTargets;
            // An empty target set means no targets for this kind and argument, and why stays
            // NoTargets.
            var set = JobTargets.For(kind, Arg);
            if (set.Count == 0) return null;
            float radius = kind == JobKind.Miner ? ConfigManager.OreSearchRadius.Value : ConfigManager.WorkRadius.Value;
            var post = Post;
            int tier = ToolTier(tool);
            GameObject best = null;
            float bestD = float.MaxValue;
            bool drainedByTier = false;
            var seen = new HashSet<ZNetView>();
            // Searches all layers, ignoring triggers. A target with several colliders is counted
            // once, through the seen set keyed on its ZNetView.
            foreach (var c in Physics.OverlapSphere(post, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                var nv = c.GetComponentInParent<ZNetView>();
                if (nv == null || !nv.IsValid() || !seen.Add(nv)) continue;
                var go = nv.gameObject;
                int p = nv.GetZDO().GetPrefab();
                if (!set.Contains(p)) continue;
                if (skips.IsSkipped(Key(go), Now)) continue;
                // A target the tool is too weak for is remembered, so that if nothing else
                // qualifies, the state reports a weak tool rather than no targets.
                if (JobTargets.MinTier.TryGetValue(p, out int minTier) && tier < minTier) { drainedByTier = true; continue; }
                if (kind == JobKind.Miner && Health(go) > ConfigManager.RockHealthCap.Value) continue;
                // Distance is measured from the worker, not the post; the post only bounds the
                // search.
                float d = Utils.DistanceXZ(go.transform.position, transform.position);
                if (d < bestD) { bestD = d; best = go; }
            }
            if (best == null && drainedByTier) why = JobState.ToolTooWeak;
            return best;
        }

        private static float Health(GameObject go)
        {
            // The first health component found wins. An object with none reads 0 and so always
            // passes the miner's health cap.
            var d = go.GetComponent<Destructible>();
            if (d != null) return d.m_health;
            var a = go.GetComponent<MineRock>();
            if (a != null) return a.m_health;
            var b = go.GetComponent<MineRock5>();
            return b != null ? b.m_health : 0f;
        }

        /// <summary>
        /// Where the dvergr stands to swing at it: beside a felled log, 1.6 m off its axis on the
        /// dvergr's own side, else 1.2 m from the aim point toward the dvergr.
        /// </summary>
        private Vector3 StandPoint(GameObject go)
        {
            // A felled log: stand beside it rather than off the end.
            if (go.GetComponent<TreeLog>() != null)
            {
                // Example: a log lying along +x gives side = (0,0,-1). A worker standing at larger
                // z than the centre gets a negative dot, so s = -1, and it stands 1.6 m from the
                // centre toward +z, on its own side.
                var c = LogCentre(go);
                var axis = go.transform.up;
                axis.y = 0;
                // A log standing on end has no horizontal up axis, so its flattened forward is
                // used instead.
                if (axis.sqrMagnitude < 0.001f) { axis = go.transform.forward; axis.y = 0; }
                axis.Normalize();
                var side = Vector3.Cross(Vector3.up, axis).normalized;
                float s = Vector3.Dot(transform.position - c, side) >= 0 ? 1f : -1f;
                return c + side * s * 1.6f;
            }
            var pt = AimPoint(go);
            var d = transform.position - pt;
            d.y = 0;
            // When the worker already stands at the aim point, it places itself 1.2 m behind its
            // own facing.
            if (d.sqrMagnitude < 0.001f) d = -transform.forward;
            return pt + d.normalized * 1.2f;
        }

        /// <summary>Where a felled log lies: its own centre of mass, else the centre of its colliders.</summary>
        private static Vector3 LogCentre(GameObject log)
        {
            var rb = log.GetComponent<Rigidbody>();
            // The rigidbody's centre of mass follows the log wherever it rolled. Without one, the
            // collider bounds are merged into a box that starts at the log's origin, so that point
            // is always inside.
            if (rb != null) return rb.worldCenterOfMass;
            var b = new Bounds(log.transform.position, Vector3.zero);
            foreach (var c in log.GetComponentsInChildren<Collider>())
            {
                if (c != null && !c.isTrigger) b.Encapsulate(c.bounds);
            }
            return b.center;
        }

        /// <summary>
        /// What to aim the attack at: a metre above a tree's root, a felled log's centre, else the
        /// point of the target's colliders nearest the dvergr's eye.
        /// </summary>
        private Vector3 AimPoint(GameObject go)
        {
            // Trees and felled logs return early, without looking at their colliders.
            if (go.GetComponent<TreeBase>() != null) return go.transform.position + Vector3.up * 1.0f;
            // A felled log lies wherever it settled, often off its own origin, so aim at its measured centre.
            if (go.GetComponent<TreeLog>() != null) return LogCentre(go);
            // A rock: the point on its collider nearest the eye, on whatever collider it is.
            var eye = transform.position + Vector3.up;
            var best = go.transform.position;
            float bestD = float.MaxValue;
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                Vector3 p;
                var mc = c as MeshCollider;
                if (mc != null && !mc.convex)
                {
                    // A concave mesh collider has no closest point query, so the point is found by
                    // rays from outside toward its centre, else the bounds' closest point.
                    p = c.bounds.ClosestPoint(eye);
                    var bc = c.bounds.center;
                    var dir = eye - bc;
                    dir.y = 0;
                    if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
                    dir.Normalize();
                    // reach puts the ray start outside the whole box in any direction, and the ray
                    // runs twice that far, so it crosses the box along the sampled line.
                    float reach = c.bounds.extents.magnitude + 2f;
                    // Rays are tried at eye height, then 0.4 m and 0.8 m lower, then at the box
                    // centre height. The first hit wins, and with no hit the bounds' closest point
                    // stays.
                    foreach (float y in new[] { eye.y, eye.y - 0.4f, eye.y - 0.8f, bc.y })
                    {
                        if (c.Raycast(new Ray(new Vector3(bc.x, y, bc.z) + dir * reach, -dir), out var hit, reach * 2f))
                        {
                            p = hit.point;
                            break;
                        }
                    }
                }
                else p = c.ClosestPoint(eye);
                // Keeps the nearest point to the eye over all colliders, comparing squared
                // distances. With no usable collider, the object's origin is returned.
                float dd = (p - eye).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = p; }
            }
            return best;
        }

        // ------------------------------------------------------------------ loading up

        private int CapFor(JobBag bag) { return ConfigManager.CarryLimit.Value + (bag.Total - LootCount(bag)); }

        /// <summary>Walks over loose drops of what this job gathers and puts them in the bag.</summary>
        private bool CollectTick(float dt, Vector3 spot, float radius, string item)
        {
            var bag = Bag;
            // Example: with a carry limit of 30 and 50 in the bag, 20 of them kept arrows, the cap
            // is 30 + (50 - 30) = 50. The bag is full when the loot alone reaches 30.
            int cap = CapFor(bag);
            if (bag.Total >= cap) return false;
            // A pickup chosen earlier is kept until it is gone, so the worker does not switch to a
            // closer one that shows up meanwhile. Only then is the nearest drop around the spot
            // chosen.
            if (collecting == null || !collecting.m_nview || !collecting.m_nview.IsValid())
            {
                collecting = NextDrop(spot, radius, item);
                collectingSince = Now;
                if (collecting == null) return false;
            }
            // Twelve seconds on one pickup give it up for the skip time. Returning true keeps the
            // step, and the next tick chooses another drop, if any.
            if (Now - collectingSince > 12f) { skips.Skip(Key(collecting.gameObject), Now, ConfigManager.SkipTime.Value); collecting = null; return true; }
            var at = collecting.transform.position;
            float hd = Utils.DistanceXZ(transform.position, at);
            // Walks until within 2.5 m. Between 2.5 and 4 m it also grabs the drop once it has
            // chased it for over four seconds and has not moved for three. Example: at 3.2 m, five
            // seconds in and stuck, the drop is taken.
            if (hd > 2.5f && !(hd < 4f && Now - collectingSince > 4f && Stuck(3f)))
            {
                MoveTo(dt, at, 0.8f, false);
                return true;
            }
            m_ai.StopMoving();
            // The drop must be owned here before it can be changed or destroyed. Ownership is
            // requested, and the pickup is retried on a later tick.
            if (!collecting.m_nview.IsOwner()) { collecting.RequestOwn(); return true; }
            if (!collecting.CanPickup() || !collecting.m_nview.IsValid()) return true;
            var data = collecting.m_itemData;
            string prefab = Utils.GetPrefabName(collecting.gameObject);
            // Add reports how many it took, with cap as the limit. If it took less than the whole
            // stack, the rest stays on the ground with its stack lowered and saved. Example:
            // taking 7 of a stack of 10 leaves 3.
            int added = bag.Add(prefab, data.m_quality, data.m_stack, cap);
            // Nothing taken means no room: the pickup is cleared, and false sends the caller back
            // to Seek.
            if (added <= 0) { collecting = null; return false; }
            SetBag(bag);
            if (added >= data.m_stack) ZNetScene.instance.Destroy(collecting.gameObject);
            else { data.m_stack -= added; collecting.Save(); }
            ConfigManager.LogJobs($"{name}: picked up {prefab} x{added} (bag {Bag.Total})");
            collecting = null;
            return true;
        }

        /// <summary>
        /// The nearest loose drop of <paramref name="item"/> (any item when null) within radius of the
        /// spot, that is not skipped, is still or rolling slowly and has no player standing next to it.
        /// </summary>
        private ItemDrop NextDrop(Vector3 spot, float radius, string item)
        {
            ItemDrop best = null;
            float bestD = float.MaxValue;
            // Searches the item layer with triggers included. Several colliders of one drop just
            // compare the same distance again.
            foreach (var c in Physics.OverlapSphere(spot, radius, LayerMask.GetMask("item"), QueryTriggerInteraction.Collide))
            {
                if (c == null) continue;
                var d = c.GetComponentInParent<ItemDrop>();
                if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                if (item != null && Utils.GetPrefabName(d.gameObject) != item) continue;
                if (skips.IsSkipped(Key(d.gameObject), Now)) continue;
                var rb = d.GetComponent<Rigidbody>();
                // A speed above 0.2 m/s (0.04 squared) means the drop is still falling or rolling,
                // so it is passed over this time.
                if (rb != null && rb.velocity.sqrMagnitude > 0.04f) continue;
                // Drops within 2.75 m of any player are left alone.
                if (PlayerNear(d.transform.position, 2.75f)) continue;
                float dd = Utils.DistanceXZ(d.transform.position, transform.position);
                if (dd < bestD) { bestD = dd; best = d; }
            }
            return best;
        }

        private static bool PlayerNear(Vector3 p, float r)
        {
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl != null && Vector3.Distance(pl.transform.position, p) < r) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ hauling and depositing

        private bool HaulTick(float dt)
        {
            var bag = Bag;
            // A hunter without arrows goes to the chest even with no loot, to restock. Any other
            // worker with no loot goes back to seeking.
            bool arrowless = Kind == JobKind.Hunter && ArrowCount(bag) == 0;
            if (LootCount(bag) == 0 && !arrowless) return Go(Step.Seek);
            // After a failed visit, waitUntil holds the worker at its post for the retry time.
            if (Now < waitUntil) return Idle(dt);

            var key = Chest;
            // An invalid key counts as a missing chest.
            var chest = key.Valid ? FindChest(key) : null;
            if (chest == null)
            {
                SetState(JobState.ChestMissing);
                waitUntil = Now + ConfigManager.ChestRetry.Value;
                return Idle(dt);
            }
            var spot = chest.transform.position;
            if (Utils.DistanceXZ(transform.position, spot) > 2.2f)
            {
                SetState(JobState.Hauling);
                // Fifteen seconds without progress on the way report the chest as missing, wait
                // the retry time and restart the Haul step, which also restarts its stuck clock.
                if (step == Step.Haul && Stuck(15f)) { SetState(JobState.ChestMissing); waitUntil = Now + ConfigManager.ChestRetry.Value; Go(Step.Haul); return Idle(dt); }
                MoveTo(dt, spot, 1.8f, false);
                return true;
            }
            m_ai.StopMoving();
            Face(spot);
            // Deposit is set directly rather than through Go, so the clocks are not reset while
            // the worker stands at the chest.
            step = Step.Deposit;
            SetState(JobState.Depositing);
            var outcome = Deposit(chest, bag);
            // Idle from Deposit means no loot is left, and the worker seeks again. Any other
            // outcome is shown, and the visit is retried after the wait.
            if (outcome == JobState.Idle) return Go(Step.Seek);
            SetState(outcome);
            waitUntil = Now + ConfigManager.ChestRetry.Value;
            return true;
        }

        internal static Container FindChest(ChestKey key)
        {
            // Searches 1.6 m around the stored position and accepts only a container whose prefab
            // and position Matches the key, so a different chest nearby is not used.
            foreach (var c in Physics.OverlapSphere(new Vector3(key.X, key.Y, key.Z), 1.6f, ~0, QueryTriggerInteraction.Ignore))
            {
                var ch = c != null ? c.GetComponentInParent<Container>() : null;
                if (ch == null || ch.m_nview == null || !ch.m_nview.IsValid()) continue;
                var at = ch.transform.position;
                if (key.Matches(ch.m_nview.GetZDO().GetPrefab(), at.x, at.y, at.z)) return ch;
            }
            return null;
        }

        /// <summary>
        /// Puts the bag into the chest, keeping prefab and quality. What the chest has no room for
        /// stays in the bag and is reported as full.
        /// </summary>
        private JobState Deposit(Container chest, JobBag bag)
        {
            var nv = chest.m_nview;
            // A chest on a ship is not used.
            if (chest.GetComponentInParent<Ship>() != null) return JobState.ChestMissing;
            // A chest someone has open is left alone, and it must be owned to be written to.
            chest.Load();
            if (chest.IsInUse()) return JobState.ChestBusy;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return JobState.ChestBusy;
            chest.Load();

            var inv = chest.GetInventory();
            bool added = false;
            bool refused = false;
            // Iterates over a copy, because entries are removed from the bag inside the loop.
            foreach (var e in bag.Entries.ToList())
            {
                if (Keeps(e.Prefab)) continue;
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(e.Prefab) : null;
                if (prefab == null) { ConfigManager.LogJobs($"{name}: {e.Prefab} is not an item: kept in the bag"); continue; }
                // A cloned item of the entry's quality probes for room, and the count drops one at
                // a time until the chest accepts it. Example: 30 where the chest fits 22 tries 30,
                // 29 and so on down to 22, adds 22 and marks the chest full.
                var probe = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                probe.m_quality = e.Quality;
                int n = e.Count;
                while (n > 0 && !inv.CanAddItem(probe, n)) n--;
                if (n <= 0) { refused = true; continue; }
                // An entry leaves the bag only after AddItem returned an item, so a failed add
                // keeps everything carried.
                if (inv.AddItem(e.Prefab, n, e.Quality, 0, 0L, "", false, false) == null) { refused = true; continue; }
                bag.Remove(e.Prefab, e.Quality, n);
                added = true;
                if (n < e.Count) refused = true;
                JobStats.Deposited(this, e.Prefab, n);
            }
            if (added) SetBag(bag);
            // Restocking happens on every visit, even when nothing was deposited.
            if (Kind == JobKind.Fisher) TakeBait(inv);
            if (Kind == JobKind.Hunter) TakeArrows(inv);
            ConfigManager.LogJobs($"{name}: deposit into {chest.name}: {(added ? "some" : "nothing")} added, {(refused ? "chest full" : "all in")}; "
                + $"bag {Bag.Total}");
            if (Kind == JobKind.Hunter && ArrowCount(Bag) == 0)
                // Out of arrows: a full chest is the more useful complaint while loot is left over.
                return LootCount(Bag) > 0 && refused ? JobState.ChestFull : JobState.NoArrows;
            // Example: when all loot went in, the result is Idle and the worker seeks again. Loot
            // left over because the chest refused room gives ChestFull. Loot left over only
            // because its entries are not items gives ChestBusy.
            return LootCount(Bag) == 0 ? JobState.Idle : (refused ? JobState.ChestFull : JobState.ChestBusy);
        }

        /// <summary>What the worker keeps across trips and puts nowhere; everything else is hauled home.</summary>
        private bool Keeps(string prefab)
        {
            // Kept items never count as loot and are never deposited: a hunter's ammo that fits
            // its bow and a fisher's bait.
            return (Kind == JobKind.Hunter && IsAmmoFor(prefab, Tool))
                || (Kind == JobKind.Fisher && prefab.StartsWith("FishingBait", StringComparison.Ordinal));
        }

        /// <summary>Whether an item can be loaded into the worker's bow: an ammo item of the bow's ammo type.</summary>
        private static bool IsAmmoFor(string prefab, JobTool bow)
        {
            // Both prefabs are looked up on every call. A missing prefab, a non-ammo item or a bow
            // with no ammo type gives false.
            var amP = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var bowP = bow.IsEmpty || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(bow.Prefab);
            var am = amP != null ? amP.GetComponent<ItemDrop>()?.m_itemData : null;
            var bw = bowP != null ? bowP.GetComponent<ItemDrop>()?.m_itemData : null;
            return am != null && bw != null
                && am.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && !string.IsNullOrEmpty(bw.m_shared.m_ammoType)
                && am.m_shared.m_ammoType == bw.m_shared.m_ammoType;
        }

        /// <summary>
        /// Loot is everything the worker does not keep. ArrowCount sums the entries that fit the
        /// current tool, so a different bow turns arrows it cannot shoot into loot.
        /// </summary>
        private int LootCount(JobBag bag) { return bag.Entries.Where(e => !Keeps(e.Prefab)).Sum(e => e.Count); }
        private int ArrowCount(JobBag bag) { var t = Tool; return bag.Entries.Where(e => IsAmmoFor(e.Prefab, t)).Sum(e => e.Count); }

        /// <summary>Takes arrows for the bow out of the chest until the hunter carries 20.</summary>
        private void TakeArrows(Inventory chest)
        {
            // Example: carrying 5 with a chest stack of 40 takes min(15, 40) = 15 and removes that
            // many from the chest, and the loop then stops at 20.
            var bag = Bag;
            var bow = Tool;
            int carrying = ArrowCount(bag);
            // Iterates over a copy, because items are removed from the chest inside the loop.
            foreach (var it in chest.GetAllItems().ToList())
            {
                if (carrying >= 20) break;
                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (prefab == null || !IsAmmoFor(prefab, bow)) continue;
                int take = bag.Add(prefab, it.m_quality, Math.Min(20 - carrying, it.m_stack), int.MaxValue);
                if (take <= 0) continue;
                chest.RemoveItem(it, take);
                carrying += take;
            }
            // The bag is written even when nothing was taken.
            SetBag(bag);
        }

        // ------------------------------------------------------------------ loaded and equipped

        /// <summary>
        /// Puts a private copy of the carried arrow stack into the hunter's inventory so it can
        /// shoot; the copy is rebuilt when the carried count no longer matches it.
        /// </summary>
        private void LoadArrows()
        {
            // The first ammo entry that fits the bow is loaded, and with none, any loaded copy is
            // removed. When nothing matches, FirstOrDefault returns a default entry whose Prefab
            // is null, which is what the check tests.
            var want = Bag.Entries.FirstOrDefault(x => IsAmmoFor(x.Prefab, Tool));
            if (want.Prefab == null) { UnloadArrows(); return; }
            // The copy is kept as long as it is the same arrow, is still in the inventory and
            // matches the bag entry's count. Any mismatch rebuilds it from the bag.
            if (arrowItem != null && arrowPrefab == want.Prefab && m_hum.GetInventory().ContainsItem(arrowItem)
                && arrowItem.m_stack == want.Count) return;
            UnloadArrows();
            var pf = ObjectDB.instance.GetItemPrefab(want.Prefab);
            if (pf == null) return;
            arrowItem = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            arrowItem.m_dropPrefab = pf;
            arrowItem.m_quality = want.Quality;
            arrowItem.m_stack = want.Count;
            arrowPrefab = want.Prefab;
            // If the inventory refuses the copy, no arrows are loaded, and the shot condition in
            // HuntTick fails until a later load succeeds.
            if (!m_hum.GetInventory().AddItem(arrowItem)) { arrowItem = null; arrowPrefab = null; }
        }

        /// <summary>Takes the arrows shot from the private copy off the bag.</summary>
        private void SyncArrows()
        {
            if (arrowItem == null) return;
            // Once the swing has had time to fire, a shot that used no arrow from the copy takes one.
            if (shotStack >= 0 && Now - lastSwing > 0.8f)
            {
                // shotStack holds the copy's size from before the shot. If the copy is still that
                // size 0.8 s after the swing, one arrow is charged here. A copy that already
                // shrank is not charged again. Example: 12 before and still 12 after 0.8 s gives
                // 11.
                if (arrowItem.m_stack == shotStack && arrowItem.m_stack > 0) arrowItem.m_stack--;
                shotStack = -1;
            }
            bool held = m_hum.GetInventory().ContainsItem(arrowItem) && arrowItem.m_stack > 0;
            int left = held ? arrowItem.m_stack : 0;
            var bag = Bag;
            int carried = bag.Count(arrowPrefab);
            // The bag only goes down here: when the copy holds fewer than the bag, the difference
            // is removed. Example: bag 12 and copy 11 removes 1.
            if (left < carried) { bag.Remove(arrowPrefab, arrowItem.m_quality, carried - left); SetBag(bag); }
            // A copy that ran empty or left the inventory is forgotten, so LoadArrows builds a new
            // one from the bag.
            if (!held) UnloadArrows();
        }

        private void UnloadArrows()
        {
            if (arrowItem != null && m_hum != null && m_hum.GetInventory().ContainsItem(arrowItem))
                m_hum.GetInventory().RemoveItem(arrowItem);
            arrowItem = null;
            arrowPrefab = null;
        }

        // ------------------------------------------------------------------ hunting

        /// <summary>
        /// Hunts the prey kind around the post: walks into sight and range, shoots, collects what the
        /// kill dropped, and hauls the loot home when full or out of arrows.
        /// </summary>
        private bool HuntTick(float dt)
        {
            var tool = Tool;
            // The same tool checks as gathering. The loaded arrow copy is removed whenever the
            // hunter cannot shoot.
            if (tool.IsEmpty || !ToolFits(tool, JobKind.Hunter)) { SetState(JobState.NoTool); UnloadArrows(); return Idle(dt); }
            if (JobRules.Broken(tool.Durability)) { SetState(JobState.ToolBroken); PutToolAway(); UnloadArrows(); return Idle(dt); }
            // Settles the last shot first, so the counts below include it.
            SyncArrows();
            var bag = Bag;

            if (step == Step.Haul || step == Step.Deposit) return HaulTick(dt);
            // Hauls when ShouldHaul says the loot is enough, or when the hunter is out of arrows,
            // is not collecting a kill and the retry wait has passed. The arrows in hand are
            // removed first.
            if (JobRules.ShouldHaul(LootCount(bag), ConfigManager.CarryLimit.Value, false)
                || (ArrowCount(bag) == 0 && huntDeathTime < 0 && Now >= waitUntil))
            { UnloadArrows(); Go(Step.Haul); return HaulTick(dt); }

            // Out of arrows during the retry wait, the hunter shows it and idles.
            if (ArrowCount(bag) == 0 && huntDeathTime < 0) { SetState(JobState.NoArrows); return Idle(dt); }

            if (huntDeathTime > 0)
            {
                SetState(JobState.Collecting);
                // Give the drops time to land.
                if (Now - huntDeathTime < 1.5f) { m_ai.StopMoving(); return true; }
                // Collects any of the prey's drop kinds within 10 m of the death spot. While none
                // is found it walks toward that spot, and 30 s after the kill it gives up
                // collecting and resumes hunting.
                if (CollectAnyTick(dt, huntDeathAt, 10f, PreyLoot())) return true;
                if (Now - huntDeathTime < 30f) { MoveTo(dt, huntDeathAt, 1.5f, false); return true; }
                ConfigManager.LogJobs($"{name}: done collecting at {huntDeathAt}; bag {Bag.Describe(null)}");
                huntDeathTime = -1f;
            }

            // A prey that died, or whose object is gone, counts as a kill. Collecting starts on
            // the next tick.
            if (hunting && (huntTarget == null || huntTarget.IsDead()))
            {
                // Where the prey died, else where it was last seen.
                huntDeathAt = huntTarget != null ? huntTarget.transform.position : huntLastSeen;
                huntDeathTime = Now;
                ConfigManager.LogJobs($"{name}: its prey died at {huntDeathAt}");
                huntTarget = null; hunting = false;
                JobStats.Kill(this);
                return true;
            }
            // A prey that strays more than 10 m past the hunt radius from the post is let go. A
            // new search runs at most every four seconds.
            if (huntTarget == null || Utils.DistanceXZ(huntTarget.transform.position, Post) > ConfigManager.HuntRadius.Value + 10f)
            {
                huntTarget = null; hunting = false;
                if (Now < nextSeek) return Idle(dt);
                nextSeek = Now + 4f;
                huntTarget = FindPrey();
                // With no prey found, loot already carried is hauled now. Otherwise the hunter
                // idles with NoTargets.
                if (huntTarget == null) { hunting = false; SetState(JobState.NoTargets); if (LootCount(bag) > 0) { UnloadArrows(); Go(Step.Haul); return HaulTick(dt); } return Idle(dt); }
                hunting = true;
                Go(Step.Approach);
            }
            huntLastSeen = huntTarget.transform.position;

            var aim = huntTarget.GetCenterPoint();
            // Sight is a linecast from 1.4 m above the feet to the prey's centre against
            // SightMask. Anything on those layers in between hides the prey.
            bool sees = !Physics.Linecast(transform.position + Vector3.up * 1.4f, aim, SightMask, QueryTriggerInteraction.Ignore);
            float hd = Utils.DistanceXZ(transform.position, aim);
            // Runs toward the prey, stopping 10 m short, while it is over 18 m away or out of
            // sight. Twelve seconds without progress skip this prey under its own key for the skip
            // time.
            if (hd > 18f || !sees)
            {
                SetState(JobState.Walking);
                if (Stuck(12f)) { targetKey = Key(huntTarget.gameObject); Skip(); huntTarget = null; hunting = false; return Go(Step.Seek); }
                MoveTo(dt, huntTarget.transform.position, 10f, true);
                return true;
            }
            m_ai.StopMoving();
            Face(aim);
            EquipTool(tool);
            LoadArrows();
            SetState(JobState.Working);
            // The copy's size before the shot, or -1 with no copy. It becomes shotStack when the
            // shot starts.
            int before = arrowItem != null ? arrowItem.m_stack : -1;
            // Shots are at least 1.6 s apart and need both the bow copy in hand and a loaded arrow
            // copy.
            if (!m_hum.InAttack() && Now - lastSwing > 1.6f && arrowItem != null && toolItem != null && m_hum.GetCurrentWeapon() == toolItem)
            {
                if (m_hum.StartAttack(null, false))
                {
                    lastSwing = Now;
                    shotStack = before;
                    tool.Durability = JobRules.AfterHit(tool.Durability,
                        toolItem != null ? toolItem.m_shared.m_useDurabilityDrain : 1f);
                    SetTool(tool);
                }
            }
            // Runs again after the shot, so arrows the attack took from the copy leave the bag in
            // the same tick.
            SyncArrows();
            return true;
        }

        /// <summary>What the hunted kind can drop, read from its own CharacterDrop.</summary>
        private HashSet<string> PreyLoot()
        {
            var set = new HashSet<string>();
            // Arg names the prey's prefab. With no such prefab or no CharacterDrop the set is
            // empty, and nothing is collected after a kill.
            var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Arg) : null;
            var cd = pf != null ? pf.GetComponent<CharacterDrop>() : null;
            if (cd != null) foreach (var drop in cd.m_drops) if (drop.m_prefab != null) set.Add(drop.m_prefab.name);
            return set;
        }

        /// <summary>
        /// Collects the nearest loose drop among several possible items around the spot, so meat,
        /// hide and the rest are all taken.
        /// </summary>
        private bool CollectAnyTick(float dt, Vector3 spot, float radius, HashSet<string> items)
        {
            // Chooses the nearest drop across all the item names by calling NextDrop once per
            // name, then keeps it until it is gone, as CollectTick does.
            if (collecting == null || !collecting.m_nview || !collecting.m_nview.IsValid())
            {
                collecting = null;
                foreach (var p in items)
                {
                    var d = NextDrop(spot, radius, p);
                    if (d != null && (collecting == null || Utils.DistanceXZ(d.transform.position, transform.position)
                        < Utils.DistanceXZ(collecting.transform.position, transform.position))) collecting = d;
                }
                collectingSince = Now;
                if (collecting == null) return false;
                ConfigManager.LogJobs($"{name}: going for {Utils.GetPrefabName(collecting.gameObject)} at {collecting.transform.position}");
            }
            // CollectTick then handles walking, ownership and the bag, limited to that one item's
            // name.
            return CollectTick(dt, spot, radius, Utils.GetPrefabName(collecting.gameObject));
        }

        /// <summary>Nearest live character of the hunt's prey kind that is not tame, a player or skipped, inside the hunt radius.</summary>
        private Character FindPrey()
        {
            var prefab = Arg;
            if (string.IsNullOrEmpty(prefab)) return null;
            var post = Post;
            float radius = ConfigManager.HuntRadius.Value;
            Character best = null;
            float bestD = float.MaxValue;
            foreach (var ch in Character.GetAllCharacters())
            {
                // Dead, tamed and player characters are never prey. The radius is measured from
                // the post, and the choice is by distance from the hunter.
                if (ch == null || ch.IsDead() || ch.IsTamed() || ch.IsPlayer()) continue;
                if (Utils.GetPrefabName(ch.gameObject) != prefab) continue;
                if (Utils.DistanceXZ(ch.transform.position, post) > radius) continue;
                if (skips.IsSkipped(Key(ch.gameObject), Now)) continue;
                float d = Utils.DistanceXZ(ch.transform.position, transform.position);
                if (d < bestD) { bestD = d; best = ch; }
            }
            return best;
        }

        // ------------------------------------------------------------------ fishing

        /// <summary>
        /// A fisherman finds a spot of shore near its post with water in front of it, stands there
        /// with the rod and catches a fish of the shore's biome every so often, faster with bait.
        /// The catch is hauled home like any other job's.
        /// </summary>
        private bool FishTick(float dt)
        {
            var tool = Tool;
            if (tool.IsEmpty || !ToolFits(tool, JobKind.Fisher)) { SetState(JobState.NoTool); return Idle(dt); }
            var bag = Bag;
            // Only fish count toward the haul. When a haul is due but only bait is carried, the
            // fisher returns to Seek and keeps fishing.
            if (step == Step.Haul || step == Step.Deposit || JobRules.ShouldHaul(CountFish(bag), ConfigManager.CarryLimit.Value, false))
            {
                if (step != Step.Haul && step != Step.Deposit) Go(Step.Haul);
                if (CountFish(bag) > 0) return HaulTick(dt);
                Go(Step.Seek);
            }

            // The shore is found once per order.
            if (!shoreKnown && !FindShore(Post, out shore, out shoreWater))
            {
                // The log is written only when the state is not yet NoWater, so a missing shore is
                // reported once rather than every tick. FindShore keeps running every tick until
                // it succeeds.
                if (State != JobState.NoWater && ZoneSystem.instance != null)
                    ConfigManager.LogJobs($"{name}: no shore within 8 m of its post {Post} (sea {ZoneSystem.instance.m_waterLevel:0.0}, ground at the post {ZoneSystem.instance.GetGroundHeight(Post):0.0})");
                SetState(JobState.NoWater);
                return Idle(dt);
            }
            shoreKnown = true;
            // Walks until within 1.2 m of the land point.
            if (Utils.DistanceXZ(transform.position, shore) > 1.2f)
            {
                SetState(JobState.Walking);
                MoveTo(dt, shore, 0.8f, false);
                return true;
            }
            m_ai.StopMoving();
            Face(shoreWater);
            EquipTool(tool);
            SetState(JobState.Working);

            // Bait is any carried entry whose prefab name starts with FishingBait. It changes the
            // catch interval through JobRules.FishSeconds.
            bool baited = bag.Entries.Any(e => e.Prefab.StartsWith("FishingBait", StringComparison.Ordinal));
            fishTimer += dt;
            if (fishTimer < JobRules.FishSeconds(ConfigManager.FishInterval.Value, baited)) return true;
            fishTimer = 0f;
            // The fish table is parsed from the config on every roll and rolled with the biome
            // name at the water point and a random value from 0 to 1.
            string fish = FishTable.Parse(ConfigManager.FishTable.Value, out int tableErrors).Roll(Heightmap.FindBiome(shoreWater).ToString(),
                UnityEngine.Random.value);
            // No fish, or a name that is not an item, sets NoWater and logs once per change of
            // state. The timer is already reset, so the next roll waits a full interval.
            if (fish == null || ObjectDB.instance.GetItemPrefab(fish) == null)
            {
                if (State != JobState.NoWater)
                    ConfigManager.LogJobs($"{name}: no fish for biome {Heightmap.FindBiome(shoreWater)} (rolled '{fish}'; table: {ConfigManager.FishTable.Value})");
                SetState(JobState.NoWater);
                return true;
            }
            if (baited)
            {
                var bait = bag.Entries.First(e => e.Prefab.StartsWith("FishingBait", StringComparison.Ordinal));
                // One bait is used for each catch, taken out before the fish is added.
                bag.Remove(bait.Prefab, bait.Quality, 1);
            }
            // The fish goes in as one item of quality 1 with no cap. The bag is written and the
            // catch counted only when the fish went in.
            if (bag.Add(fish, 1, 1, int.MaxValue) == 1) { SetBag(bag); JobStats.Fish(this, fish); }
            return true;
        }

        /// <summary>What a fisherman carries besides its bait.</summary>
        private static int CountFish(JobBag bag) { return bag.Entries.Where(e => !e.Prefab.StartsWith("FishingBait", StringComparison.Ordinal)).Sum(e => e.Count); }

        /// <summary>
        /// Where a fisherman stands and what it looks at: the first point 1 to 8 m from the post, in
        /// sixteen headings, whose ground is at least 0.2 m above the sea, with the ground 2 m further
        /// out at least 0.5 m below it.
        /// </summary>
        private static bool FindShore(Vector3 post, out Vector3 land, out Vector3 water)
        {
            // Both outputs start at the post, so they hold a value on failure.
            land = water = post;
            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            float sea = zs.m_waterLevel;
            // Rings from 1 m to 8 m out, each tried in sixteen headings 22.5° apart starting along
            // +x, so the nearest ring with a shore wins. Example: at r = 3 and heading 0, ground
            // 0.4 m above the sea at the land point and 1 m below it 2 m further out gives that
            // spot.
            for (float r = 1f; r <= 8f; r += 1f)
            {
                for (int i = 0; i < 16; i++)
                {
                    float a = i * Mathf.PI / 8f;
                    var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    var l = post + dir * r;
                    if (zs.GetGroundHeight(l) < sea + 0.2f) continue;
                    var w = l + dir * 2f;
                    if (zs.GetGroundHeight(w) > sea - 0.5f) continue;
                    // The land point is set on the ground and the water point at sea level. Face
                    // and the biome lookup use the water point.
                    land = new Vector3(l.x, zs.GetGroundHeight(l), l.z);
                    water = new Vector3(w.x, sea, w.z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Takes bait out of the chest until the fisherman carries 10.</summary>
        private void TakeBait(Inventory chest)
        {
            var bag = Bag;
            // Tops bait up to 10 the same way TakeArrows tops arrows up to 20, taking any chest
            // stack whose prefab name starts with FishingBait.
            int carrying = bag.Entries.Where(e => e.Prefab.StartsWith("FishingBait", StringComparison.Ordinal)).Sum(e => e.Count);
            foreach (var it in chest.GetAllItems().ToList())
            {
                if (carrying >= 10) break;
                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (prefab == null || !prefab.StartsWith("FishingBait", StringComparison.Ordinal)) continue;
                int take = bag.Add(prefab, it.m_quality, Math.Min(10 - carrying, it.m_stack), int.MaxValue);
                if (take <= 0) continue;
                chest.RemoveItem(it, take);
                carrying += take;
            }
            SetBag(bag);
        }

        /// <summary>
        /// The skill name a tool is matched to a job by: "Fishing" for a fishing rod, else the
        /// item's skill type.
        /// </summary>
        internal static string SkillOf(ItemDrop.ItemData it)
        {
            // A null item gives an empty skill name.
            if (it == null) return "";
            // A rod is told apart by its animation state, not by its skill type.
            return it.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.FishingRod
                ? "Fishing" : it.m_shared.m_skillType.ToString();
        }

        private static bool ToolFits(JobTool t, JobKind kind)
        {
            var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.Prefab) : null;
            var it = pf != null ? pf.GetComponent<ItemDrop>()?.m_itemData : null;
            // A tool whose prefab is not an item never fits.
            if (it == null) return false;
            return JobRules.ToolSkill(kind) == SkillOf(it);
        }

        private static int ToolTier(JobTool t)
        {
            var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.Prefab) : null;
            // Returns -1 when the prefab is missing, so any target with a minimum tier of 0 or
            // more is refused.
            return pf != null ? pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier : -1;
        }

        /// <summary>
        /// The private copy of the tool the dvergr swings: the real item cloned with its own shared
        /// data, whose Attack is rewritten into one plain poke that costs nothing, with a reach and
        /// AI range of at least 2.2 m. It uses no durability of its own; that is kept on the ZDO.
        /// </summary>
        private static ItemDrop.ItemData BuildSwing(JobTool t)
        {
            var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(t.Prefab) : null;
            if (pf == null) return null;
            var proto = pf.GetComponent<ItemDrop>().m_itemData;
            // The fields of the prototype's SharedData are copied into a new one and its Attack is
            // cloned. The edits below and in AimSwing therefore never reach the prefab's item or
            // any other item.
            var it = proto.Clone();
            it.m_dropPrefab = pf;
            it.m_quality = t.Quality;
            // Durability is copied from the ZDO entry, and since m_useDurability is turned off
            // below, the copy does not spend it.
            it.m_durability = t.Durability;
            var s = new ItemDrop.ItemData.SharedData();
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                f.SetValue(s, f.GetValue(proto.m_shared));
            it.m_shared = s;
            s.m_attack = proto.m_shared.m_attack.Clone();
            // A bow shoots without drawing.
            if (proto.m_shared.m_skillType == Skills.SkillType.Bows) s.m_attack.m_bowDraw = false;
            // One plain poke, with no combo chain.
            s.m_attack.m_attackAnimation = "attack_poke";
            s.m_attack.m_attackChainLevels = 1;
            s.m_attack.m_attackRandomAnimations = 0;
            // The swing costs no stamina, health or eitr.
            s.m_attack.m_attackStamina = 0;
            s.m_attack.m_attackHealth = 0; s.m_attack.m_attackHealthPercentage = 0; s.m_attack.m_attackEitr = 0;
            // Example: an attack range of 1.8 becomes 2.2, while 3 stays 3. The AI range is always
            // 2.2 m and the interval 1 s.
            s.m_attack.m_attackRange = Mathf.Max(s.m_attack.m_attackRange, 2.2f);
            s.m_aiAttackRange = 2.2f;
            s.m_aiAttackInterval = 1f;
            s.m_useDurability = false;    // the ZDO copy is the durability
            return it;
        }

        // ------------------------------------------------------------------ equipping

        /// <summary>
        /// Puts the private copy of the tool into the worker's hands: built once and rebuilt only when
        /// the tool's prefab or quality changes or the copy left its inventory.
        /// </summary>
        private void EquipTool(JobTool t)
        {
            // The key holds only prefab and quality, so a change in durability alone does not
            // rebuild the copy.
            var key = $"{t.Prefab};{t.Quality}";
            if (toolItem == null || toolItemRaw != key || !m_hum.GetInventory().ContainsItem(toolItem))
            {
                PutToolAway();
                toolItem = BuildSwing(t);
                toolItemRaw = key;
                // If building or adding fails, toolItem stays null and the swing checks in Work
                // and HuntTick fail until a later tick succeeds.
                if (toolItem == null || !m_hum.GetInventory().AddItem(toolItem)) { toolItem = null; return; }
            }
            // Equips only when the copy is not already held, so calling this every tick does
            // nothing more than the check.
            if (m_hum.GetCurrentWeapon() != toolItem) m_hum.EquipItem(toolItem, false);
        }

        private void PutToolAway()
        {
            // Unequips before removing, and clears the key so the next EquipTool rebuilds the
            // copy.
            if (toolItem == null || m_hum == null) return;
            m_hum.UnequipItem(toolItem, false);
            m_hum.GetInventory().RemoveItem(toolItem);
            toolItem = null;
            toolItemRaw = null;
        }

        // ------------------------------------------------------------------ orders, called from JobNet

        /// <summary>Sets job, state and post on the worker's ZDO and resets its AI for the new order.</summary>
        internal void ApplyOrder(JobKind kind, string arg, Vector3 post, string chest, long tamer, Player by)
        {
            var zdo = Z;
            if (zdo == null) return;
            // An order without a chest drops what the bag holds.
            var was = Kind;
            // The bag is dropped before the new job is written. An order whose job needs a chest
            // keeps the bag.
            if (!JobRules.NeedsChest(kind) && !Bag.IsEmpty) DropBag();
            zdo.Set(JobKeys.Job, (int)kind);
            zdo.Set(JobKeys.Arg, arg ?? "");
            zdo.Set(JobKeys.Post, post);
            zdo.Set(JobKeys.Chest, chest ?? "");
            zdo.Set(JobKeys.Tamer, tamer);
            SetState(JobState.Idle);
            // Clears every in-memory step, target, arrow and shore field so that the new job
            // starts with a fresh search. The tool stays on the ZDO.
            step = Step.Seek; target = null; collecting = null; huntTarget = null; hunting = false;
            shotStack = -1; UnloadArrows();
            huntDeathTime = -1f;
            shoreKnown = false;
            // With nextSeek and waitUntil at 0, the first tick searches and hauls at once.
            noTargets = false; nextSeek = 0f; waitUntil = 0f;

            if (kind == JobKind.Follow && by != null)
            {
                m_ai.ResetPatrolPoint();
                m_ai.SetFollowTarget(by.gameObject);
                zdo.Set(ZDOVars.s_follow, by.GetPlayerName());
            }
            else
            {
                m_ai.SetFollowTarget(null);
                zdo.Set(ZDOVars.s_follow, "");
                if (kind == JobKind.Stay || kind == JobKind.None) m_ai.SetPatrolPoint();
                else if (kind == JobKind.Guard) m_ai.SetPatrolPoint(post);
                else m_ai.ResetPatrolPoint();          // workers and the hunter roam around their post
            }
            if (!JobRules.IsWork(kind)) PutToolAway();
            // Any current fight target is dropped along with the old order.
            m_ai.m_targetCreature = null;
            ConfigManager.LogJobs($"{name}: order {was} -> {kind} '{arg}' post {post} chest '{chest}' by {(by != null ? by.GetPlayerName() : "?")}");
        }

        /// <summary>
        /// Spawns what has been carried (tool excluded) where the worker stands. An entry that does not
        /// spawn whole stays in the bag.
        /// </summary>
        internal void DropBag()
        {
            var bag = Bag;
            if (bag.IsEmpty) return;
            foreach (var e in bag.Entries.ToList())
            {
                // Passing -1 as durability leaves each spawned item with its default durability.
                if (DropItems(e.Prefab, e.Quality, e.Count, -1f) == e.Count) bag.Remove(e.Prefab, e.Quality, e.Count);
            }
            SetBag(bag);
        }

        /// <summary>
        /// Spawns the carried tool where the worker stands, or at the given point, and clears it.
        /// Returns false when it would not spawn; the tool entry is kept then.
        /// </summary>
        internal bool DropTool(Vector3? at = null)
        {
            var t = Tool;
            if (t.IsEmpty) return true;
            // The equipped copy is removed first, so the worker holds no tool once the entry is
            // dropped.
            PutToolAway();
            // Spawns one item with the ZDO durability. The tool entry is cleared only when that
            // spawn succeeded.
            if (DropItems(t.Prefab, t.Quality, 1, t.Durability, at) != 1) return false;
            SetTool(default);
            return true;
        }

        /// <summary>
        /// Spawns up to <paramref name="count"/> items as stacks a metre above the worker's feet (or
        /// the given point), scattered a little. Returns how many were spawned, so a partial spawn is
        /// visible to the caller.
        /// </summary>
        private int DropItems(string prefabName, int quality, int count, float durability, Vector3? at = null)
        {
            var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (pf == null) return 0;
            var proto = pf.GetComponent<ItemDrop>().m_itemData;
            // Splits the count into stacks of the item's max stack size, at least 1. Example: 75
            // with a max stack of 50 spawns 50, then 25.
            int maxStack = Math.Max(1, proto.m_shared.m_maxStackSize);
            int dropped = 0;
            var origin = (at ?? transform.position) + Vector3.up;
            while (dropped < count)
            {
                int stack = Math.Min(maxStack, count - dropped);
                var it = proto.Clone();
                it.m_dropPrefab = pf;
                it.m_quality = quality;
                it.m_stack = stack;
                if (durability >= 0) it.m_durability = durability;
                // Each stack lands within 0.3 m of the point. A failed spawn stops the loop, and
                // the count spawned so far is returned.
                if (ItemDrop.DropItem(it, stack, origin + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity) == null) break;
                dropped += stack;
            }
            return dropped;
        }

        /// <summary>What a dying tame dvergr's own bag and tool leave behind, spawned where it fell.</summary>
        internal void OnDying()
        {
            // Only the owner drops, so a death seen on several clients spawns the items once.
            if (!IsOwner) return;
            // The bag is dropped before the tool. An exception is logged rather than passed on to
            // the caller.
            try { DropBag(); DropTool(); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"[Jobs] {name}: dropping its bag/tool on death failed: {e.Message}"); }
        }

        // ------------------------------------------------------------------ movement and presentation

        /// <summary>Moves the vanilla way, through the AI's own MoveTo.</summary>
        private void MoveTo(float dt, Vector3 p, float dist, bool run)
        {
            m_ai.MoveTo(dt, p, dist, run);
        }

        /// <summary>
        /// Turns the body toward a point on the worker's own level and the look toward the point
        /// itself.
        /// </summary>
        private void Face(Vector3 at)
        {
            var planar = at - transform.position;
            planar.y = 0;
            // A point straight above or below leaves the facing unchanged.
            if (planar.sqrMagnitude < 1e-4f) return;
            m_hum.transform.rotation = Quaternion.LookRotation(planar.normalized);
            var head = at - (transform.position + Vector3.up);
            // Looks from one metre up. A point at exactly that spot falls back to the flat
            // direction.
            m_hum.SetLookDir(head.sqrMagnitude > 1e-4f ? head.normalized : planar.normalized);
        }

        private void Say(string text)
        {
            var p = Player.m_localPlayer;
            // Shown only to the local player within 20 m, in the top-left message area.
            if (p != null && Vector3.Distance(p.transform.position, transform.position) < 20f)
                p.Message(MessageHud.MessageType.TopLeft, DvergrText.L(text, m_tame.GetHoverName()), 0, null);
        }

        /// <summary>
        /// Extra hover lines for a worker: its job and state, what it carries and its tool's
        /// durability. Empty for every other kind or when jobs are off.
        /// </summary>
        public string HoverLines()
        {
            var kind = Kind;
            if (!JobRules.IsWork(kind) || !ConfigManager.EnableJobs.Value) return "";
            var arg = Arg;
            var backpack = Bag;
            // The job line names the argument only when one is set, through Pretty.
            string extra = "\n<color=#e8c35a>" + (arg.Length > 0
                ? DvergrText.L("$dva_hover_job_arg", JobWords.Kind(kind), Pretty(arg), JobWords.State(State))
                : DvergrText.L("$dva_hover_job", JobWords.Kind(kind), JobWords.State(State))) + "</color>";
            if (!backpack.IsEmpty) extra += "\n" + DvergrText.L("$dva_hover_carrying", backpack.Describe(Pretty));
            var tool = Tool;
            if (!tool.IsEmpty)
            {
                var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(tool.Prefab) : null;
                float max = pf != null ? pf.GetComponent<ItemDrop>().m_itemData.GetMaxDurability(tool.Quality) : 0;
                // Durability is shown as a whole percentage of the max for the tool's quality.
                // Example: 150 of 200 shows 75%. With no max, the percentage is left off.
                extra += "\n" + Pretty(tool.Prefab) + (max > 0 ? $" {Mathf.RoundToInt(100 * tool.Durability / max)}%" : "");
            }
            return extra;
        }

        /// <summary>Display name for a prefab: the item name, else a creature's name, localized.</summary>
        internal static string Pretty(string prefab)
        {
            // Uses an item's shared name first, then a character prefab's name. With neither, or
            // with no localization, the raw prefab name is shown.
            var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            string name = pf != null ? pf.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
            if (name == null && ZNetScene.instance != null) name = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>()?.m_name;
            return name == null || Localization.instance == null ? prefab : Localization.instance.Localize(name);
        }
    }
}
