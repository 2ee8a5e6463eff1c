using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using L = RenleVia.Localizer;

namespace RenleVia
{
    /// Gives the delivery dropship the look of a parcel locker and runs its
    /// landings, courier runs and hand-overs. The model is built in real-world
    /// proportions (roughly two metres tall) and then scaled to fit the ship.
    public class PaczkomatController : MonoBehaviour
    {
        /// Width of one module (72 cm cell + 4 cm frame on each side).
        internal const float ModuleWidth = 0.8f;
        /// <summary>
        /// 0.8 - 2 x 0.04 leaves a 0.72 m cell (CellWidth).
        /// </summary>
        private const float ModuleMargin = 0.04f;
        /// Depth of the locker columns (model metres) - a deep 72 x 72 cm cell.
        internal const float Depth = 0.7f;
        private const float PlinthHeight = 0.15f;
        private const float FrameThickness = 0.03f;
        private const float Unit = 0.10f;

        /// Locker grid, reading left to right, one array per column from the bottom
        /// up. Each entry is a cell height in 10 cm units; a negative one is the
        /// service panel.
        private static readonly int[][] Columns =
        {
            new[] { 4, 4, 2, 2, 2, 1, 1 },
            new[] { 2, 2, 4, 2, 2, 2, 2 },
            new[] { 4, -8, 2, 2 },
            new[] { 4, 2, 2, 4, 2, 1, 1 },
            new[] { 2, 4, 2, 2, 4, 2 },
        };
        /// <summary>
        /// Every column in Columns must sum to this in absolute units. Each does: for example 4 + 8
        /// + 2 + 2 = 16 for the panel column.
        /// </summary>
        private const int UnitsPerColumn = 16;
        /// Height of the status header above the lockers.
        private const float HeaderHeight = 0.28f;
        /// Z of the locker fronts in model space.
        internal static readonly float FrontZ = 0.35f;
        private static readonly float CellsBottom = 0.18f;
        /// <summary>
        /// 0.18 + 16 x 0.1 = 1.78.
        /// </summary>
        private static readonly float CellsTop = CellsBottom + UnitsPerColumn * Unit;
        /// <summary>
        /// 1.78 + 0.03 + 0.28 = 2.09 model metres.
        /// </summary>
        internal static readonly float TotalHeight = CellsTop + FrameThickness + HeaderHeight;
        private static readonly float CellWidth = ModuleWidth - 2f * ModuleMargin;
        private const float DoorGap = 0.008f;
        private const float DoorThickness = 0.02f;
        private const float OpenAngle = 105f;
        private const float DoorSpeed = 320f;
        private const float LandDelay = 5f;
        private const float LandingTimeout = 30f;
        private const float HandOverOpenSeconds = 5f;

        private static readonly Color Yellow = new Color(1.00f, 0.80f, 0.00f);
        private static readonly Color DoorYellow = new Color(1.00f, 0.83f, 0.23f);
        private static readonly Color Accent = new Color(0.235f, 0.235f, 0.23f); // #3C3C3B
        private static readonly Color ScreenBlue = new Color(0.31f, 0.66f, 1.00f);

        internal static PaczkomatController Current;

        private ItemDropship dropship;
        private Renderer anchorRenderer;
        private readonly List<Renderer> vanillaRenderers = new List<Renderer>();
        private readonly List<Renderer> ownRenderers = new List<Renderer>();
        private readonly List<Locker> lockers = new List<Locker>();
        private List<Locker> preferredLockers = new List<Locker>();
        private Transform root;
        private Transform model;
        private PickupMenu menu;
        private CargoHauler hauler;
        private bool parkedLocal;
        private float haulerVisibleUntil = -1f;
        private bool lastOwnVisible = true;
        private bool lastMuted;
        private readonly List<AudioSource> loopingAudio = new List<AudioSource>();
        private bool leaving;
        private bool landing;
        private float landingSince;
        private float landWaitTimer;
        private float parkedSince;
        private float runEnd;
        private readonly List<KeyValuePair<Order, float>> runDeposits = new List<KeyValuePair<Order, float>>();
        private const int MaxOrdersPerRun = 5;
        private static readonly System.Random Rng = new System.Random();

