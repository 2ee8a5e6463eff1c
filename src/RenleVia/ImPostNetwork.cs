/*
 * Carries every ImPost exchange over Netcode's named custom messages. Register installs the
 * handlers on each peer. Handlers meant for clients drop anything not sent by the server, and
 * handlers meant for the server act only when this peer is the server. Each writer and its handler
 * must use the same fields in the same order, for example a bool followed by an order list for the
 * state, or a count followed by ints for lockers and items. All sending goes through Send, and
 * Broadcast skips the local client.
 */
using System;
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RenleVia
{
    /// <summary>
    /// Named messages between the server and the clients. The server owns the orders and
    /// sends out the state, courier runs, locker openings, SMS and buy/pickup results;
    /// clients ask for the state and send buy and pickup requests. The host applies its
    /// own changes directly, so nothing is sent to itself.
    /// </summary>
    internal static class ImPostNetwork
    {
        /// <summary>
        /// A handler only receives messages sent under its own name, so both sides must use
        /// identical strings.
        /// </summary>
        private const string State = "draviVo.RenleVia.State";
        private const string Courier = "draviVo.RenleVia.Courier";
        private const string LockerOpen = "draviVo.RenleVia.Locker";
        private const string Sms = "draviVo.RenleVia.Sms";
        private const string BuyResult = "draviVo.RenleVia.BuyResult";
        private const string PickupResult = "draviVo.RenleVia.PickupResult";
        private const string RequestState = "draviVo.RenleVia.RequestState";
        private const string Buy = "draviVo.RenleVia.Buy";
        private const string Pickup = "draviVo.RenleVia.Pickup";
        private static NetworkManager Net => NetworkManager.Singleton;
        internal static bool IsServer => Net != null && Net.IsServer;
        private static ImPostManager Manager => ImPostManager.Instance;

        /// <summary>
        /// Does nothing when no NetworkManager or messaging manager exists yet.
        /// </summary>
        internal static void Register()
        {
            var messaging = Net?.CustomMessagingManager;
            if (messaging == null) return;

            messaging.RegisterNamedMessageHandler(State, (sender, reader) =>
            {
                // Client-bound messages are ignored unless they came from the server.
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out bool parked);
                Manager?.ApplyState(parked, Order.ReadList(reader));
            });

            messaging.RegisterNamedMessageHandler(Courier, (sender, reader) =>
            {
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out int count);
                // The count read from the wire is clamped to 0..64 before the array is allocated.
                var lockers = new int[Math.Max(0, Math.Min(count, 64))];
                for (var i = 0; i < lockers.Length; i++) reader.ReadValueSafe(out lockers[i]);
                PaczkomatController.Current?.PlayCourier(lockers);
            });

            messaging.RegisterNamedMessageHandler(LockerOpen, (sender, reader) =>
            {
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out int locker);
                reader.ReadValueSafe(out float seconds);
                PaczkomatController.Current?.OpenLocker(locker, seconds);
            });

            messaging.RegisterNamedMessageHandler(Sms, (sender, reader) =>
            {
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out string template);
                reader.ReadValueSafe(out string code);
                Manager?.ShowSms(template, code);
            });

            messaging.RegisterNamedMessageHandler(BuyResult, (sender, reader) =>
            {
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out bool ok);
                reader.ReadValueSafe(out int orderId);
                // FailReason travels as one byte, matching the cast in SendBuyResult and
                // SendPickupResult.
                reader.ReadValueSafe(out byte reason);
                Manager?.OnBuyResult(ok, orderId, (FailReason)reason);
            });

            messaging.RegisterNamedMessageHandler(PickupResult, (sender, reader) =>
            {
                if (!FromServer(sender)) return;
                reader.ReadValueSafe(out bool ok);
                reader.ReadValueSafe(out int locker);
                reader.ReadValueSafe(out byte reason);
                Manager?.OnPickupResult(ok, locker, (FailReason)reason);
            });

            // Client -> server: a client asks for the whole state and gets it sent back.
            messaging.RegisterNamedMessageHandler(RequestState, (sender, reader) =>
            {
                // The request carries no payload, and the state is sent back only to the peer that
                // asked.
                if (IsServer) SendState(sender, Manager);
            });

            messaging.RegisterNamedMessageHandler(Buy, (sender, reader) =>
            {
                if (!IsServer || Manager == null) return;
                reader.ReadValueSafe(out int count);
                // Counts outside 0..64 are dropped and get no BuyResult; counts from 13 to 64
                // still reach ServerBuy and fail there with TooManyItems.
                if (count < 0 || count > 64) return;
                var items = new int[count];
                for (var i = 0; i < count; i++) reader.ReadValueSafe(out items[i]);
                Manager.ServerBuy(sender, items);
            });

            messaging.RegisterNamedMessageHandler(Pickup, (sender, reader) =>
            {
                if (!IsServer || Manager == null) return;
                reader.ReadValueSafe(out string code);
                Manager.ServerPickup(sender, code);
            });
        }

        /// <summary>
        /// Messages from the server carry NetworkManager.ServerClientId as their sender.
        /// </summary>
        private static bool FromServer(ulong sender) => sender == NetworkManager.ServerClientId;

        // ------------------------------------------------------------------ server -> clients

        internal static void BroadcastState(ImPostManager manager)
        {
            Broadcast(State, w => WriteState(w, manager));
        }

        internal static void SendState(ulong clientId, ImPostManager manager)
        {
            // Sends nothing when there is no manager.
            if (manager != null) Send(State, clientId, w => WriteState(w, manager));
        }

        internal static void BroadcastCourier(int[] lockers)
        {
            Broadcast(Courier, w =>
            {
                // The length goes first and then each locker, which is the order the Courier
                // handler reads.
                w.WriteValueSafe(lockers.Length);
                foreach (var l in lockers) w.WriteValueSafe(l);
            });
        }

        internal static void BroadcastLockerOpen(int locker, float seconds)
        {
            Broadcast(LockerOpen, w =>
            {
                w.WriteValueSafe(locker);
                w.WriteValueSafe(seconds);
            });
        }

        internal static void BroadcastSms(string template, string code)
        {
            Broadcast(Sms, w =>
            {
                // A null template is sent as empty, and DisplaySms then shows the localized
                // default.
                w.WriteValueSafe(template ?? string.Empty);
                w.WriteValueSafe(code);
            });
        }

        internal static void SendBuyResult(ulong clientId, bool ok, int orderId, FailReason reason)
        {
            Send(BuyResult, clientId, w =>
            {
                w.WriteValueSafe(ok);
                w.WriteValueSafe(orderId);
                w.WriteValueSafe((byte)reason);
            });
        }

        internal static void SendPickupResult(ulong clientId, bool ok, int locker, FailReason reason)
        {
            Send(PickupResult, clientId, w =>
            {
                w.WriteValueSafe(ok);
                w.WriteValueSafe(locker);
                w.WriteValueSafe((byte)reason);
            });
        }

        // ------------------------------------------------------------------ client -> server

        internal static void RequestStateFromServer()
        {
            // The request has an empty payload.
            Send(RequestState, NetworkManager.ServerClientId, w => { });
        }

        internal static void SendBuy(int[] items)
        {
            Send(Buy, NetworkManager.ServerClientId, w =>
            {
                // The length goes first and then each item; the Buy handler rejects lengths above
                // 64.
                w.WriteValueSafe(items.Length);
                foreach (var i in items) w.WriteValueSafe(i);
            });
        }

        internal static void SendPickup(string code)
        {
            Send(Pickup, NetworkManager.ServerClientId, w => w.WriteValueSafe(code));
        }

        // ------------------------------------------------------------------ plumbing

        private static void WriteState(FastBufferWriter writer, ImPostManager manager)
        {
            // The parked flag goes first and then Order.WriteList, mirrored by the State handler.
            writer.WriteValueSafe(manager.Parked);
            Order.WriteList(writer, manager.Orders);
        }

        private static void Broadcast(string name, Action<FastBufferWriter> write)
        {
            // On clients this does nothing, so only the server broadcasts.
            if (!IsServer) return;
            foreach (var clientId in Net.ConnectedClientsIds)
            {
                // The host has already applied the change itself.
                if (clientId != Net.LocalClientId) Send(name, clientId, write);
            }
        }

        private static void Send(string name, ulong clientId, Action<FastBufferWriter> write)
        {
            var messaging = Net?.CustomMessagingManager;
            if (messaging == null) return;
            // The buffer starts at 256 bytes and can grow to at most 65536 bytes; the using block
            // releases its temporary memory after sending.
            using (var writer = new FastBufferWriter(256, Allocator.Temp, 65536))
            {
                write(writer);
                // Delivery is reliable and ordered and may be split into fragments, so a large
                // order list arrives whole and state updates apply in the order they were sent.
                messaging.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
    }
}
