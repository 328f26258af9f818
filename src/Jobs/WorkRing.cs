using UnityEngine;

namespace DvergrAllies.Jobs
{
    /// WorkRing
    /// A faint circle on the ground at the work centre, sized to the radius the worker uses.
    /// LineRenderer rather than a mesh.

    public class WorkRing : MonoBehaviour
    {
        /// <summary>
        /// Ninety-six points keep the circle smooth even at large radii.
        /// </summary>
        private const int Segments = 96;
        private const float Lift = 0.25f;       /// off the turf, so it does not z-fight it
        private const float LineWidth = 0.15f;

        private static WorkRing active;         /// one ring, one job: a second worker does not grow a pair of rings
        private LineRenderer line;
        private float shownRadius = -1f;
        private Vector3 shownCentre;

        /// Track
        /// Shows the ring while ConfigManager.ShowWorkRing is on; redraws only when the centre or radius moved.

        public static void Track(Vector3 centre, float radius)
        {
            // A radius of 0.5 or less, or the setting off, removes the ring entirely.
            if (!ConfigManager.ShowWorkRing.Value || radius <= 0.5f) { Hide(); return; }
            if (active == null)
            {
                active = new GameObject("DvergrAllies_WorkRing").AddComponent<WorkRing>();
                active.Build();
            }
            // Changes under 0.01 in radius and under 0.1 units of centre distance count as no
            // move; shownRadius starts at -1, so the first call always draws.
            if (Mathf.Abs(active.shownRadius - radius) < 0.01f && (active.shownCentre - centre).sqrMagnitude < 0.01f) { return; }
            active.Draw(centre, radius);
        }

        public static void Hide()
        {
            if (active == null) { return; }
            Object.Destroy(active.gameObject);
            active = null;
        }

        public static bool Showing { get { return active != null; } }

        private void Build()
        {
            line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            // Looping joins the last point to the first, closing the circle.
            line.loop = true;
            line.widthMultiplier = LineWidth;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // Shader names are tried in order and the first one found is used.
            Shader sh = Shader.Find("Particles/Standard Unlit")
                     ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                     ?? Shader.Find("Particles/Alpha Blended")
                     ?? Shader.Find("Sprites/Default");
            var mat = new Material(sh);
            Color c = new Color(1f, 0.82f, 0.35f, 0.75f);
            mat.color = c;
            // Some particle shaders tint from _TintColor rather than the main colour, so both are
            // set.
            if (mat.HasProperty("_TintColor")) { mat.SetColor("_TintColor", c); }
            line.material = mat;
        }

        private void OnDestroy()
        {
            // The material was made in Build, so destroying the object does not free it.
            if (line != null) { Object.Destroy(line.material); }
        }

        private void Draw(Vector3 centre, float radius)
        {
            shownCentre = centre;
            shownRadius = radius;
            line.positionCount = Segments;
            for (int i = 0; i < Segments; i++)
            {
                // For example, i = 24 gives a = π/2, placing the point at centre.z + radius.
                float a = i * Mathf.PI * 2f / Segments;
                var p = new Vector3(centre.x + Mathf.Cos(a) * radius, centre.y, centre.z + Mathf.Sin(a) * radius);
                // Each point sits at the terrain height plus Lift, so the ring follows slopes;
                // without a ZoneSystem it stays at the centre's height plus Lift.
                p.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y) + Lift;
                line.SetPosition(i, p);
            }
        }
    }
}
