/*
 * Keeps tamed Dvergr from wandering off mid-fight by running a Harmony prefix ahead of every
 * MonsterAI.UpdateAI call. The prefix first screens out creatures without a DvergrTameable using
 * per-instance caches, then sets the flee flag and, for tamed ones, hands off to Leash. Leash
 * picks the leash length and center, tracks which instances are away in a static set keyed by
 * instance id, and while away wipes the AI's target state before UpdateAI runs. Because that set
 * persists across frames, leaving and returning use different distances.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DvergrAllies
{
    // Runs before MonsterAI.UpdateAI for creatures carrying a DvergrTameable.
    //
    //   1. Sets m_fleeIfHurtWhenTargetCantBeReached: always on for untamed ones, and for tamed ones
    //      only when <see cref="ConfigManager.FleeWhenHurtAndStuck"/> is enabled.
    //
    //   2. The leash, tamed only: the center is the follow target if there is one, otherwise the
    //      patrol point. The leash length is <see cref="ConfigManager.MaxFollowLeash"/>, or
    //      <see cref="ConfigManager.GuardRadius"/> while jobs are enabled and the Dvergr's job is Guard.
    //      Once the Dvergr is farther than the leash from its center it counts as away: its target and
    //      alert are cleared every frame and its target search is held off, so it goes back. It is let
    //      go again once it is within <see cref="ReengageFraction"/> of the leash.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    public static class DvergrAllyLeash
    {
        // Per instance; filled on first use, collected along with the instance.
        static readonly ConditionalWeakTable<MonsterAI, object> Ours = new ConditionalWeakTable<MonsterAI, object>();
        /// <summary>
        /// Negative results are cached too, so GetComponent runs at most once per AI instance
        /// rather than every frame.
        /// </summary>
        static readonly ConditionalWeakTable<MonsterAI, object> NotOurs = new ConditionalWeakTable<MonsterAI, object>();
        /// <summary>
        /// The tables act as sets where only the presence of a key matters, so every entry shares
        /// this one placeholder value.
        /// </summary>
        static readonly object Mark = new object();
        // Instance ids currently known to be away from their center
        static readonly HashSet<int> Returning = new HashSet<int>();

        // Re-attach only when back within this fraction of the leash (so it settles instead of flapping)
        const float ReengageFraction = 0.6f;
        // While away, keep the target search timer at least this high
        const float HoldOffSeconds = 1f;

        // Is this an instance carrying a DvergrTameable? Cached per instance.
        static bool IsOurs(MonsterAI ai) {
            if (Ours.TryGetValue(ai, out _)) return true;
            if (NotOurs.TryGetValue(ai, out _)) return false;
            bool isOurs = ai.GetComponent<DvergrTameable>() != null;
            (isOurs ? Ours : NotOurs).Add(ai, Mark);
            return isOurs;
        }

        [HarmonyPrefix]
        public static void Prefix(MonsterAI __instance) {
            if (__instance == null) return;
            Character ch = __instance.m_character;
            if (ch == null || !IsOurs(__instance)) return;

            // Tamed ones flee when hurt and stuck only if the config allows it; untamed ones always may.
            bool tamed = ch.IsTamed();
            // Written on every update, so a config change or a change in tame state takes effect
            // on the next frame.
            __instance.m_fleeIfHurtWhenTargetCantBeReached = !tamed || ConfigManager.FleeWhenHurtAndStuck.Value;
            if (!tamed) return;
            Leash(__instance, ch);
        }

        // One tame, one frame.
        static void Leash(MonsterAI ai, Character c) {
            // Unity instance ids are unique among live objects, which is why they key the
            // Returning set.
            int id = ai.GetInstanceID();
            // A guarding Dvergr (with jobs enabled) uses the guard radius instead of the follow leash.
            float leash = ConfigManager.MaxFollowLeash.Value;
            // When Of gives null, or jobs are disabled, the follow leash stays in force.
            Jobs.DvergrJobs jobs = Jobs.JobTickPatch.Of(ai);
            if (jobs != null && jobs.Kind == Jobs.JobKind.Guard && ConfigManager.EnableJobs.Value)
                leash = ConfigManager.GuardRadius.Value;
            Vector3 center;
            GameObject follow = ai.GetFollowTarget();
            // A leash of zero or less turns the rule off, as does having neither a follow target
            // nor a patrol point; dropping the id means a later leash starts fresh.
            if (leash <= 0f || !TryCenter(ai, follow, out center)) {
                Returning.Remove(id);        // no leash or no center: no rule.
                return;
            }

            // Height is ignored, so a leader on a ledge straight above counts as close.
            float dist = Utils.DistanceXZ(c.transform.position, center);
            bool away = Returning.Contains(id);
            // With a 30 m leash it turns away past 30 m and is only released under 18 m (30 ×
            // 0.6); between 18 and 30 m it keeps whichever state it already had.
            if (!away && dist > leash) {
                // Out past the leash: count it as away until it is back within the re-engage distance.
                Returning.Add(id);
                away = true;
                ConfigManager.LogAI($"[Leash] {ai.gameObject.name} is {dist:F1} m from its " +
                    $"{(follow != null ? "leader" : "post")} " +
                    $"(leash {leash:F0} m): dropping its target and going back.");
            } else if (away && dist < leash * ReengageFraction) {
                Returning.Remove(id);
                ConfigManager.LogAI($"[Leash] {ai.gameObject.name} is back ({dist:F1} m); free to fight again.");
                // Returning here leaves this frame's targeting untouched, so the AI may pick a
                // fight again at once.
                return;
            }
            if (!away) return;

            // While away, don't let the AI chase a target: clear its target and alert, reset the attack
            // timer, and hold off the target search so it keeps heading back.
            if (ai.m_targetCreature != null || ai.m_targetStatic != null || ai.IsAlerted()) {
                ai.m_targetCreature = null;
                ai.m_targetStatic = null;
                ai.SetAlerted(false);
                ai.m_timeSinceAttacking = 0f;
            }
            // Raised on every frame while away, so at the start of each update the timer never
            // sits below HoldOffSeconds.
            if (ai.m_updateTargetTimer < HoldOffSeconds)
                ai.m_updateTargetTimer = HoldOffSeconds;
        }

        // Where to hold a tame Dvergr: its follow target if it has one, otherwise its patrol point.
        static bool TryCenter(MonsterAI ai, GameObject follow, out Vector3 center) {
            if (follow != null) { center = follow.transform.position; return true; }
            // With no follow target the center comes only from GetPatrolPoint; when that reports
            // none, Leash leaves the Dvergr unleashed.
            return ai.GetPatrolPoint(out center);
        }
    }
}
