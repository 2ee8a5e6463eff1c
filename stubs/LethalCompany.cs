// Stand-in for Lethal Company's own classes that the mod calls: the round, the terminal and its
// purchase RPCs (items, vehicle), the item dropship (landing, leaving, vehicle deliveries), the HUD,
// the players, the interact trigger, scan nodes, items and the time of day. What a player would see
// is printed.
// Methods the mod patches are kept from being inlined so that the patches take.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A plain Object here; in the game Item is a ScriptableObject asset.
/// </summary>
public class Item : Object
{
    public string itemName;
    public int creditsWorth;
    public GameObject spawnPrefab;
}

public class GrabbableObject : MonoBehaviour
{
    public float fallTime = 1f;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public bool interactable = true;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory;
        public bool inTerminalMenu, isTypingChat, inSpecialMenu;
        public bool disableLookInput, disableMoveInput;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    void Awake() => Instance = this;

    /// <summary>
    /// Only logs the tip here; the game shows it on the HUD, styled by isWarning and shown once
    /// when useSave is set.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"[Tip] {headerText}: {bodyText}");

    void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false) =>
        Debug.Log("[Chat] " + GUI.Plain(chatMessage));
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool shipHasLanded;
    public Transform shipLandingPosition, elevatorTransform, propsContainer;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public float lengthOfHours = 100f;

    void Awake() => Instance = this;

    void Update()
    {
        if (StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
            normalizedTimeOfDay = Mathf.Min(1f, normalizedTimeOfDay + Time.deltaTime / (lengthOfHours * numberOfHours));
    }
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages;
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public int groupCredits;
    public int orderedVehicleFromTerminal = -1;

    void Awake()
    {
        RegisterRpc("SyncGroupCredits", (sender, reader) =>
        {
            reader.ReadValueSafe(out int credits);
            reader.ReadValueSafe(out int inShip);
            SyncGroupCreditsClientRpc(credits, inShip);
        });
        RegisterRpc("BuyItems", (sender, reader) =>
        {
            if (IsServer) __rpc_handler_4003509079(this, reader, new __RpcParams { Server = { Receive = { SenderClientId = sender } } });
        });
        RegisterRpc("BuyVehicle", (sender, reader) => { if (IsServer) BuyVehicle(); });
        // A joining player gets the group's credits.
        if (NetworkManager != null) NetworkManager.OnClientConnectedCallback += (id, name) => SendRpc("SyncGroupCredits", id, w =>
        {
            w.WriteValueSafe(groupCredits);
            w.WriteValueSafe(numberOfItemsInDropship);
        });
    }

    /// The player confirms a purchase: the credits are taken and the items go on order through
    /// the server RPC. False when the group can't afford them.
    public bool BuyItems(int[] items)
    {
        int cost = items.Sum(i => buyableItemsList[i].creditsWorth * (itemSalesPercentages?[i] ?? 100) / 100);
        if (cost > groupCredits) return false;
        groupCredits -= cost;
        void Write(FastBufferWriter w)
        {
            w.WriteValueSafe(items.Length);
            foreach (var i in items) w.WriteValueSafe(i);
            w.WriteValueSafe(groupCredits);
            w.WriteValueSafe(numberOfItemsInDropship + items.Length);
        }
        if (!IsServer)
        {
            SendRpc("BuyItems", NetworkManager.ServerClientId, Write);
            return true;
        }
        using var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 65536);
        Write(writer);
        __rpc_handler_4003509079(this, new FastBufferReader(writer.ToArray()),
            new __RpcParams { Server = { Receive = { SenderClientId = NetworkManager.LocalClientId } } });
        return true;
    }

    /// The player orders the Company Cruiser; the host's dropship delivers it, so a guest's order goes there.
    public void BuyVehicle()
    {
        if (IsServer) orderedVehicleFromTerminal = 0;
        else SendRpc("BuyVehicle", NetworkManager.ServerClientId, w => { });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void __rpc_handler_4003509079(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out int count);
        var items = new int[count];
        for (int i = 0; i < count; i++) reader.ReadValueSafe(out items[i]);
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out int inShip);
        ((Terminal)target).BuyItemsServerRpc(items, credits, inShip);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        orderedItemsFromTerminal.AddRange(boughtItems);
        SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int itemsInShip)
    {
        SendClientRpc("SyncGroupCredits", w =>
        {
            w.WriteValueSafe(newGroupCredits);
            w.WriteValueSafe(itemsInShip);
        });
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = itemsInShip;
    }
}

public class ItemDropship : NetworkBehaviour
{
    public bool deliveringOrder, shipLanded, deliveringVehicle;
    public float shipTimer;
    public InteractTrigger triggerScript;
    public Transform[] ropes = new Transform[0];
    private Terminal terminal;
    private float arriveAt = -1f;

    void Awake()
    {
        RegisterRpc("LandShip", (sender, reader) => { if (this != null) LandShipClientRpc(); });
        RegisterRpc("ShipLeave", (sender, reader) => { if (this != null) ShipLeaveClientRpc(); });
        RegisterRpc("DeliverVehicle", (sender, reader) => { if (this != null) DeliverVehicleClientRpc(); });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => terminal = FindObjectOfType<Terminal>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (arriveAt >= 0f && Time.time >= arriveAt)
        {
            arriveAt = -1f;
            shipLanded = true;
            shipTimer = 0f;
            Debug.Log(deliveringVehicle ? "The dropship has landed with the vehicle." : "The dropship has landed.");
            ShipLandedAnimationEvent();
        }
        if (shipLanded) shipTimer += Time.deltaTime;
        if (!IsServer) return;
        // The ship flies off once its stay is over.
        if (shipLanded && shipTimer > (deliveringVehicle ? 5f : 40f)) ShipLeaveClientRpc();
        if (!deliveringOrder && !deliveringVehicle && terminal != null && terminal.orderedVehicleFromTerminal != -1 &&
            StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded)
            DeliverVehicleClientRpc();
    }

    public void LandShipClientRpc()
    {
        SendClientRpc("LandShip", w => { });
        arriveAt = Time.time + 3f;
        Debug.Log("The dropship is flying in.");
    }

    public void DeliverVehicleClientRpc()
    {
        SendClientRpc("DeliverVehicle", w => { });
        deliveringVehicle = true;
        arriveAt = Time.time + 3f;
        Debug.Log("The dropship is flying in with the vehicle.");
    }

    public void ShipLeaveClientRpc()
    {
        SendClientRpc("ShipLeave", w => { });
        ShipLeave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (deliveringVehicle)
        {
            Debug.Log("The vehicle has been delivered.");
            if (terminal != null) terminal.orderedVehicleFromTerminal = -1;
        }
        shipLanded = deliveringOrder = deliveringVehicle = false;
        arriveAt = -1f;
        Debug.Log("The dropship leaves.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryOpeningShip() => Debug.Log("The dropship's doors open.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLandedAnimationEvent() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLandedInAnimation() { }
}