        internal PartBuilder Parts { get; private set; }
        internal Transform Model => model;

        /// Point the menu opens from - the middle of the locker bank.
        internal Vector3 MenuAnchor => root != null
            ? root.position
            : dropship.transform.position;

        public void Init(ItemDropship ship)
        {
            dropship = ship;
            Current = this;
            menu = gameObject.AddComponent<PickupMenu>();
            // Looping sources are captured only here, so sources added to the ship later are never
            // muted.
            loopingAudio.AddRange(ship.GetComponentsInChildren<AudioSource>(true).Where(a => a.loop));

            if (Plugin.DebugLogging.Value) LogHierarchy();

            // Hold every mesh on the ship, not just the prefab root renderer: the
            // hull is several children and hiding only the root leaves the rest
            // standing around the locker.
            vanillaRenderers.AddRange(
                ship.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer));
            // Returning here leaves root and Parts null. Update then stops after ServerTick, and
            // OnDestroy relies on the null-conditional Parts call.
            if (vanillaRenderers.Count == 0)
            {
                Plugin.Log.LogWarning("The dropship has no meshes - skipping the parcel locker model.");
                return;
            }

            // The visible hull, for the centre and height of the locker bank.
            anchorRenderer = PickAnchorRenderer(vanillaRenderers);

            // The hull's opaque lit material is handed to PartBuilder as the template
            // for the locker's materials.
            Material hullMaterial = vanillaRenderers
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit" && m.renderQueue < 2500);
            Parts = new PartBuilder(anchorRenderer.gameObject.layer, hullMaterial);

            // Starts from the anchor and grows over every visible mesh. Only its min.y, the ship's
            // floor, is used below.
            Bounds shipBounds = anchorRenderer.bounds;
            foreach (Renderer r in vanillaRenderers.Where(r => r.enabled && r.gameObject.activeInHierarchy))
                shipBounds.Encapsulate(r.bounds);

            // Anchor the bounds before we start hiding meshes.
            Bounds anchor = anchorRenderer.bounds;

            SetVanillaVisible(false);

            float yaw = PickFacingYaw(anchor.center);

            root = new GameObject("ImPostLocker").transform;
            // Horizontal centre of the anchor hull, vertical base of the whole ship.
            root.position = new Vector3(anchor.center.x, shipBounds.min.y, anchor.center.z);
            root.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Keeps the world placement computed above, then follows the hull as it moves.
            root.SetParent(anchorRenderer.transform, worldPositionStays: true);

            model = new GameObject("Model").transform;
            model.SetParent(root, false);
            model.localPosition = new Vector3(0f, Plugin.HeightOffset.Value, 0f);
            model.localRotation = Quaternion.Euler(0f, Plugin.Rotation.Value, 0f);
            // Clamped so a zero or negative Scale setting cannot collapse or mirror the model.
            model.localScale = Vector3.one * Mathf.Max(0.05f, Plugin.Scale.Value);

            BuildModel(model);
            ownRenderers.AddRange(root.GetComponentsInChildren<Renderer>(true));

            // Fallback locker order: full-size lockers first, then the ones closest
            // to eye level.
            preferredLockers = lockers
                .OrderBy(l => l.Height < 0.2f ? 1 : 0)
                .ThenBy(l => Mathf.Abs(l.Center.y - 0.9f))
                .ToList();

            SetupInteraction(model);
            SetupColliders(model);
            MoveLamp(model);
            hauler = CargoHauler.Build(ship, Parts, ship.transform, yaw, anchor.center);
            RenameScanNode();

            ImPostManager.Instance?.RequestState();

            Plugin.Log.LogInfo($"ImPost locker built (anchor: {anchorRenderer.name}, yaw {yaw:0}, {lockers.Count} lockers).");
        }

