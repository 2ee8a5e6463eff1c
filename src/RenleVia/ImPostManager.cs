/*
 * Keeps the shared list of ImPost orders and moves each order through its life. Purchases become
 * Ordered orders, ServerDispatchCourier marks them OutForDelivery with a locker,
 * ServerParcelDeposited makes them AwaitingPickup, and ServerPickup marks them PickedUp. Only the
 * server changes Orders, and it calls BroadcastState after each change; clients replace their copy
 * wholesale in ApplyState. Buy and pickup requests from the app run the server path in place on
 * the host or send a message otherwise, and the answer returns through a one-shot callback. SMS
 * texts are queued while the local player is inside the facility and shown once they leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RenleVia
{
    /// <summary>
    /// The game scene's singleton: the server owns the order list and ships it out to the
    /// clients; clients apply what the server sends them.
    /// </summary>
    public class ImPostManager : MonoBehaviour
    {
        /// <summary>Most items a single order may hold.</summary>
        private const int MaxItemsPerOrder = 12;

        /// <summary>How many picked-up orders stay in the list.</summary>
        private const int KeepPickedUp = 15;

        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points at this object, so
        /// destroying a different instance leaves it alone.
        /// </summary>
        internal static ImPostManager Instance;

        /// <summary>
        /// Client that placed the last ship terminal order; used once by ConsumeTerminalOrders
        /// to name the buyer, then cleared.
        /// </summary>
        internal static ulong? LastTerminalBuyer;

        /// <summary>
        /// Shared by UniqueCode and RandomPhoneNumber.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Keeps insertion order, which TrimHistory relies on to drop the oldest picked-up orders
        /// first; on clients ApplyState replaces the whole list.
        /// </summary>
        internal readonly List<Order> Orders = new List<Order>();
        /// <summary>
        /// Advances only where CreateOrder runs, so ids are not reused within a session; a failed
        /// buy reports -1 instead.
        /// </summary>
        private int nextOrderId = 1;

        /// <summary>SMS that arrived while the player was inside - shown once they're out.</summary>
        private readonly List<KeyValuePair<string, string>> pendingSms = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// ServerPickup refuses with NotReady while this is false; ServerSetParked and
        /// ServerLockerGone set it on the server, and ApplyState sets it on clients.
        /// </summary>
        internal bool Parked { get; private set; }

        /// <summary>True once a server state has been applied; false while still asking for it.</summary>
        internal bool HasState { get; private set; }

        /// <summary>
        /// Drawn once in Start and kept locally; it is not part of the state that gets sent.
        /// </summary>
        internal string PhoneNumber { get; private set; }

        private Terminal terminal;

        /// <summary>
        /// Looked up on first access and cached; while no Terminal exists the search repeats on
        /// each access and null comes back.
        /// </summary>
        internal Terminal Terminal
        {
            get
            {
                if (terminal == null) terminal = FindObjectOfType<Terminal>();
                return terminal;
            }
        }

        /// <summary>
        /// Instance is set before the handlers are registered, because those handlers forward to
        /// ImPostManager.Instance. The server starts with an empty authoritative list, while
        /// clients must ask for theirs.
        /// </summary>
        private void Start()
        {
            Instance = this;
            PhoneNumber = RandomPhoneNumber();

            ImPostNetwork.Register();
            gameObject.AddComponent<PhoneApp>();

            if (ImPostNetwork.IsServer)
            {
                HasState = true; // we start with an empty, authoritative state
            }
            else
            {
                // HasState stays false until the reply is applied; RequestState can repeat this
                // request.
                ImPostNetwork.RequestStateFromServer();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Every frame the server drains items ordered on the ship terminal, so they become
            // ImPost orders instead of filling the terminal's dropship.
            if (ImPostNetwork.IsServer) ConsumeTerminalOrders();

            // Queued SMS are all shown on the first frame the local player is outside, and then
            // the queue is emptied.
            if (pendingSms.Count > 0 && !InsideFacility())
            {
                foreach (var sms in pendingSms) DisplaySms(sms.Key, sms.Value);
                pendingSms.Clear();
            }
        }

        private static bool InsideFacility()
        {
            var player = UiKit.LocalPlayer;
            // A dead player counts as outside, as does a missing local player, so messages are not
            // held back for them.
            return player != null && player.isInsideFactory && !player.isPlayerDead;
        }

        /// <summary>Asks the server again, in case the first request was lost.</summary>
        internal void RequestState()
        {
            if (!ImPostNetwork.IsServer) ImPostNetwork.RequestStateFromServer();
        }

        /// <summary>
        /// Takes whatever was ordered on the ship terminal, clears the terminal's dropship
        /// order and turns the items into an ImPost order instead.
        /// </summary>
        internal void ConsumeTerminalOrders()
        {
            var t = Terminal;
            // Nothing to do when there is no terminal or its order list is empty.
            if (t == null || t.orderedItemsFromTerminal == null || t.orderedItemsFromTerminal.Count == 0) return;

            // Copies the items before clearing, because the terminal list is emptied next and the
            // order keeps this array.
            var items = t.orderedItemsFromTerminal.ToArray();
            t.orderedItemsFromTerminal.Clear();
            t.numberOfItemsInDropship = 0;
            // Syncs clients to an empty dropship while leaving the credits as they stand.
            t.SyncGroupCreditsClientRpc(t.groupCredits, 0);

            // Falls back to the host's own id when no buyer was recorded; the recorded buyer is
            // used once and then cleared.
            var buyer = LastTerminalBuyer ?? Unity.Netcode.NetworkManager.Singleton.LocalClientId;
            LastTerminalBuyer = null;
            CreateOrder(items, PlayerName(buyer));
        }

        private static string PlayerName(ulong clientId)
        {
            var start = StartOfRound.Instance;
            if (start == null) return "";
            foreach (var player in start.allPlayerScripts)
            {
                // Matches a slot for this client that is either controlled or dead; returns an
                // empty name when no slot matches.
                if (player != null && player.actualClientId == clientId && (player.isPlayerControlled || player.isPlayerDead))
                    return player.playerUsername;
            }
            return "";
        }

        // ------------------------------------------------------------------ server

        internal void ServerBuy(ulong clientId, int[] items)
        {
            var t = Terminal;
            var reason = FailReason.None;
            var total = 0;

            // Checks run in order and the first failure wins: bad input, then too many items, then
            // price. One index outside buyableItemsList makes the whole order Invalid.
            if (t == null || items == null || items.Length == 0 || items.Any(i => i < 0 || i >= t.buyableItemsList.Length))
            {
                reason = FailReason.Invalid;
            }
            else if (items.Length > MaxItemsPerOrder)
            {
                reason = FailReason.TooManyItems;
            }
            else
            {
                // Example: items {0, 0, 3} priced 24, 24 and 50 total 98; with 90 credits the buy
                // fails with NotEnoughCredits and nothing is charged.
                total = items.Sum(Price);
                if (total > t.groupCredits) reason = FailReason.NotEnoughCredits;
            }

            var orderId = -1;
            if (reason == FailReason.None)
            {
                // Credits are deducted and synced before the order is created, and the dropship
                // count is passed on unchanged.
                t.groupCredits -= total;
                t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
                orderId = CreateOrder(items, PlayerName(clientId)).Id;
            }

            var ok = reason == FailReason.None;
            // The server can also be the one clicking Buy: answer that one directly.
            if (clientId == Unity.Netcode.NetworkManager.Singleton.LocalClientId)
                OnBuyResult(ok, orderId, reason);
            else
                ImPostNetwork.SendBuyResult(clientId, ok, orderId, reason);
        }

        internal void ServerPickup(ulong clientId, string code)
        {
            var paczkomat = PaczkomatController.Current;
            // Only AwaitingPickup orders match, so the code of an order that is still travelling
            // or already collected gives WrongCode.
            var order = Orders.FirstOrDefault(o => o.Status == OrderStatus.AwaitingPickup && o.Code == code);
            var reason = FailReason.None;

            // NotReady is checked first, so an unparked paczkomat hides whether the code was
            // right.
            if (paczkomat == null || !Parked) reason = FailReason.NotReady;
            else if (order == null) reason = FailReason.WrongCode;

            var locker = -1;
            if (reason == FailReason.None)
            {
                paczkomat.ServerHandOver(order);
                // The locker is reported one higher than the stored index, so Locker 2 comes back
                // as 3.
                locker = order.Locker + 1;
                order.Status = OrderStatus.PickedUp;
                TrimHistory();
                BroadcastState();
            }

            var ok = reason == FailReason.None;
            if (clientId == Unity.Netcode.NetworkManager.Singleton.LocalClientId)
                OnPickupResult(ok, locker, reason);
            else
                ImPostNetwork.SendPickupResult(clientId, ok, locker, reason);
        }

        internal void ServerSetParked(bool parked)
        {
            // Broadcasts only on an actual change, so repeated calls with the same value send
            // nothing.
            if (Parked == parked) return;
            Parked = parked;
            BroadcastState();
        }

        /// <summary>The paczkomat has rolled in: every order on board becomes a delivery.</summary>
        internal void ServerDispatchCourier(List<Order> orders, int[] lockers)
        {
            // lockers[i] belongs to orders[i], so lockers needs at least as many entries as
            // orders.
            for (var i = 0; i < orders.Count; i++)
            {
                orders[i].Status = OrderStatus.OutForDelivery;
                orders[i].Locker = lockers[i];
            }
            BroadcastState();

            // The host plays the courier itself and broadcasts it to the others, because Broadcast
            // skips the local client.
            PaczkomatController.Current?.PlayCourier(lockers);
            ImPostNetwork.BroadcastCourier(lockers);
        }

        internal void ServerParcelDeposited(Order order)
        {
            // Both the host and remote clients go through ShowSms, so the inside-facility queue
            // applies to each.
            order.Status = OrderStatus.AwaitingPickup;
            BroadcastState();

            if (Plugin.SmsEnabled.Value)
            {
                ShowSms(Plugin.SmsText.Value, order.Code);
                ImPostNetwork.BroadcastSms(Plugin.SmsText.Value, order.Code);
            }
        }

        /// <summary>The paczkomat disappeared mid-delivery.</summary>
        internal void ServerLockerGone()
        {
            // Orders still out for delivery return to Ordered with no locker, and ReadyAt is set
            // to now so they are ready at once instead of waiting out CourierDelay again.
            foreach (var order in Orders.Where(o => o.Status == OrderStatus.OutForDelivery))
            {
                order.Status = OrderStatus.Ordered; // it'll wait for the next visit
                order.Locker = -1;
                order.ReadyAt = Time.time;
            }
            // Parked is set directly rather than through ServerSetParked, so only the single
            // broadcast below is sent.
            Parked = false;
            BroadcastState();
        }

        // ------------------------------------------------------------------ shared

        internal static int Price(int itemIndex)
        {
            // Returns 0 when there is no manager or terminal, or when the index is out of range. A
            // missing sale entry counts as 100, which is full price.
            var t = Instance?.Terminal;
            if (t == null || itemIndex < 0 || itemIndex >= t.buyableItemsList.Length) return 0;
            var sale = t.itemSalesPercentages != null && itemIndex < t.itemSalesPercentages.Length
                ? t.itemSalesPercentages[itemIndex] : 100;
            // The result is truncated: creditsWorth 25 at 70 percent gives 17.5, which is returned
            // as 17.
            return (int)(t.buyableItemsList[itemIndex].creditsWorth * (sale / 100f));
        }

        private Order CreateOrder(int[] items, string buyer)
        {
            // ReadyAt is the game time from which the order may be delivered; a negative
            // CourierDelay is clamped to 0.
            var order = new Order
            {
                Id = nextOrderId++,
                Status = OrderStatus.Ordered,
                Code = UniqueCode(),
                Items = items,
                Buyer = buyer,
                ReadyAt = Time.time + Mathf.Max(0f, Plugin.CourierDelay.Value),
            };
            Orders.Add(order);
            TrimHistory();
            BroadcastState();
            return order;
        }

        private string UniqueCode()
        {
            string code;
            // Draws again until no order that is not yet picked up has the same code, so among
            // open orders each code is unique; picked-up orders may share a code.
            do
            {
                code = Rng.Next(0, 10000).ToString("D4"); // 4-digit, padded - keep the leading zeroes
            } while (Orders.Any(o => o.Status != OrderStatus.PickedUp && o.Code == code));
            return code;
        }

        private void TrimHistory()
        {
            // The first entries are the oldest. Example: 17 picked-up orders with KeepPickedUp at
            // 15 run the loop twice and remove the two oldest.
            var finished = Orders.Where(o => o.Status == OrderStatus.PickedUp).ToList();
            for (var i = 0; i < finished.Count - KeepPickedUp; i++) Orders.Remove(finished[i]);
        }

        private void BroadcastState()
        {
            // Also marks the server's own state as known.
            HasState = true;
            ImPostNetwork.BroadcastState(this);
        }

        internal void ApplyState(bool parked, List<Order> orders)
        {
            // Replaces everything without merging, so the server's list is the only source of
            // truth on the client.
            Parked = parked;
            Orders.Clear();
            Orders.AddRange(orders);
            HasState = true;
        }

        // ------------------------------------------------------------------ calls from the app

        internal void RequestBuy(int[] items, Action<bool, int, FailReason> callback)
        {
            // Only one callback of each kind is held, so a second request made before the first
            // answer replaces it.
            BuyCallback = callback;
            if (ImPostNetwork.IsServer) ServerBuy(Unity.Netcode.NetworkManager.Singleton.LocalClientId, items);
            else ImPostNetwork.SendBuy(items);
        }

        internal void RequestPickup(string code, Action<bool, int, FailReason> callback)
        {
            PickupCallback = callback;
            if (ImPostNetwork.IsServer) ServerPickup(Unity.Netcode.NetworkManager.Singleton.LocalClientId, code);
            else ImPostNetwork.SendPickup(code);
        }

        internal Action<bool, int, FailReason> BuyCallback;
        internal Action<bool, int, FailReason> PickupCallback;

        internal void OnBuyResult(bool ok, int orderId, FailReason reason)
        {
            // The callback is cleared before it is invoked, so each answer fires it at most once,
            // and a callback that starts a new request keeps its new callback.
            var cb = BuyCallback;
            BuyCallback = null;
            cb?.Invoke(ok, orderId, reason);
        }

        internal void OnPickupResult(bool ok, int locker, FailReason reason)
        {
            var cb = PickupCallback;
            PickupCallback = null;
            cb?.Invoke(ok, locker, reason);
        }

        internal void ShowSms(string template, string code)
        {
            // While the player is inside the facility the text waits in pendingSms until Update
            // sees them outside.
            if (InsideFacility())
            {
                pendingSms.Add(new KeyValuePair<string, string>(template, code));
                return;
            }
            DisplaySms(template, code);
        }

        private void DisplaySms(string template, string code)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;

            // A null or empty template falls back to the localized default, and both {code} and
            // {kod} placeholders take the code.
            if (string.IsNullOrEmpty(template)) template = Localizer.SmsDefault;
            var text = template.Replace("{code}", code).Replace("{kod}", code);

            hud.DisplayTip(Localizer.SmsTitle, text, false, false, "LC_Tip1");

            // Also leave a trace in the chat log.
            var line = "<color=#FFCD00>ImPost SMS:</color> <color=#FFFFFF>" +
                       template.Replace("{code}", "<color=#FFCD00><b>" + code + "</b></color>").Replace("{kod}", "<color=#FFCD00><b>" + code + "</b></color>") +
                       "</color>";
            // HUDManager's AddChatMessage is found by name through reflection and skipped if it is
            // absent; the argument array must match its parameters.
            AccessTools.Method(typeof(HUDManager), "AddChatMessage")?.Invoke(hud, new object[] { line, "", -1, false });
        }

        private static string RandomPhoneNumber()
        {
            var prefix = new[] { 5, 6, 7, 8 }[Rng.Next(4)]; // Polish mobile numbers start with 5, 6, 7 or 8
            // The result has the shape +48 5NN NNN NNN: the second block is 10 to 99 and the last
            // two are zero-padded to three digits.
            return $"+48 {prefix}{Rng.Next(10, 100)} {Rng.Next(0, 1000):D3} {Rng.Next(0, 1000):D3}";
        }
    }
}
