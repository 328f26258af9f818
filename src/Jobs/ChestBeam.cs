/*
 * Shows short-lived beams from a moving object to a chest by instantiating a connection effect
 * borrowed from a StationExtension prefab. Pulse finds that prefab and creates one persistent host
 * object, then Show creates or reuses the beam for the given pair and restarts its timer. The
 * host's Update destroys beams whose time has passed or whose object is already gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    /// ChestBeam
    /// The feedback when sorting: for an instant, a beam runs from the thing that moved to the chest it went into.
    ///
    /// The beam is borrowed from a StationExtension's connection effect rather than drawn from scratch. Each pulse
    /// lasts a fraction of a second; a repeated pulse for the same pair moves and rewinds the beam that is up.

    public class ChestBeam : MonoBehaviour
    {
        private const float Timeout = 0.30f;           /// how long a beam stays after its last pulse

        private static ChestBeam instance;
        private static GameObject prefab;
        /// <summary>
        /// Set after the first real search, so a failed search is never retried while the game
        /// runs.
        /// </summary>
        private static bool searched;

        /// Count: how many beams are on screen right now.
        public static int Count { get { return instance != null ? instance.beams.Count : 0; } }

        /// Pulse: idempotent per pair, so pulsing a beam that is already up rewinds it rather than stacking two.

        public static void Pulse(Component from, Component to)
        {
            // Until a prefab is found, nothing happens, and no host object is created either.
            if (from == null || to == null || !ConfigManager.ShowChestBeam.Value || !FindPrefab()) { return; }
            if (instance == null)
            {
                var host = new GameObject("DvergrAllies_ChestBeam");
                // The host survives scene loads; the beams sit at the scene root and can vanish
                // with a load, which the null checks handle.
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<ChestBeam>();
            }
            instance.Show(from, to);
        }

        private void Show(Component from, Component to)
        {
            // The from ID fills the high 32 bits and the to ID the low 32; the uint cast stops a
            // negative to ID from sign-extending over them. Direction matters, so (a, b) and (b,
            // a) are separate beams.
            long key = ((long)from.GetInstanceID() << 32) ^ (uint)to.GetInstanceID();
            Vector3 a = from.transform.position + Vector3.up * 1.2f;
            Vector3 b = to.transform.position + Vector3.up * 0.6f;
            Vector3 dir = b - a;
            // Endpoints closer than 0.1 units draw nothing, since LookRotation needs a non-zero
            // direction.
            if (dir.sqrMagnitude < 0.01f) { return; }

            // A beam whose object was destroyed elsewhere gets a fresh instance under the same
            // key.
            if (!beams.TryGetValue(key, out Beam beam) || beam.Go == null)
            {
                beam = new Beam { Go = UnityEngine.Object.Instantiate(prefab, a, Quaternion.identity) };   /// scene root
                beams[key] = beam;
            }
            beam.Go.transform.position = a;
            beam.Go.transform.rotation = Quaternion.LookRotation(dir.normalized);   /// effect's local +z is its flow axis
            beam.Go.transform.localScale = new Vector3(1f, 1f, dir.magnitude);      /// z scale stretches it to the distance
            // Every pulse pushes the end back, so pulses at 10.0 and 10.2 seconds keep the beam up
            // until 10.5.
            beam.Until = Time.time + Timeout;
        }

        private void Update()
        {
            // Keys are gathered first and removed afterwards, because removing from a dictionary
            // while enumerating it throws.
            expired.Clear();
            foreach (KeyValuePair<long, Beam> p in beams)
            {
                if (p.Value.Go == null || Time.time > p.Value.Until) { expired.Add(p.Key); }
            }
            foreach (long k in expired)
            {
                if (beams[k].Go != null) { UnityEngine.Object.Destroy(beams[k].Go); }
                beams.Remove(k);
            }
        }

        /// Borrowed, not built: the first StationExtension prefab with a connection effect supplies it.
        /// Searched for only once.

        private static bool FindPrefab()
        {
            if (prefab != null) { return true; }
            if (searched || ZNetScene.instance == null) { return false; }
            searched = true;
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                var ex = p != null ? p.GetComponent<StationExtension>() : null;
                if (ex == null || ex.m_connectionPrefab == null) { continue; }
                prefab = ex.m_connectionPrefab;
                Jotunn.Logger.LogInfo($"[Jobs] chest beams borrow '{prefab.name}' from '{p.name}'.");
                return true;
            }
            Jotunn.Logger.LogWarning("[Jobs] no workbench-extension beam in this build: drop chests work, but no beam is drawn.");
            return false;
        }

        private class Beam { public GameObject Go; public float Until; }
        private readonly Dictionary<long, Beam> beams = new Dictionary<long, Beam>();
        private readonly List<long> expired = new List<long>();
    }
}