        /// The biggest of the hull's visible meshes, ignoring doors.
        private static Renderer PickAnchorRenderer(List<Renderer> renderers)
        {
            // The door is a small moving part, and if it dominates the measurements
            // the locker ends up in the wrong place.
            IEnumerable<Renderer> candidates = renderers.Where(r =>
                r.enabled && r.gameObject.activeInHierarchy &&
                !r.name.ToLowerInvariant().Contains("door"));
            // Used when every renderer is hidden or named as a door. The list is non-empty after
            // the check in Init, so First cannot throw.
            if (!candidates.Any()) candidates = renderers;
            return candidates.OrderByDescending(r => r.bounds.size.x * r.bounds.size.y * r.bounds.size.z).First();
        }

        /// Snaps the ship's own heading to the nearest quarter turn towards the
        /// landing position (or the elevator), so the locker faces the way in.
        private float PickFacingYaw(Vector3 shipCenter)
        {
            Transform shipTransform = dropship.transform;
            Vector3 shipForward = Vector3.ProjectOnPlane(shipTransform.forward, Vector3.up);
            // A hull whose forward points almost straight up or down has no usable horizontal
            // heading, so one is derived from its right axis.
            if (shipForward.sqrMagnitude < 0.01f) shipForward = Vector3.Cross(shipTransform.right, Vector3.up);
            // Atan2(x, z) gives Unity yaw, with 0 along +Z.
            float shipYaw = Mathf.Atan2(shipForward.x, shipForward.z) * Mathf.Rad2Deg;

            Transform entrance = null;
            if (StartOfRound.Instance != null)
            {
                entrance = StartOfRound.Instance.shipLandingPosition != null
                    ? StartOfRound.Instance.shipLandingPosition
                    : StartOfRound.Instance.elevatorTransform;
            }
            if (entrance == null) return shipYaw;

            Vector3 towardEntrance = entrance.position - shipCenter;
            towardEntrance.y = 0f;
            // Under half a metre apart, the direction to the entrance is too unstable to pick a
            // side.
            if (towardEntrance.magnitude < 0.5f) return shipYaw;

            float offset = Vector3.SignedAngle(shipForward, towardEntrance, Vector3.up);
            // Example: an offset of 130 degrees gives round(1.44) = 1, so the yaw becomes shipYaw
            // + 90.
            return shipYaw + Mathf.Round(offset / 90f) * 90f;
        }

