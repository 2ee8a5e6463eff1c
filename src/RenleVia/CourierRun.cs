/*
 * Stages a delivery next to a locker model: Init places a van, a jetpack courier bot and one
 * parcel per queued order, and Update plays them through a fixed timeline measured from the start
 * time. The van descends over ArriveTime, opens its rear doors by FirstCycle, then stays parked
 * while the bot spends one CycleTime per order. In each cycle the bot takes a parcel at the rear,
 * flies to that locker's hover point, opens the locker once through the controller, slides the
 * parcel in and flies back. Afterwards the doors close, the bot climbs back in and the van lifts
 * off. The object destroys itself at Duration or when the controller or its model is gone.
 * DepositTime and Duration expose the same schedule to code outside this class.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace RenleVia
{
    /// <summary>
    /// The dispatched courier: a yellow delivery van lands, a jetpack courier bot gets out of the back, carries the locker's
    /// queued orders (cardboard boxes) to their lockers one by one, then the van leaves.
    /// </summary>
    public class CourierRun : MonoBehaviour
    {
        private const float ArriveTime = 6f;          // descent to the spot
        private const float FirstCycle = 7f;          // van on the ground, door opens
        private const float CycleTime = 8f;           // per order: eject, fly, deposit, return
        private const float DepositOffset = 4.6f;     // when each cycle's parcel is popped in
        private const float DepartTime = 8f;          // wait on the ground plus lift-off
        private const float HandHeight = 1f;
        private const float VanHalfLength = 2.3f;

        /// <summary>
        /// vanFlames and botFlames hold the flame cylinders that Flicker rescales and UpdateVan
        /// toggles. The three lists below are parallel and indexed by order i, with parcels[i] set
        /// to null once that parcel is deposited.
        /// </summary>
        private readonly List<Transform> vanFlames = new List<Transform>();
        private readonly List<Transform> botFlames = new List<Transform>();
        private readonly List<Transform> parcels = new List<Transform>();
        private readonly List<Vector3> hoverPoints = new List<Vector3>();
        private readonly List<Vector3> lockerPoints = new List<Vector3>();
        /// <summary>
        /// Holds one flag per order index, so each locker is opened only once per cycle. Its length
        /// of 16 bounds how many order indices UpdateCycle can mark.
        /// </summary>
        private readonly bool[] lockerOpened = new bool[16];

        private PaczkomatController controller;
        private List<PaczkomatController.Locker> targets;
        private float startTime;
        private PartBuilder parts;

        private Transform van;
        private Transform leftDoor, rightDoor;
        private Vector3 vanStart, vanApproach, vanSpot, vanLeave, vanEnd;
        private Quaternion vanRotation;
        private Vector3 lastVanPosition;

        private Transform bot;
        private Transform hands;
        private Vector3 rearPoint, cargoPoint;
        private float botYaw;
        private Vector3 lastBotPosition;

        private static readonly Color Yellow = new Color(1f, 0.8f, 0f);
        private static readonly Color Dark = new Color(0.16f, 0.16f, 0.16f);
        private static readonly Color Interior = new Color(0.05f, 0.05f, 0.05f);
        private static readonly Color Glass = new Color(0.08f, 0.12f, 0.16f);
        private static readonly Color Cardboard = new Color(0.72f, 0.54f, 0.33f);
        private static readonly Color Tape = new Color(0.86f, 0.74f, 0.52f);
        private static readonly Color Visor = new Color(0.2f, 0.85f, 1f);
        private static readonly Color Flame = new Color(1f, 0.55f, 0.1f);
        private static readonly Color HeadLight = new Color(1f, 0.97f, 0.85f);
        private static readonly Color TailLight = new Color(1f, 0.1f, 0.05f);

        /// <summary>
        /// Gives the run time at which order index's parcel disappears into its locker. For
        /// example, DepositTime(0) = 7 + 0 + 4.6 = 11.6 and DepositTime(2) = 7 + 16 + 4.6 = 27.6.
        /// </summary>
        internal static float DepositTime(int index) { return FirstCycle + index * CycleTime + DepositOffset; }
        /// <summary>
        /// The extra CycleTime covers the closing and departure. The van stays parked until 2 s
        /// after the last cycle, then flies for DepartTime - 2 = 6 s, so the run ends exactly here.
        /// For example, Duration(3) = 7 + 24 + 8 = 39.
        /// </summary>
        internal static float Duration(int orders) { return FirstCycle + orders * CycleTime + CycleTime; }

        internal void Init(PaczkomatController owner, List<PaczkomatController.Locker> lockers)
        {
            controller = owner;
            targets = lockers;
            parts = owner.Parts;
            startTime = Time.time;
            // Passing true keeps the current world pose while moving under the model's parent, so
            // all positions below stay in world space.
            transform.SetParent(owner.Model.parent, true);

            Transform m = owner.Model;
            // The x component of the world scale stands in for the model's scale when sizing the
            // frame offset and the parcels.
            float scale = m.lossyScale.x;
            Vector3 forward = m.forward, right = m.right;
            float groundY = m.position.y;
            // frontCenter is shifted along right by the controller's world half width before the
            // van offset is added.
            Vector3 frontCenter = m.position + right * owner.HalfWidthWorld;
            vanSpot = frontCenter + right * 3.7f + forward * (PaczkomatController.FrontZ * scale + 1.8f);
            vanSpot.y = groundY;
            // The van's nose points along the model's right, so its rear doors face back toward
            // the locker side.
            vanRotation = Quaternion.LookRotation(right, Vector3.up);
            // The point is 2.3 + 0.8 = 3.1 units behind the van centre, just outside the rear
            // doors. The bot takes and returns parcels here.
            rearPoint = vanSpot - right * (VanHalfLength + 0.8f);
            // The height 0.53 matches the top of the cargo floor (0.49 + 0.08 / 2), so the bot
            // stands on the floor while inside.
            cargoPoint = vanSpot - right * 1.4f + Vector3.up * 0.53f;

            // These are the start, end and curve control points for the two quadratic Bezier
            // flights, placed relative to the parking spot.
            vanStart = vanSpot + Vector3.up * 45f + right * 30f + forward * 20f;
            vanApproach = vanSpot + Vector3.up * 14f + right * 8f;
            vanLeave = vanSpot + Vector3.up * 12f + right * 4f;
            vanEnd = vanSpot + Vector3.up * 55f + right * 15f - forward * 35f;

            foreach (PaczkomatController.Locker l in lockers)
            {
                // Each locker's Center is in model space and is converted to world space here.
                Vector3 center = m.TransformPoint(l.Center);
                Vector3 hover = center + forward * 0.8f;
                // The hover point sits 0.8 in front of the locker and 1 unit below its centre, but
                // never below 0.05 above ground. For example, a centre at ground + 0.6 gives
                // ground - 0.4, which is lifted to ground + 0.05.
                hover.y = Mathf.Max(groundY + 0.05f, center.y - 1f);
                hoverPoints.Add(hover);
                // The deposit target lies 0.12 behind the centre, so the sliding parcel ends up
                // inside the compartment.
                lockerPoints.Add(center - forward * 0.12f);
            }

            BuildVan();
            BuildBot();
            BuildParcels(scale);

            van.position = vanStart;
            van.rotation = vanRotation;
            // Seeding the last position with vanStart keeps the first frame's velocity estimate,
            // and so its tilt, near zero.
            lastVanPosition = vanStart;
            bot.gameObject.SetActive(false);
        }

        void BuildVan()
        {
            // Materials are fetched by key, so runs share them. The "courier.flame" key is also
            // used by BuildBot.
            Material yellow = parts.Cached("van.yellow", Yellow, 0.55f);
            Material dark = parts.Cached("van.dark", Dark, 0.4f);
            Material interior = parts.Cached("van.interior", Interior, 0.1f);
            Material glass = parts.Cached("van.glass", Glass, 0.95f, Glass * 0.5f);
            Material head = parts.Cached("van.head", HeadLight, 0.9f, HeadLight * 10f);
            Material tail = parts.Cached("van.tail", TailLight, 0.9f, TailLight * 6f);
            // The flame material is created here so the van and the bot use the same cached one.
            Material flame = parts.Cached("courier.flame", Flame, 0.2f, Flame * 12f);
            Material grey = parts.Cached("van.grey", new Color(0.55f, 0.55f, 0.55f), 0.7f);

            van = parts.Empty(transform, "Van", Vector3.zero);

            // Cargo box, open at the rear behind the doors.
            parts.Box(van, "Floor", new Vector3(0f, 0.49f, -0.7f), new Vector3(2f, 0.08f, 3.2f), dark);
            parts.Box(van, "Roof", new Vector3(0f, 2.41f, -0.7f), new Vector3(2f, 0.08f, 3.2f), yellow);
            parts.Box(van, "WallL", new Vector3(-0.97f, 1.45f, -0.7f), new Vector3(0.06f, 2f, 3.2f), yellow);
            parts.Box(van, "WallR", new Vector3(0.97f, 1.45f, -0.7f), new Vector3(0.06f, 2f, 3.2f), yellow);
            parts.Box(van, "WallFront", new Vector3(0f, 1.45f, 0.87f), new Vector3(2f, 2f, 0.06f), yellow);

            parts.Box(van, "LiningL", new Vector3(-0.935f, 1.45f, -0.7f), new Vector3(0.01f, 1.84f, 3.1f), interior);
            parts.Box(van, "LiningR", new Vector3(0.935f, 1.45f, -0.7f), new Vector3(0.01f, 1.84f, 3.1f), interior);
            parts.Box(van, "LiningTop", new Vector3(0f, 2.365f, -0.7f), new Vector3(1.86f, 0.01f, 3.1f), interior);
            parts.Box(van, "LiningFront", new Vector3(0f, 1.45f, 0.835f), new Vector3(1.86f, 1.84f, 0.01f), interior);

            parts.Box(van, "Cab", new Vector3(0f, 1.15f, 1.55f), new Vector3(1.96f, 1.4f, 1.3f), yellow);
            parts.Box(van, "Windshield", new Vector3(0f, 1.48f, 2.205f), new Vector3(1.7f, 0.58f, 0.02f), glass);
            parts.Box(van, "WindowL", new Vector3(-0.985f, 1.48f, 1.65f), new Vector3(0.02f, 0.5f, 0.9f), glass);
            parts.Box(van, "WindowR", new Vector3(0.985f, 1.48f, 1.65f), new Vector3(0.02f, 0.5f, 0.9f), glass);
            parts.Box(van, "Bumper", new Vector3(0f, 0.6f, 2.25f), new Vector3(2f, 0.36f, 0.14f), dark);
            parts.Box(van, "BumperRear", new Vector3(0f, 0.5f, -2.33f), new Vector3(2f, 0.2f, 0.1f), dark);
            parts.Box(van, "Underbody", new Vector3(0f, 0.42f, 0f), new Vector3(1.9f, 0.12f, 4.4f), dark);

            foreach (float x in new[] { -0.7f, 0.7f })
                parts.Box(van, "HeadLight", new Vector3(x, 0.88f, 2.215f), new Vector3(0.32f, 0.15f, 0.02f), head);
            foreach (float x in new[] { -0.92f, 0.92f })
                parts.Box(van, "TailLight", new Vector3(x, 1f, -2.31f), new Vector3(0.12f, 0.32f, 0.02f), tail);

            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1.45f, 1.45f })
                {
                    // A 90° turn about z lays the cylinder's axis along x, so it reads as a wheel
                    // on the van's side.
                    parts.Shape(PrimitiveType.Cylinder, van, "Wheel", new Vector3(sx, 0.38f, sz), new Vector3(0.76f, 0.12f, 0.76f), dark).localRotation = Quaternion.Euler(0f, 0f, 90f);
                    parts.Shape(PrimitiveType.Cylinder, van, "Hub", new Vector3(sx * 1.06f, 0.38f, sz), new Vector3(0.36f, 0.02f, 0.36f), grey).localRotation = Quaternion.Euler(0f, 0f, 90f);
                }

            parts.Box(van, "StripeL", new Vector3(-1.005f, 0.95f, -0.2f), new Vector3(0.01f, 0.1f, 4.2f), dark);
            parts.Box(van, "StripeR", new Vector3(1.005f, 0.95f, -0.2f), new Vector3(0.01f, 0.1f, 4.2f), dark);
            foreach (float s in new[] { -1f, 1f })
            {
                Transform txt = parts.Empty(van, "SideText", new Vector3(s * 1.012f, 1.6f, -0.7f));
                txt.localRotation = Quaternion.Euler(0f, 90f * s, 0f);
                parts.Text(txt, "ImPost", Vector3.zero, new Vector2(2.4f, 0.6f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);
                parts.Text(txt, Localizer.VanSlogan, new Vector3(0f, -0.42f, 0f), new Vector2(2.2f, 0.2f), Dark, TextAlignmentOptions.Center, FontStyles.Normal);
            }

            // The door pivots sit at the van's outer edges x = ±1, with the panels offset half a
            // width inward, so rotating the empty swings each door on its hinge.
            leftDoor = parts.Empty(van, "DoorL", new Vector3(-1f, 1.45f, -2.32f));
            parts.Box(leftDoor, "Panel", new Vector3(0.5f, 0f, -0.02f), new Vector3(0.98f, 1.9f, 0.04f), yellow);
            parts.Box(leftDoor, "Window", new Vector3(0.5f, 0.45f, -0.041f), new Vector3(0.6f, 0.4f, 0.005f), glass);
            parts.Box(leftDoor, "Handle", new Vector3(0.88f, 0f, -0.05f), new Vector3(0.05f, 0.2f, 0.03f), dark);
            rightDoor = parts.Empty(van, "DoorR", new Vector3(1f, 1.45f, -2.32f));
            parts.Box(rightDoor, "Panel", new Vector3(-0.5f, 0f, -0.02f), new Vector3(0.98f, 1.9f, 0.04f), yellow);
            parts.Box(rightDoor, "Window", new Vector3(-0.5f, 0.45f, -0.041f), new Vector3(0.6f, 0.4f, 0.005f), glass);
            // The 180° turn makes the text face out from the rear door rather than into the cargo
            // area.
            Transform rearText = parts.Empty(rightDoor, "RearText", new Vector3(-0.5f, -0.25f, -0.045f));
            rearText.localRotation = Quaternion.Euler(0f, 180f, 0f);
            parts.Text(rearText, "ImPost", Vector3.zero, new Vector2(0.8f, 0.25f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);

            foreach (float sx in new[] { -0.75f, 0.75f })
                foreach (float sz in new[] { -1.6f, 1.6f })
                {
                    parts.Shape(PrimitiveType.Cylinder, van, "Thruster", new Vector3(sx, 0.3f, sz), new Vector3(0.3f, 0.06f, 0.3f), dark);
                    // Only the flames are kept, so Flicker and UpdateVan can rescale and toggle
                    // them without touching the thrusters.
                    vanFlames.Add(parts.Shape(PrimitiveType.Cylinder, van, "Flame", new Vector3(sx, 0.05f, sz), new Vector3(0.22f, 0.2f, 0.22f), flame));
                }
        }

        void BuildBot()
        {
            Material mat = parts.Cached("courier.yellow", Yellow, 0.45f);
            Material dark = parts.Cached("courier.dark", Dark, 0.4f);
            Material visor = parts.Cached("courier.visor", Visor * 0.3f, 0.9f, Visor * 6f);
            Material flame = parts.Cached("courier.flame", Flame, 0.2f, Flame * 12f);

            bot = parts.Empty(transform, "CourierBot", Vector3.zero);
            parts.Shape(PrimitiveType.Cylinder, bot, "Base", new Vector3(0f, 0.55f, 0f), new Vector3(0.42f, 0.12f, 0.42f), dark);
            parts.Shape(PrimitiveType.Sphere, bot, "Hips", new Vector3(0f, 0.72f, 0f), new Vector3(0.4f, 0.3f, 0.34f), dark);
            parts.Box(bot, "Torso", new Vector3(0f, 1.05f, 0f), new Vector3(0.56f, 0.58f, 0.36f), mat);
            parts.Text(bot, "ImPost", new Vector3(0f, 1.18f, 0.181f), new Vector2(0.42f, 0.1f), Dark, TextAlignmentOptions.Center, FontStyles.Bold);
            parts.Box(bot, "Neck", new Vector3(0f, 1.38f, 0f), new Vector3(0.14f, 0.1f, 0.14f), dark);
            parts.Box(bot, "Head", new Vector3(0f, 1.56f, 0f), new Vector3(0.4f, 0.3f, 0.34f), dark);
            parts.Box(bot, "Visor", new Vector3(0f, 1.58f, 0.171f), new Vector3(0.32f, 0.1f, 0.01f), visor);
            parts.Box(bot, "Cap", new Vector3(0f, 1.75f, -0.01f), new Vector3(0.42f, 0.09f, 0.36f), mat);
            parts.Box(bot, "CapBrim", new Vector3(0f, 1.72f, 0.22f), new Vector3(0.4f, 0.025f, 0.14f), mat);
            foreach (float x in new[] { -0.34f, 0.34f })
            {
                Transform arm = parts.Empty(bot, "Arm", new Vector3(x, 1.25f, 0.05f));
                arm.localRotation = Quaternion.Euler(70f, 0f, 0f);
                parts.Box(arm, "UpperArm", new Vector3(0f, -0.2f, 0f), new Vector3(0.12f, 0.42f, 0.12f), mat);
                parts.Box(arm, "Hand", new Vector3(0f, -0.44f, 0f), new Vector3(0.1f, 0.08f, 0.14f), dark);
            }
            // This empty marks where a carried parcel sits, 0.5 in front of the bot at HandHeight.
            // Hold and the deposit lerp both read its world pose.
            hands = parts.Empty(bot, "Hands", new Vector3(0f, HandHeight, 0.5f));

            parts.Box(bot, "Jetpack", new Vector3(0f, 1.08f, -0.29f), new Vector3(0.42f, 0.46f, 0.2f), dark);
            foreach (float x in new[] { -0.12f, 0.12f })
            {
                parts.Shape(PrimitiveType.Cylinder, bot, "Nozzle", new Vector3(x, 0.8f, -0.29f), new Vector3(0.1f, 0.06f, 0.1f), mat);
                botFlames.Add(parts.Shape(PrimitiveType.Cylinder, bot, "Flame", new Vector3(x, 0.62f, -0.29f), new Vector3(0.07f, 0.13f, 0.07f), flame));
            }
            // The base flame joins the same list, so it flickers with the jetpack flames.
            botFlames.Add(parts.Shape(PrimitiveType.Cylinder, bot, "BaseFlame", new Vector3(0f, 0.4f, 0f), new Vector3(0.22f, 0.12f, 0.22f), flame));
        }

        void BuildParcels(float scale)
        {
            const float boxW = 0.42f, boxH = 0.3f, boxL = 0.34f;
            Material cardboard = parts.Cached("courier.cardboard", Cardboard, 0.15f);
            Material tape = parts.Cached("courier.tape", Tape, 0.3f);
            Material yellow = parts.Cached("courier.yellow", Yellow, 0.45f);
            for (int i = 0; i < targets.Count; i++)
            {
                // Shrinks the box to at most 75% of the locker's height and 80% of the cell width,
                // never enlarging it. For example, a height of 0.3 at scale 1 gives 0.225 / 0.3 =
                // 0.75.
                float fit = Mathf.Min(1f, targets[i].Height * scale * 0.75f / boxH,
                    PaczkomatController.CellWidthModel * scale * 0.8f / boxW);
                // Parcels fill three columns along x (-0.5, 0, 0.5), stack in rows of three 0.34
                // apart, and alternate 0.3 in depth. The 0.15 * fit term lifts each scaled box so
                // its bottom rests on the floor at 0.53.
                Transform p = parts.Empty(van, "Parcel", new Vector3(-0.5f + (i % 3) * 0.5f, 0.53f + 0.15f * fit + (i / 3) * 0.34f, -1.6f + (i % 2) * 0.3f));
                p.localScale = Vector3.one * fit;
                parts.Box(p, "Box", Vector3.zero, new Vector3(boxW, boxH, boxL), cardboard);
                parts.Box(p, "TapeTop", new Vector3(0f, boxH * 0.5f + 0.001f, 0f), new Vector3(0.07f, 0.004f, boxL + 0.005f), tape);
                parts.Box(p, "TapeFront", new Vector3(0f, 0f, boxL * 0.5f + 0.001f), new Vector3(0.07f, boxH, 0.004f), tape);
                parts.Box(p, "Label", new Vector3(0.11f, 0.05f, boxL * 0.5f + 0.002f), new Vector3(0.14f, 0.09f, 0.003f), yellow);
                parcels.Add(p);
            }
        }

        void Update()
        {
            // The run cannot outlive the locker model it is positioned against.
            if (controller == null || controller.Model == null) { Destroy(gameObject); return; }
            float t = Time.time - startTime;
            int count = targets.Count;
            if (t >= Duration(count)) { Destroy(gameObject); return; }

            // This is when the last cycle ends. For example, two orders give 7 + 2 * 8 = 23.
            float cyclesEnd = FirstCycle + count * CycleTime;
            UpdateVan(t, cyclesEnd);
            UpdateDoors(t, cyclesEnd);
            UpdateBot(t, cyclesEnd);
            Flicker(vanFlames, 0.12f, 0.3f, 0f);
            Flicker(botFlames, 0.08f, 0.1f, 5f);
        }

        void UpdateVan(float t, float cyclesEnd)
        {
            Vector3 pos;
            bool engine = true;
            // Descent uses EaseOut so the van slows as it touches down. Departure uses EaseIn so
            // it speeds up as it leaves.
            if (t < ArriveTime)
                pos = Bezier(vanStart, vanApproach, vanSpot, EaseOut(t / ArriveTime));
            else if (t < cyclesEnd + 2f)
            {
                // The van stays parked from landing until 2 s after the last cycle, with its
                // engine off.
                pos = vanSpot;
                engine = false;
            }
            else
                pos = Bezier(vanSpot, vanLeave, vanEnd, EaseIn((t - cyclesEnd - 2f) / (DepartTime - 2f)));

            // Velocity is the per-frame position difference. The Max keeps a zero deltaTime from
            // dividing by zero.
            Vector3 delta = (pos - lastVanPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
            lastVanPosition = pos;
            van.position = pos;
            // Tilt into the descent and bank into the turn, like a helicopter.
            Vector3 local = Quaternion.Inverse(vanRotation) * delta;
            // Velocity in the van's own frame drives pitch from forward speed and roll from
            // sideways speed, each scaled by 0.6 and capped at 12°. A forward speed of 10 gives 6°
            // of pitch.
            float pitch = Mathf.Clamp(local.z * 0.6f, -12f, 12f);
            float roll = Mathf.Clamp(-local.x * 0.6f, -12f, 12f);
            van.rotation = vanRotation * Quaternion.Euler(pitch, 0f, roll);
            // The flames stay on for 0.3 s after touchdown, then go dark until departure begins.
            foreach (Transform f in vanFlames) f.gameObject.SetActive(engine || t < ArriveTime + 0.3f);
        }

        void UpdateDoors(float t, float cyclesEnd)
        {
            float open;
            // The doors open smoothly between landing (6 s) and FirstCycle (7 s) and stay open
            // until 0.6 s after the last cycle. They then close over 1 s, and SmoothStep's
            // clamping keeps them shut afterwards.
            if (t < ArriveTime) open = 0f;
            else if (t < FirstCycle) open = Mathf.SmoothStep(0f, 1f, (t - ArriveTime) / (FirstCycle - ArriveTime));
            else if (t < cyclesEnd + 0.6f) open = 1f;
            else open = 1f - Mathf.SmoothStep(0f, 1f, (t - cyclesEnd - 0.6f) / 1f);
            // Fully open is 100°. The right door gets the negated angle, so both swing outward.
            float angle = 100f * open;
            leftDoor.localRotation = Quaternion.Euler(0f, angle, 0f);
            rightDoor.localRotation = Quaternion.Euler(0f, -angle, 0f);
        }

        void UpdateBot(float t, float cyclesEnd)
        {
            // The van's backward direction, pointing from the van toward its rear doors.
            Vector3 side = -(vanRotation * Vector3.forward);
            // The bot is visible from 6.4 s, while the doors open, until 0.7 s after the last
            // cycle.
            bool active = t >= FirstCycle - 0.6f && t < cyclesEnd + 0.7f;
            bot.gameObject.SetActive(active);
            if (!active) return;

            Vector3 pos, face;
            if (t < FirstCycle)
            {
                // From 6.4 s to 7 s the bot walks out of the cargo area to rearPoint.
                float f = Mathf.SmoothStep(0f, 1f, (t - ArriveTime - 0.4f) / (FirstCycle - ArriveTime - 0.4f));
                pos = Vector3.Lerp(cargoPoint, rearPoint, f);
                face = side;
            }
            else if (t >= cyclesEnd)
            {
                // After the last cycle the bot walks back in over 0.7 s, facing into the van.
                float f = Mathf.SmoothStep(0f, 1f, (t - cyclesEnd) / 0.7f);
                pos = Vector3.Lerp(rearPoint, cargoPoint, f);
                face = -side;
            }
            else
            {
                // Clamping keeps the index valid at the exact end of the cycle window, where the
                // division would give count.
                int i = Mathf.Min((int)((t - FirstCycle) / CycleTime), targets.Count - 1);
                // c is the time within the current 8 s cycle, from 0 up to CycleTime.
                float c = t - FirstCycle - i * CycleTime;
                UpdateCycle(i, c, out pos, out face);
            }

            // A small bob of 0.03 units is added on top of whichever path was chosen.
            pos.y += Mathf.Sin(Time.time * 3.1f) * 0.03f;
            bot.position = pos;
            // The tiny forward term keeps LookRotation from getting a zero vector when the facing
            // has no horizontal part.
            float targetYaw = Quaternion.LookRotation(new Vector3(face.x, 0f, face.z).normalized + Vector3.forward * 0.0001f).eulerAngles.y;
            // Turning is limited to 300° per second, so facing changes between phases are
            // smoothed.
            botYaw = Mathf.MoveTowardsAngle(botYaw, targetYaw, 300f * Time.deltaTime);
            Vector3 delta = (pos - lastBotPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
            lastBotPosition = pos;
            // The bot leans forward 4° per unit of horizontal speed, capped at 12°. A speed of 3
            // reaches the cap.
            float flight = Mathf.Clamp(new Vector3(delta.x, 0f, delta.z).magnitude * 4f, 0f, 12f);
            bot.rotation = Quaternion.Euler(flight, botYaw, 0f);
        }

        void UpdateCycle(int i, float c, out Vector3 pos, out Vector3 face)
        {
            Vector3 hover = hoverPoints[i];
            Vector3 side = -(vanRotation * Vector3.forward);
            // Points back toward the locker front from the hover point, since the hover point lies
            // along the model's forward.
            Vector3 outward = -controller.Model.forward;
            Transform parcel = parcels[i];

            // In the first 0.6 s the bot stands at the rear and the parcel is pulled to its hands.
            if (c < 0.6f)
            {
                pos = rearPoint; face = -side;
                if (parcel != null)
                {
                    // Reparenting with world pose kept detaches the parcel from the van, so it no
                    // longer follows the van's tilt.
                    if (parcel.parent == van) parcel.SetParent(transform, true);
                    // Each frame lerps from the parcel's current pose by a growing fraction, which
                    // reaches 1 at c = 0.6, so the parcel lands in the hands.
                    parcel.position = Vector3.Lerp(parcel.position, hands.position, Mathf.Clamp01(c / 0.6f));
                    parcel.rotation = Quaternion.Slerp(parcel.rotation, hands.rotation, Mathf.Clamp01(c / 0.6f));
                }
                return;
            }
            // From 0.6 s to 2.8 s the bot flies to the hover point.
            if (c < 2.8f)
            {
                float f = Mathf.SmoothStep(0f, 1f, (c - 0.6f) / 2.2f);
                pos = Vector3.Lerp(rearPoint, hover, f);
                // The vertical move uses f * 1.3, clamped by SmoothStep, so height is reached at
                // about f = 0.77, before the horizontal arrival.
                pos.y = Mathf.Lerp(rearPoint.y, hover.y, Mathf.SmoothStep(0f, 1f, f * 1.3f));
                // The bot faces its direction of travel, then turns toward the locker after 2.4 s.
                face = c > 2.4f ? outward : hover - rearPoint;
                Hold(parcel);
                return;
            }
            if (c < 5.2f)
            {
                pos = hover; face = outward;
                // The flag makes OpenLocker fire on the first frame of this phase only, however
                // many frames it spans.
                if (!lockerOpened[i])
                {
                    lockerOpened[i] = true;
                    // The controller gets the locker's own Index, not the order position i, along
                    // with 2.2.
                    controller.OpenLocker(targets[i].Index, 2.2f);
                }
                if (parcel != null)
                {
                    if (c < 3.2f)
                    {
                        Hold(parcel);
                    }
                    else if (c < DepositOffset)
                    {
                        // From 3.2 s to DepositOffset (4.6 s) the parcel slides from the hands
                        // into the compartment over 1.4 s.
                        float f = Mathf.SmoothStep(0f, 1f, (c - 3.2f) / 1.4f);
                        parcel.position = Vector3.Lerp(hands.position, lockerPoints[i], f);
                        parcel.rotation = Quaternion.LookRotation(outward);
                    }
                    else
                    {
                        // At DepositOffset the parcel is removed and its slot cleared, so later
                        // phases and Hold skip it.
                        Destroy(parcel.gameObject);
                        parcels[i] = null;
                    }
                }
                return;
            }
            // From 5.2 s to 7.6 s the bot flies back. For the last 0.4 s of the cycle the clamped
            // fraction keeps it at rearPoint.
            float f2 = Mathf.SmoothStep(0f, 1f, (c - 5.2f) / 2.4f);
            pos = Vector3.Lerp(hover, rearPoint, f2);
            pos.y = Mathf.Lerp(hover.y, rearPoint.y, Mathf.SmoothStep(0f, 1f, f2 * 1.3f));
            // Near the end of the return the bot turns toward the van rear, ready to take the next
            // parcel.
            face = f2 > 0.9f ? -side : rearPoint - hover;
        }

        void Hold(Transform parcel)
        {
            // Null means the parcel has already been deposited.
            if (parcel == null) return;
            parcel.position = hands.position;
            parcel.rotation = hands.rotation;
        }

        static void Flicker(List<Transform> flames, float min, float range, float seed)
        {
            for (int i = 0; i < flames.Count; i++)
            {
                Vector3 s = flames[i].localScale;
                // Each flame's height follows Perlin noise over time, shifted by seed + i * 3.7,
                // so flames flicker independently. The value stays roughly between min and min +
                // range.
                s.y = min + range * Mathf.PerlinNoise(Time.time * 12f, seed + i * 3.7f);
                flames[i].localScale = s;
            }
        }

        static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
        {
            float u = 1f - t;
            // This is the quadratic Bezier curve. For example, t = 0.5 gives 0.25a + 0.5b + 0.25c,
            // which passes near but not through b.
            return u * u * a + 2f * u * t * b + t * t * c;
        }

        /// <summary>
        /// EaseOut starts fast and ends slowly (0.5 maps to 0.75). EaseIn starts slowly (0.5 maps
        /// to 0.25).
        /// </summary>
        static float EaseOut(float t) { return 1f - (1f - t) * (1f - t); }
        static float EaseIn(float t) { return t * t; }
    }
}
