/*
 * Hooks the locker into the game through Harmony. StartOfRound gets one ImPostManager, and each
 * ItemDropship gets one PaczkomatController. The dropship's open, landing and leave events are
 * handed to that controller. The terminal purchase RPC handler is patched by hand, so pending
 * terminal orders are flushed first and the sender's client id is then stored as
 * LastTerminalBuyer. The server also flushes pending orders on every dropship Update.
 */
using System.Linq;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;

namespace RenleVia;

[HarmonyPatch]
internal static class Patches
{
    // The terminal order belongs to whoever sends it, so the id of the
    // sender is noted here.
    internal static void PatchTerminalBuyHandler(Harmony harmony)
    {
        var buy = AccessTools.Method(typeof(Terminal), "BuyItemsServerRpc");

        // The netcode RPC handler that calls into it has no stable name,
        // so it is found by its IL.
        foreach (var method in typeof(Terminal).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
        {
            if (!method.Name.StartsWith("__rpc_handler_")) continue;

            var body = PatchProcessor.ReadMethodBody(method);
            // Only the first handler whose IL references BuyItemsServerRpc is patched; the scan
            // stops there.
            if (body.Any(op => op.Value is System.Reflection.MethodInfo m && m == buy))
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(BuyItemsHandlerPrefix)));
                return;
            }
        }

        Plugin.Log.LogWarning("Terminal purchase handler not found - terminal orders will show the host as buyer.");
    }

    /// <summary>
    /// Harmony fills rpcParams from the handler's own parameter of the same name.
    /// </summary>
    private static void BuyItemsHandlerPrefix(__RpcParams rpcParams)
    {
        ImPostManager.Instance?.ConsumeTerminalOrders(); // an earlier sender's items stay their own order
        ImPostManager.LastTerminalBuyer = rpcParams.Server.Receive.SenderClientId;
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    private static void StartOfRoundStart(StartOfRound __instance)
    {
        // Prevents a second manager from being added if Start runs again on the same object.
        if (__instance.GetComponent<ImPostManager>() == null)
        {
            __instance.gameObject.AddComponent<ImPostManager>();
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "Start")]
    [HarmonyPostfix]
    private static void DropshipStart(ItemDropship __instance)
    {
        if (__instance.GetComponent<PaczkomatController>() != null) return;

        // An exception while building the locker is logged here instead of escaping into the
        // dropship's Start.
        try
        {
            __instance.gameObject.AddComponent<PaczkomatController>().Init(__instance);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Could not build the ImPost locker: {ex}");
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "Update")]
    [HarmonyPrefix]
    private static void DropshipUpdate(ItemDropship __instance)
    {
        // Only the server flushes terminal orders, once per dropship frame.
        if (__instance.IsServer)
        {
            ImPostManager.Instance?.ConsumeTerminalOrders();
        }
    }

    [HarmonyPatch(typeof(ItemDropship), "TryOpeningShip")]
    [HarmonyPrefix]
    private static bool TryOpeningShip(ItemDropship __instance)
    {
        var locker = __instance.GetComponent<PaczkomatController>();
        // Without a locker, the game's own opening code runs; with one, returning false skips it
        // and the locker handles the interaction.
        if (locker == null) return true;

        locker.OnInteract();
        return false;
    }

    [HarmonyPatch(typeof(ItemDropship), "ShipLandedAnimationEvent")]
    [HarmonyPostfix]
    private static void ShipLandedAnimationEvent(ItemDropship __instance)
    {
        // Both landing hooks call OnTouchdown, so it runs for whichever of the two landing events
        // the game fires.
        __instance.GetComponent<PaczkomatController>()?.OnTouchdown();
    }

    [HarmonyPatch(typeof(ItemDropship), "ShipLandedInAnimation")]
    [HarmonyPostfix]
    private static void ShipLandedInAnimation(ItemDropship __instance)
    {
        __instance.GetComponent<PaczkomatController>()?.OnTouchdown();
    }

    [HarmonyPatch(typeof(ItemDropship), "ShipLeave")]
    [HarmonyPostfix]
    private static void ShipLeave(ItemDropship __instance)
    {
        __instance.GetComponent<PaczkomatController>()?.OnLeave();
    }
}
