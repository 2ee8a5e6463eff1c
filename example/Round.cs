using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace RenleVia
{
    /// The game's part around the plug-in: the network, the ship's round with its terminal, HUD and
    /// players, the plug-in loaded as BepInEx loads it, and the moon with its dropship.
    public class Round
    {
        /// Lethal Company's store: name, price and sale percentage.
        public static readonly (string Name, int Price, int Sale)[] Store =
        {
            ("Walkie-talkie", 12, 100), ("Flashlight", 15, 100), ("Shovel", 30, 100), ("Lockpicker", 20, 100),
            ("Pro-flashlight", 25, 80), ("Stun grenade", 30, 100), ("Boombox", 60, 100), ("TZP-Inhalant", 120, 100),
            ("Zap gun", 400, 100), ("Jetpack", 700, 100), ("Extension ladder", 60, 100), ("Radar-booster", 60, 100),
            ("Spray paint", 50, 100), ("Weed killer", 25, 100), ("Belt bag", 45, 100),
        };

        /// <summary>
        /// The terminal's balance when a round starts.
        /// </summary>
        public const int StartingCredits = 60;

        public readonly NetworkManager Network;
        public readonly StartOfRound Ship;
        public readonly Terminal Terminal;
        public readonly PlayerControllerB Player;
        public GameObject Moon;
        public ItemDropship Dropship;

        /// <summary>
        /// Static, so the plug-in is loaded once per process even if several rounds are created.
        /// </summary>
        static bool pluginLoaded;

        /// Starts the round as host (alone, or open to players on `port`), or joins the host on `port`.
        public Round(string playerName, bool host = true, int port = 0)
        {
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (host) Network.StartHost(port);
            else Network.StartClient(port, playerName);
            // The plug-in loads after the network starts and before the ship, terminal and player
            // exist.
            LoadPlugin();

            var ship = new GameObject("Ship");
            ship.AddComponent<HUDManager>();
            ship.AddComponent<TimeOfDay>();
            Ship = ship.AddComponent<StartOfRound>();
            Ship.propsContainer = new GameObject("Props").transform;
            Ship.shipLandingPosition = new GameObject("ShipLandingPosition").transform;
            new TMP_FontAsset { name = "LiberationSans SDF" };

            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Terminal.groupCredits = StartingCredits;
            // Both arrays come from Store in the same order, so index i means the same item in
            // each and is item number i+1 in Program.
            Terminal.buyableItemsList = Store.Select(s => MakeItem(s.Name, s.Price)).ToArray();
            Terminal.itemSalesPercentages = Store.Select(s => s.Sale).ToArray();

            // Must come after Ship is set, because AddPlayer appends to Ship.allPlayerScripts.
            Player = AddPlayer(playerName, Network.LocalClientId);
            Player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
            Player.gameplayCamera.transform.position = new Vector3(0f, 1.7f, 0f);
            // Points the camera at (20, -1, 14), where Land places the dropship.
            Player.gameplayCamera.transform.rotation = Quaternion.LookRotation(new Vector3(20f, -1f, 14f));
            Player.quickMenuManager = Player.gameObject.AddComponent<QuickMenuManager>();
            Ship.localPlayerController = Player;
            // Each client that connects later gets its own player appended after the local one.
            Network.OnClientConnectedCallback += (id, name) => AddPlayer(name, id);
        }

        /// Loads the plug-in as BepInEx does: the [BepInPlugin] class of the mod's assembly, once.
        static void LoadPlugin()
        {
            if (pluginLoaded) return;
            // Set before loading, so a failed load is not retried.
            pluginLoaded = true;
            // First throws if no type in the assembly has [BepInPlugin].
            var plugin = Assembly.Load("RenleVia").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(plugin);
        }

        static Item MakeItem(string name, int price)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<GrabbableObject>();
            prefab.AddComponent<NetworkObject>();
            // Inactive, so the template's components don't run in the scene.
            prefab.SetActive(false);
            return new Item { name = name, itemName = name, creditsWorth = price, spawnPrefab = prefab };
        }

        PlayerControllerB AddPlayer(string name, ulong clientId)
        {
            var player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.playerUsername = name;
            player.actualClientId = clientId;
            // Builds a new array on every call. allPlayerScripts must already be non-null.
            Ship.allPlayerScripts = Ship.allPlayerScripts.Append(player).ToArray();
            return player;
        }

        /// The ship lands on a moon: the moon's item dropship is created and started.
        public void Land()
        {
            if (Moon != null) return; // already on a moon
            Moon = new GameObject("Moon");
            var root = new GameObject("ItemShipAnimContainer").transform;
            root.SetParent(Moon.transform, false);
            // The same point the player's camera looks at.
            root.position = new Vector3(20f, -1f, 14f);
            root.rotation = Quaternion.Euler(0f, 90f, 0f);

            var hull = Part(root, "ItemShip", new Vector3(0f, 2f, 0f), new Vector3(4f, 3f, 9f));
            Part(hull, "ShipDoor", new Vector3(0f, -0.2f, -0.5f), new Vector3(0.9f, 0.6f, 0.02f));
            new GameObject("Light").AddComponent<Light>().transform.SetParent(hull, false);
            var audio = root.gameObject.AddComponent<AudioSource>();
            audio.loop = true;

            var trigger = new GameObject("TriggerScript").AddComponent<InteractTrigger>();
            trigger.transform.SetParent(root, false);
            trigger.hoverTip = "Open : [E]";
            // A trigger collider detects overlap without blocking movement.
            trigger.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            var scan = new GameObject("ScanNode").AddComponent<ScanNodeProperties>();
            scan.transform.SetParent(root, false);
            scan.headerText = "Item ship";

            // Four ropes at local (±1.6, 3.4, ±3.8). CargoHauler sizes its body from these.
            var ropes = new[] { -1f, 1f }.SelectMany(x => new[] { -1f, 1f }.Select(z =>
            {
                var rope = new GameObject("Rope").transform;
                rope.SetParent(root, false);
                rope.localPosition = new Vector3(x * 1.6f, 3.4f, z * 3.8f);
                return rope;
            })).ToArray();

            // AddComponent runs Awake at once, before triggerScript and ropes are assigned. Both
            // are set before the component's first Start.
            Dropship = root.gameObject.AddComponent<ItemDropship>();
            Dropship.triggerScript = trigger;
            Dropship.ropes = ropes;
            Ship.shipHasLanded = true;
            Debug.Log("The ship lands on the moon.");
        }

        static Transform Part(Transform parent, string name, Vector3 position, Vector3 size)
        {
            var part = new GameObject(name).transform;
            part.SetParent(parent, false);
            part.localPosition = position;
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            part.gameObject.AddComponent<BoxCollider>();
            var material = new Material(Shader.Find("HDRP/Lit")) { name = "ItemShipMat" };
            material.SetColor("_BaseColor", new Color(0.4f, 0.4f, 0.4f));
            material.SetTexture("_BaseColorMap", new Texture2D(4, 4));
            material.SetTexture("_NormalMap", new Texture2D(4, 4));
            material.SetFloat("_Metallic", 0.6f);
            material.SetFloat("_Smoothness", 0.4f);
            material.SetColor("_EmissiveColor", Color.black);
            material.EnableKeyword("_NORMALMAP");
            part.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part;
        }

        /// The ship takes off: the moon and its dropship are unloaded.
        public void Orbit()
        {
            Ship.shipHasLanded = false;
            // Destroy takes effect at the end of the frame. After that Moon compares equal to
            // null, so Land can build a new moon.
            Object.Destroy(Moon);
            Debug.Log("The ship takes off into orbit.");
        }
    }
}