        /// Builds, in model space: a plinth, the body, the roof, the brand stripe and
        /// name, and the locker grid with its service panel.
        private void BuildModel(Transform model)
        {
            Material yellowMat = Parts.Material(Yellow, 0.35f);
            Material doorMat = Parts.Material(DoorYellow, 0.5f);
            Material accentMat = Parts.Material(Accent, 0.3f);
            Material darkMat = Parts.Material(new Color(0.07f, 0.07f, 0.07f), 0.1f);
            Material screenMat = Parts.Material(ScreenBlue * 0.4f, 0.8f, ScreenBlue * 8f);
            Material blackMat = Parts.Material(new Color(0.02f, 0.02f, 0.02f), 0.7f);

            float gridWidth = Columns.Length * ModuleWidth;
            // 5 x 0.8 + 0.1 = 4.1 m: the grid plus 5 cm of body on each side.
            float bodyWidth = gridWidth + Unit;
            Parts.Box(model, "Plinth", new Vector3(0f, PlinthHeight / 2f, 0f), new Vector3(bodyWidth - ModuleMargin, PlinthHeight, 0.64f), accentMat);
            Parts.Box(model, "Body", new Vector3(0f, (PlinthHeight + TotalHeight) / 2f, 0f), new Vector3(bodyWidth, TotalHeight - PlinthHeight, Depth), yellowMat);
            Parts.Box(model, "Roof", new Vector3(0f, TotalHeight + FrameThickness / 2f, 0f), new Vector3(bodyWidth + 0.06f, FrameThickness, 0.76f), accentMat);
            Parts.Box(model, "Stripe", new Vector3(0f, CellsTop + FrameThickness + 0.01f, FrontZ + 0.002f), new Vector3(bodyWidth, 0.02f, 0.004f), accentMat);

            // The brand name in the header above the stripe.
            float textY = CellsTop + FrameThickness + 0.02f + 0.13f;
            Parts.Text(model, "ImPost", new Vector3(0f, textY, FrontZ + 0.003f), new Vector2(1.6f, 0.224f), Accent, TextAlignmentOptions.Center, FontStyles.Bold);

            int displayNumber = 1;
            for (int c = 0; c < Columns.Length; c++)
            {
                // Column 0: x0 = -2.0 + 0.04 = -1.96, cx = -1.96 + 0.36 = -1.6.
                float x0 = -gridWidth / 2f + c * ModuleWidth + ModuleMargin;
                float cx = x0 + CellWidth / 2f;
                float y = CellsBottom;
                for (int i = 0; i < Columns[c].Length; i++)
                {
                    // The panel's negative entry still takes its full height. y advances the same
                    // way for panels and lockers.
                    float height = Mathf.Abs(Columns[c][i]) * Unit;
                    float cy = y + height / 2f;
                    if (Columns[c][i] < 0)
                        BuildPanel(model, cx, cy, CellWidth, height, accentMat, screenMat, blackMat);
                    else
                    {
                        Parts.Box(model, "Cavity", new Vector3(cx, cy, FrontZ + 0.002f), new Vector3(CellWidth, height, 0.004f), darkMat);

                        // One side hinge per locker; the door hangs off it.
                        Transform hinge = Parts.Empty(model, $"Locker{displayNumber}",
                            new Vector3(x0 + DoorGap, cy, FrontZ + 0.004f));
                        float doorWidth = CellWidth - DoorGap * 2;
                        float doorHeight = height - DoorGap * 2;
                        Parts.Box(hinge, "Door", new Vector3(doorWidth / 2f, 0f, DoorThickness / 2f),
                            new Vector3(doorWidth, doorHeight, DoorThickness), doorMat);

                        // The locker number, on the door so it swings with it.
                        Parts.Text(hinge, displayNumber.ToString(), new Vector3(0.06f, doorHeight / 2f - 0.025f, DoorThickness + 0.001f),
                            new Vector2(0.08f, 0.035f), Accent, TextAlignmentOptions.Left, FontStyles.Normal);

                        // Index is the position in lockers, and order.Locker stores it. The panel
                        // skips displayNumber, so the label always reads Index + 1 (30 lockers,
                        // numbered 1-30).
                        lockers.Add(new Locker { Index = lockers.Count, Hinge = hinge, Center = new Vector3(cx, cy, FrontZ), Height = height });
                        displayNumber++;
                    }
                    y += height;
                }
            }

        }

