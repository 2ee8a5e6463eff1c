/*
 * Builds a primitive cargo body under the given parent, centred on the average rope position and
 * sized to how far the ropes spread, then returns it hidden. Build creates every part and records
 * all child renderers plus the four flame cylinders; SetVisible toggles those renderers, and
 * Animate rescales the flames only while the body is shown. The visible flag is shared by both
 * methods.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RenleVia
{
    // Replaces the drop ship's body with an ImPost cargo platform built from primitives.
    // The new body is sized to the ship's rope anchors at runtime; flames animate while it is shown.
    internal class CargoHauler
    {
        private static readonly Color Yellow = new Color(1.0f, 0.80f, 0.00f);
        private static readonly Color Dark = new Color(0.16f, 0.16f, 0.16f);
        private static readonly Color Glass = new Color(0.08f, 0.12f, 0.16f);
        private static readonly Color Flame = new Color(1.0f, 0.55f, 0.10f);
        private static readonly Color Beacon = new Color(1.0f, 0.50f, 0.00f);

        private readonly List<Renderer> renderers = new List<Renderer>();
        private readonly List<Transform> flames = new List<Transform>();
        /// <summary>
        /// Starts true so the SetVisible(false) call at the end of Build is not skipped by its
        /// early return.
        /// </summary>
        private bool visible = true;

        internal static CargoHauler Build(ItemDropship ship, PartBuilder parts, Transform parent, float yaw, Vector3 fallbackCenter)
        {
            CargoHauler c = new CargoHauler();
            Transform root = parts.Empty(parent, "ImPostCargoHauler", Vector3.zero);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);

            // Derive the footprint and center from the rope positions.
            List<Vector3> ropePts = ship.ropes == null
                ? new List<Vector3>()
                : ship.ropes.Where(r => r != null).Select(r => r.transform.position).ToList();
            // Falls back to fallbackCenter when there are no ropes or all are null; e.g. ropes at
            // z=+2 and z=-2 average to z=0.
            Vector3 center = ropePts.Count > 0
                ? ropePts.Aggregate(Vector3.zero, (a, b) => a + b) / ropePts.Count
                : fallbackCenter;
            root.position = center;
            root.rotation = rot;

            // Undoes the yaw so each rope offset is measured along the body's own x and z axes.
            List<Vector3> local = ropePts.Select(p => Quaternion.Inverse(rot) * (p - center)).ToList();
            // Farthest rope on x plus a 0.6 margin, or 1.8 without ropes; ropes at x=±1.2 give
            // halfX=1.8, then clamped to 1.5–6.
            float halfX = (local.Count > 0 ? local.Max(p => Mathf.Abs(p.x)) : 1.8f) + 0.6f;
            // Same for z with a 0.9 margin and a 4.4 default, so no ropes gives halfZ=5.3, clamped
            // to 2.5–9.
            float halfZ = (local.Count > 0 ? local.Max(p => Mathf.Abs(p.z)) : 4.4f) + 0.9f;
            halfX = Mathf.Clamp(halfX, 1.5f, 6f);
            halfZ = Mathf.Clamp(halfZ, 2.5f, 9f);

            // Long axis forward.
            if (halfX > halfZ)
            {
                // Turning the body 90° maps old local (x,z) to new local (-z,x), so the winch
                // points still land on the ropes. Swapping the halves keeps the longer side on z,
                // where the cockpit goes.
                root.rotation = rot * Quaternion.Euler(0f, 90f, 0f);
                local = local.Select(p => new Vector3(-p.z, p.y, p.x)).ToList();
                (halfX, halfZ) = (halfZ, halfX);
            }

            Material yellow = parts.Cached("hauler.yellow", Yellow, 0.55f);
            Material dark = parts.Cached("hauler.dark", Dark, 0.4f);
            Material glass = parts.Cached("van.glass", Glass, 0.95f, Glass * 0.5f);
            Material flameMat = parts.Cached("courier.flame", Flame, 0.2f, Flame * 12f);
            Material beacon = parts.Cached("hauler.beacon", Beacon, 0.8f, Beacon * 10f);

            parts.Box(root, "Hull", new Vector3(0f, 0.95f, 0f), new Vector3(halfX * 2f, 1.6f, halfZ * 2f), yellow);
            parts.Box(root, "Belly", new Vector3(0f, 0.08f, 0f), new Vector3(halfX * 2f - 0.3f, 0.16f, halfZ * 2f - 0.3f), dark);
            parts.Box(root, "RoofStripe", new Vector3(0f, 1.76f, 0f), new Vector3(0.5f, 0.02f, halfZ * 2f - 0.4f), dark);

            // Cockpit is never wider than the hull or 2.4.
            float cabW = Mathf.Min(halfX * 2f, 2.4f);
            // Centre at halfZ+0.55 with depth 1.1 places the cab from the hull's front face to
            // halfZ+1.1; windshield and nose sit just beyond that.
            parts.Box(root, "Cockpit", new Vector3(0f, 1.15f, halfZ + 0.55f), new Vector3(cabW, 1.2f, 1.1f), yellow);
            parts.Box(root, "Windshield", new Vector3(0f, 1.35f, halfZ + 1.11f), new Vector3(cabW - 0.3f, 0.55f, 0.02f), glass);
            parts.Box(root, "Nose", new Vector3(0f, 0.6f, halfZ + 1.12f), new Vector3(cabW, 0.3f, 0.06f), dark);

            // ImPost text on both flanks.
            foreach (float side in new[] { -1f, 1f })
            {
                // The 0.012 offset puts the lettering just outside the hull surface instead of
                // inside it.
                Transform face = parts.Empty(root, "SideText", new Vector3(side * (halfX + 0.012f), 1.1f, 0f));
                face.localRotation = Quaternion.Euler(0f, 90f * side, 0f);
                parts.Text(face, "ImPost", new Vector3(0f, 0.15f, 0f), new Vector2(halfZ * 2f * 0.6f, 0.9f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);
                parts.Text(face, "CARGO", new Vector3(0f, -0.5f, 0f), new Vector2(halfZ * 2f * 0.3f, 0.3f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);
                // Parented to root, not to the rotated text face, so its size is given in body
                // axes.
                parts.Box(root, "SideStripe", new Vector3(side * (halfX + 0.006f), 0.35f, 0f), new Vector3(0.01f, 0.12f, halfZ * 2f), dark);
            }
            Transform rear = parts.Empty(root, "RearText", new Vector3(0f, 1.1f, -halfZ - 0.012f));
            rear.localRotation = Quaternion.Euler(0f, 180f, 0f);
            parts.Text(rear, "ImPost", Vector3.zero, new Vector2(halfX * 2f * 0.8f, 0.7f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);

            // Four rotor pods with flames, plus corner beacons on the roof.
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Pods sit 0.7 outside each side and 0.6 in from each end. The arm, centred at
                    // halfX+0.35 and 0.7 long, bridges from the hull side to the pod centre.
                    Vector3 pod = new Vector3(sx * (halfX + 0.7f), 1.0f, sz * (halfZ - 0.6f));
                    parts.Box(root, "Arm", new Vector3(sx * (halfX + 0.35f), 1.0f, pod.z), new Vector3(0.7f, 0.18f, 0.3f), dark);
                    parts.Shape(PrimitiveType.Cylinder, root, "Pod", pod, new Vector3(0.9f, 0.3f, 0.9f), dark);
                    parts.Shape(PrimitiveType.Cylinder, root, "PodRing", pod + Vector3.up * 0.32f, new Vector3(0.95f, 0.03f, 0.95f), yellow);
                    // Only the flames are kept, because Animate rescales them.
                    c.flames.Add(parts.Shape(PrimitiveType.Cylinder, root, "Flame", pod - Vector3.up * 0.55f,
                        new Vector3(0.6f, 0.35f, 0.6f), flameMat));
                    parts.Shape(PrimitiveType.Sphere, root, "Beacon", new Vector3(sx * (halfX - 0.2f), 1.82f, sz * (halfZ - 0.2f)),
                        Vector3.one * 0.18f, beacon);
                }
            }

            // Small winch heads at each rope position.
            foreach (Vector3 p in local)
            {
                // One winch per rope, raised 0.12; none are built when there are no ropes.
                parts.Box(root, "Winch", p + new Vector3(0f, 0.12f, 0f), new Vector3(0.35f, 0.25f, 0.35f), dark);
            }

            // Passing true keeps the world position and rotation computed above.
            root.SetParent(parent, true);
            // Includes inactive children, so every part is hidden and shown together.
            c.renderers.AddRange(root.GetComponentsInChildren<Renderer>(true));
            c.SetVisible(false);
            return c;
        }

        internal void SetVisible(bool show)
        {
            if (show == visible)
            {
                return;
            }
            visible = show;
            foreach (Renderer r in renderers)
            {
                // Skips renderers that have been destroyed since Build.
                if (r != null)
                {
                    r.enabled = show;
                }
            }
        }

        // Flickering engine flames while this body is shown.
        internal void Animate()
        {
            if (!visible)
            {
                return;
            }
            for (int i = 0; i < flames.Count; i++)
            {
                Vector3 s = flames[i].localScale;
                // Gives a y scale of roughly 0.25 to 0.5. The i*2.3 offset samples a different
                // noise row for each flame, so they flicker independently.
                s.y = 0.25f + 0.25f * Mathf.PerlinNoise(Time.time * 10f, i * 2.3f);
                flames[i].localScale = s;
            }
        }
    }
}