        /// The service panel that sits where a locker would: label, display,
        /// keypad, scanner.
        private void BuildPanel(Transform model, float cx, float cy, float w, float h, Material accentMat, Material screenMat, Material blackMat)
        {
            Parts.Box(model, "Panel", new Vector3(cx, cy, FrontZ + 0.005f), new Vector3(w, h, 0.01f), accentMat);

            float panelTop = cy + h / 2f;
            float faceZ = FrontZ + 0.01f;
            Parts.Text(model, L.PanelLabel, new Vector3(cx, panelTop - 0.06f, faceZ + 0.001f), new Vector2(w * 0.8f, 0.06f), Yellow, TextAlignmentOptions.Center, FontStyles.Bold);

            Parts.Box(model, "ScreenFrame", new Vector3(cx, panelTop - 0.27f, faceZ + 0.005f), new Vector3(0.42f, 0.32f, 0.01f), blackMat);
            Parts.Box(model, "Screen", new Vector3(cx, panelTop - 0.27f, faceZ + 0.011f), new Vector3(0.36f, 0.26f, 0.002f), screenMat);

            float keypadTop = panelTop - 0.48f;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    Parts.Box(model, "Key", new Vector3(cx - 0.12f + (col - 1) * 0.045f, keypadTop - row * 0.045f, faceZ + 0.008f), new Vector3(0.035f, 0.035f, 0.016f), blackMat);
                }
            }

            Parts.Box(model, "Scanner", new Vector3(cx + 0.12f, keypadTop - 0.07f, faceZ + 0.015f), new Vector3(0.12f, Unit, 0.03f), blackMat);
            Parts.Box(model, "ScannerGlass", new Vector3(cx + 0.12f, keypadTop - 0.07f, faceZ + 0.015f + 0.016f), new Vector3(0.08f, 0.05f, 0.002f), screenMat);
        }

        /// Reuses the ship's own interact trigger, moved in front of the service
        /// panel, so E goes through the game's usual interaction.
        private void SetupInteraction(Transform model)
        {
            InteractTrigger trigger = dropship.triggerScript;
            if (trigger == null) return;

            trigger.hoverTip = L.HoverOpen + " : [E]";

            // Skipped if the locker already hangs below the trigger.
            if (root.IsChildOf(trigger.transform)) return;

            // The trigger goes in front of the column holding the service panel.
            int panelColumn = Array.FindIndex(Columns, col => col.Any(u => u < 0));
            // FindIndex returns -1 without a panel; Max falls back to column 0. With the panel in
            // column 2: -2.0 + 2.5 x 0.8 = 0, the centre.
            float panelX = -(Columns.Length * ModuleWidth) / 2f + (Mathf.Max(0, panelColumn) + 0.5f) * ModuleWidth;

            Transform triggerTransform = trigger.transform;
            triggerTransform.SetParent(model, false);
            triggerTransform.localPosition = new Vector3(panelX, CellsBottom + 0.88f, FrontZ + 0.15f);
            triggerTransform.localRotation = Quaternion.identity;
            triggerTransform.localScale = Vector3.one;

            // Without a box collider, any other colliders on the trigger are switched
            // off in favour of a single new box.
            BoxCollider collider = triggerTransform.GetComponent<BoxCollider>();
            if (collider == null)
            {
                foreach (Collider other in triggerTransform.GetComponents<Collider>()) other.enabled = false;
                collider = triggerTransform.gameObject.AddComponent<BoxCollider>();
            }
            collider.center = Vector3.zero;
            collider.size = new Vector3(ModuleWidth, 1.10f, 0.30f);
            collider.enabled = true;
        }

        /// The hull's solid colliders are switched off and a single box around the
        /// locker bank is added on the Room layer - without it you walk straight
        /// through a model that renders solid.
        private void SetupColliders(Transform model)
        {
            foreach (Collider c in dropship.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, the locker's own colliders, and the interact and scan colliders stay
                // on, so E and scanning keep working.
                if (c.isTrigger || c.transform.IsChildOf(root)) continue;
                if (c.GetComponent<InteractTrigger>() != null) continue;
                if (c.GetComponent<ScanNodeProperties>() != null) continue;
                c.enabled = false;
            }

            int roomLayer = LayerMask.NameToLayer("Room");
            // Falls back to layer 0 when no Room layer exists.
            GameObject collision = new GameObject("Collision") { layer = roomLayer >= 0 ? roomLayer : 0 };
            collision.transform.SetParent(model, false);
            BoxCollider solid = collision.AddComponent<BoxCollider>();
            solid.center = new Vector3(0f, TotalHeight / 2f, 0f);
            // Matches the body, 4.1 x 2.09 x 0.7, centred on z = 0 so its front face is at FrontZ.
            solid.size = new Vector3((Columns.Length * ModuleWidth) + Unit, TotalHeight, Depth);
        }

        /// Moves the hull's lights above and in front of the locker so the model is
        /// lit from above.
        private void MoveLamp(Transform model)
        {
            foreach (Light light in anchorRenderer.GetComponentsInChildren<Light>(true))
            {
                if (light.transform.IsChildOf(root)) continue;
                light.transform.SetParent(model, false);
                // z = 0.35 + 0.25 + 0.35 = 0.95: 60 cm in front of the locker fronts.
                light.transform.localPosition = new Vector3(0f, TotalHeight + 0.4f, FrontZ + 0.25f + 0.35f);
            }
        }

        private void RenameScanNode()
        {
            foreach (ScanNodeProperties node in dropship.GetComponentsInChildren<ScanNodeProperties>(true))
                node.headerText = L.ScanName;
        }

        // MARK: Per-frame behaviour

        private void Update()
        {
            if (dropship == null) return;

            ImPostManager manager = ImPostManager.Instance;

            // Runs before the root check, so the host keeps landing and dispatching even when no
            // model was built.
            if (dropship.IsServer && manager != null)
                ServerTick(manager);

            if (root == null) return;

            SyncVisibility();

            if (dropship.triggerScript != null)
                dropship.triggerScript.interactable = parkedLocal || (manager != null && manager.Parked);

            MuteMusic(parkedLocal);
            AnimateDoors();
        }

        private void SyncVisibility()
        {
            // While a vehicle is being delivered, the hauler is shown for a while
            // instead of the locker.
            if (dropship.deliveringVehicle) haulerVisibleUntil = Time.time + 8f;

            // Both follow the visibility of the hull.
            bool shipVisible = anchorRenderer == null || anchorRenderer.enabled;
            bool haulerUp = Time.time < haulerVisibleUntil;
            hauler?.SetVisible(haulerUp && shipVisible);
            hauler?.Animate();

            bool ownVisible = !haulerUp && shipVisible;
            // Renderers are only touched when visibility changes, not every frame.
            if (ownVisible != lastOwnVisible)
            {
                lastOwnVisible = ownVisible;
                foreach (Renderer renderer in ownRenderers)
                    if (renderer != null) renderer.enabled = ownVisible;
            }
        }

        /// Hides the ship's meshes through `forceRenderingOff`, leaving `enabled`
        /// untouched, since the hull's visibility is read from it.
        private void SetVanillaVisible(bool visible)
        {
            foreach (Renderer renderer in vanillaRenderers)
                if (renderer != null) renderer.forceRenderingOff = !visible;
        }

        /// Mutes the ship's looping audio while it is parked.
        private void MuteMusic(bool mute)
        {
            if (mute == lastMuted) return;
            lastMuted = mute;
            foreach (AudioSource audio in loopingAudio)
                if (audio != null) audio.mute = mute;
        }

        // MARK: Server

        private void ServerTick(ImPostManager manager)
        {
            manager.ConsumeTerminalOrders();

            Terminal terminal = manager.Terminal;
            bool terminalBusy = dropship.deliveringVehicle ||
                (terminal != null && terminal.orderedVehicleFromTerminal != -1);
            bool hasDeliverable = manager.Orders.Any(o =>
                o.Status != OrderStatus.PickedUp);

            if (manager.Parked)
            {
                ServerCourierTick(manager, terminalBusy);
                // Make way for a vehicle delivery once the current run is done.
                if (terminalBusy && !leaving && runDeposits.Count == 0 && Time.time >= runEnd)
                {
                    leaving = true;
                    dropship.shipTimer = 20f;
                    dropship.ShipLeaveClientRpc();
                }
                return;
            }

            if (landing)
            {
                // A landing that never reaches touchdown must not freeze the
                // terminal and the locker forever.
                if (Time.time - landingSince > LandingTimeout) OnTouchdown();
                return;
            }

            bool canLand = hasDeliverable && !terminalBusy && !dropship.deliveringOrder &&
                StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;

            // Resets whenever any condition fails, so every condition must hold for a full 5
            // seconds in a row.
            landWaitTimer = canLand ? landWaitTimer + Time.deltaTime : 0f;
            if (landWaitTimer >= LandDelay)
            {
                landWaitTimer = 0f;
                landing = true;
                landingSince = Time.time;
                dropship.shipTimer = 0f;
                dropship.deliveringOrder = true; // vanilla refuses other deliveries meanwhile
                dropship.LandShipClientRpc();
            }
        }

        /// Reports parcels as deposited when their courier reaches the locker, and
        /// once a run is over, unless a vehicle waits, sends out the next one: up to
        /// five ready orders, each to a random free locker.
        private void ServerCourierTick(ImPostManager manager, bool terminalBusy)
        {
            // Walked backwards so RemoveAt does not shift entries still to be checked.
            for (int i = runDeposits.Count - 1; i >= 0; i--)
            {
                if (Time.time >= runDeposits[i].Value)
                {
                    manager.ServerParcelDeposited(runDeposits[i].Key);
                    runDeposits.RemoveAt(i);
                }
            }

            // Waits 2 s after parking before the first run.
            if (terminalBusy || Time.time < runEnd || Time.time < parkedSince + 2f) return;

            List<Order> loads = manager.Orders.Where(o =>
                    o.Status == OrderStatus.Ordered && Time.time >= o.ReadyAt)
                .Take(MaxOrdersPerRun).ToList();
            if (loads.Count == 0) return;

            // Lockers of orders still out or awaiting pickup are taken. Orders with Locker -1 add
            // a -1 that matches no locker.
            HashSet<int> used = new HashSet<int>(manager.Orders
                .Where(o => o.Status == OrderStatus.OutForDelivery || o.Status == OrderStatus.AwaitingPickup)
                .Select(o => o.Locker));
            List<Locker> free = lockers.Where(l => !used.Contains(l.Index))
                .OrderBy(_ => Rng.Next()).ToList();

            // Loads beyond the free lockers stay Ordered and wait for a later run.
            int count = Mathf.Min(loads.Count, free.Count);
            if (count == 0) return;

            loads = loads.Take(count).ToList();
            int[] targets = free.Take(count).Select(l => l.Index).ToArray();
            for (int i = 0; i < count; i++)
                runDeposits.Add(new KeyValuePair<Order, float>(
                    loads[i], Time.time + CourierRun.DepositTime(i)));
            runEnd = Time.time + CourierRun.Duration(count);
            manager.ServerDispatchCourier(loads, targets);
        }

        /// The order is handed over: its items spawn in front of its locker and
        /// that locker swings open for a few seconds.
        internal void ServerHandOver(Order order)
        {
            Terminal terminal = ImPostManager.Instance?.Terminal;
            // An out-of-range locker falls back to the first preferred locker.
            Locker locker = order.Locker >= 0 && order.Locker < lockers.Count
                ? lockers[order.Locker] : preferredLockers.FirstOrDefault();

            if (terminal == null || locker == null || Model == null) return;

            // Spacing follows the model's scale.
            float shipFactor = Model.lossyScale.x;

            // In rows of four, just in front of the locker.
            Vector3 drop = Model.TransformPoint(locker.Center + new Vector3(0f, 0f, 0.45f));
            Vector3 across = Model.right;
            Vector3 toward = Model.forward;

            int parcels = order.Items.Length;
            int perRow = Mathf.Min(parcels, 4);
            // (0.72 - 0.15) = 0.57 m, times the model scale.
            float rowWidth = (CellWidth - 0.15f) * shipFactor;

            for (int i = 0; i < parcels; i++)
            {
                int itemIndex = order.Items[i];
                if (itemIndex < 0 || itemIndex >= terminal.buyableItemsList.Length) continue; // modpack reload can shorten the list

                int row = i / 4;
                int col = i % 4;
                // With four in a row, t is -0.5, -0.167, 0.167, 0.5. A single parcel sits at the
                // centre.
                float t = perRow > 1 ? (float)col / (perRow - 1) - 0.5f : 0f;
                // Each further row of four is 0.35 m (scaled) further out from the locker.
                Vector3 position = drop + across * (t * rowWidth) + toward * (row * 0.35f * shipFactor);

                GameObject spawned = Instantiate(terminal.buyableItemsList[itemIndex].spawnPrefab,
                    position, Quaternion.identity, StartOfRound.Instance.propsContainer);
                spawned.GetComponent<GrabbableObject>().fallTime = 0f;

                NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
                networkObject.Spawn();
                // Re-applies the props container as parent through Netcode after Spawn.
                networkObject.TrySetParent(spawned.transform.parent);
            }

            // Opens on the host directly, and the broadcast opens it for the other clients.
            OpenLocker(locker.Index, HandOverOpenSeconds);
            ImPostNetwork.BroadcastLockerOpen(locker.Index, HandOverOpenSeconds);
        }

        // MARK: Touchdown / departure (host only, synced to every client)

        internal void OnTouchdown()
        {
            if (dropship.deliveringVehicle)
                return; // the vehicle delivery has priority; the locker arrives next cycle

            dropship.shipLanded = false;
            parkedLocal = true;

            // Only the host does the bookkeeping; other clients only mark themselves parked.
            if (dropship.IsServer && ImPostManager.Instance != null)
            {
                landing = false;
                parkedSince = Time.time;
                ImPostManager.Instance.ServerSetParked(true);
            }
        }

        internal void OnLeave()
        {
            parkedLocal = false;
            menu.Close();

            if (dropship.IsServer)
            {
                landing = false;
                leaving = false;
                ImPostManager.Instance?.ServerSetParked(false);
            }
        }

        // MARK: Pickup

        internal void OnInteract()
        {
            ImPostManager manager = ImPostManager.Instance;
            // Checks the synced flag, not parkedLocal.
            if (manager == null || !manager.Parked)
            {
                HUDManager.Instance?.DisplayTip("ImPost", L.NotReady);
                return;
            }

            menu.Open(this);
        }

        // MARK: Courier animation (every client)

        /// Starts the courier run to the given lockers. The caller picks them (the
        /// host's, so locker picks and item spawns agree); every target is
        /// validated locally.
        internal void PlayCourier(int[] lockerIndices)
        {
            // One bad index drops the whole run, so no client plays a partial run.
            if (Model == null || lockerIndices.Length == 0 ||
                lockerIndices.Any(i => i < 0 || i >= lockers.Count))
                return;

            GameObject runObject = new GameObject("ImPostCourierRun");
            runObject.AddComponent<CourierRun>().Init(this, lockerIndices.Select(i => lockers[i]).ToList());
        }

        /// Half the width of the locker bank in world units.
        internal float HalfWidthWorld => (Columns.Length * ModuleWidth / 2f + Unit / 2f) * Model.lossyScale.x;
        internal static float CellWidthModel => CellWidth;

        /// Swings a locker's door open for a while and then shuts it again.
        internal void OpenLocker(int lockerIndex, float seconds)
        {
            if (lockerIndex < 0 || lockerIndex >= lockers.Count) return;
            Locker locker = lockers[lockerIndex];
            locker.Target = OpenAngle;
            // Clears any delay so the door starts moving at once.
            locker.Delay = 0f;
            locker.CloseAt = Time.time + seconds;
        }

        private void AnimateDoors()
        {
            float step = Time.deltaTime;
            foreach (Locker locker in lockers)
            {
                // A CloseAt of -1 means no close is pending.
                if (locker.CloseAt > 0f && Time.time >= locker.CloseAt)
                {
                    locker.CloseAt = -1f;
                    locker.Target = 0f;
                }
                // The exact comparison works because MoveTowards lands exactly on the target.
                if (locker.Angle == locker.Target) continue;
                if (locker.Delay > 0f)
                {
                    locker.Delay -= step;
                    continue;
                }
                locker.Angle = Mathf.MoveTowards(locker.Angle, locker.Target, DoorSpeed * step);
                locker.Hinge.localRotation = Quaternion.Euler(0f, -locker.Angle, 0f);
            }
        }

        // MARK: Diagnostics

        private void LogHierarchy()
        {
            StringBuilder sb = new StringBuilder("Dropship hierarchy:\n");

            void Walk(Transform t, int depth)
            {
                sb.Append(' ', depth * 2).Append(t.name)
                  .Append(" pos=").Append(t.position)
                  .Append(" rot=").Append(t.eulerAngles)
                  .Append(" scale=").Append(t.lossyScale);
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is Transform) continue;
                    sb.Append(" [").Append(c.GetType().Name).Append(']');
                }
                sb.Append('\n');
                foreach (Transform child in t) Walk(child, depth + 1);
            }

            Walk(dropship.transform, 0);
            Plugin.Log.LogInfo(sb.ToString());
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            // Only the host tells the manager the locker is gone.
            if (dropship != null && dropship.IsServer) ImPostManager.Instance?.ServerLockerGone();
            Parts?.DestroyMaterials();
        }

        internal class Locker
        {
            public int Index;
            public Transform Hinge;
            public Vector3 Center;
            public float Height;
            public float Angle;
            public float Target;
            public float Delay;
            public float CloseAt = -1f;
        }
    }
}
