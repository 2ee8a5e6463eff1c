/*
 * Draws an in-game phone with Unity IMGUI that the local player toggles with a configured key,
 * showing either their parcel orders or a shop that builds an order from the terminal's buyable
 * items. Update watches the key and closes the phone whenever the player loses control; Open takes
 * an input lock through InputLock.Acquire and Close releases it, with isOpen keeping acquire and
 * release paired. OnGUI draws only while open and picks the no-signal, unavailable, parcels or
 * shop view. The shop keeps a cart of item index to quantity, and PlaceOrder sends it through
 * ImPostManager.RequestBuy, locking the shop controls until the callback clears waitingForBuy.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RenleVia
{
    // The phone itself. Just a screen floating in the right margin.
    public class PhoneApp : MonoBehaviour
    {
        /// <summary>
        /// Phone body size in the scaled GUI space from UiKit.BeginScaled; the screen rect in OnGUI
        /// (366 x 776) is this size minus a 12-unit bezel on each side.
        /// </summary>
        private const float PhoneWidth = 390f;
        private const float PhoneHeight = 800f;
        /// <summary>
        /// Cap on the summed quantity of the whole cart, not per item; only the "+" button in
        /// DrawShop enforces it.
        /// </summary>
        private const int MaxItems = 12;

        /// <summary>
        /// Keyed by index into terminal.buyableItemsList with quantity as value; SetQty removes an
        /// entry when it reaches zero, so no zero counts are stored.
        /// </summary>
        private readonly Dictionary<int, int> cart = new();
        private bool isOpen;
        /// <summary>
        /// Time.time at the last Open; OnGUI measures the slide-in animation from it.
        /// </summary>
        private float openedAt;
        /// <summary>
        /// 0 shows the parcels tab, 1 shows the shop tab.
        /// </summary>
        private int tab;
        private Vector2 parcelScroll;
        private Vector2 shopScroll;
        /// <summary>
        /// Message under the order button; Open clears it so stale results don't reappear.
        /// </summary>
        private string shopStatus = "";
        private Color shopStatusColor;
        /// <summary>
        /// True from PlaceOrder until the RequestBuy callback runs; while set, the shop list and
        /// order button are disabled.
        /// </summary>
        private bool waitingForBuy;

        // While the phone is open and no state has arrived yet, keep asking for it.
        private float nextStateRequest;

        private void Update()
        {
            PlayerControllerB player = UiKit.LocalPlayer;

            // Close instead of leaking the cursor/look/move locks when the game yanks control away.
            if (isOpen)
            {
                // Close returns before the key check, so a key press on the same frame is ignored
                // rather than reopening the phone.
                if (player == null || player.isPlayerDead || player.inTerminalMenu || InputLock.PauseMenuOpen(player))
                {
                    Close();
                    return;
                }

                // Reasserted every frame while open.
                InputLock.KeepCursor();

                ImPostManager manager = ImPostManager.Instance;
                // Open already requests state once; this limits further attempts to one every 3
                // seconds until HasState turns true.
                if (manager != null && !manager.HasState && Time.time >= nextStateRequest)
                {
                    nextStateRequest = Time.time + 3f;
                    manager.RequestState();
                }
            }

            // One key both opens and closes; opening also needs CanOpen to pass.
            if (KeyPressed())
            {
                if (isOpen)
                {
                    Close();
                }
                else if (CanOpen(player))
                {
                    Open(player);
                }
            }
        }

        private static bool KeyPressed()
        {
            // Key.None in the config turns the hotkey off.
            Key key = Plugin.AppKey.Value;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || key == Key.None)
                return false;
            // Indexing the keyboard with a key it can't resolve throws ArgumentException, which
            // counts as not pressed.
            try
            {
                return keyboard[key].wasPressedThisFrame;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        private static bool CanOpen(PlayerControllerB player)
        {
            // Stricter than the close check in Update: the phone won't open while typing chat, in
            // a special menu, or when the player isn't controlled.
            return player != null && player.isPlayerControlled && !player.isPlayerDead
                   && !player.inTerminalMenu && !player.isTypingChat && !player.inSpecialMenu
                   && !InputLock.PauseMenuOpen(player);
        }

        private void Open(PlayerControllerB player)
        {
            // If the lock can't be taken, the phone stays closed and no state request is sent.
            if (!InputLock.Acquire(this, player))
                return;
            isOpen = true;
            openedAt = Time.time;
            shopStatus = "";
            ImPostManager.Instance?.RequestState();
        }

        private void Close()
        {
            // Keeps Close idempotent so InputLock.Release runs only once per successful Acquire,
            // even when Update, Escape, OnDisable and OnDestroy all call it.
            if (!isOpen)
                return;
            isOpen = false;
            InputLock.Release(this);
        }

        private void OnDisable()
        {
            // Releases the input locks if the component is disabled while the phone is open.
            Close();
        }

        private void OnDestroy()
        {
            // Same for destruction, so the locks are not left held.
            Close();
        }

        private void OnGUI()
        {
            if (!isOpen)
                return;

            // Builds the styles on the first drawn frame only; later calls return at once.
            EnsureStyles();
            // guiW is the width of the scaled GUI space, used below to pin the phone to the right
            // edge.
            float guiW = UiKit.BeginScaled();
            // A lower depth draws above other OnGUI layers.
            GUI.depth = -900;

            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Close();
                // Consumes the Escape event so later GUI code in this frame doesn't see it.
                e.Use();
                return;
            }

            // Slide up from below. Arriving at full size in one frame
            // looks like something broke.
            float t = Mathf.Clamp01((Time.time - openedAt) / 0.18f);
            // Quadratic ease-out over 0.18 s: at t = 0.5, eased = 0.75 and the phone sits 250
            // units below its rest position; from t = 1 on, slide is 0.
            float eased = 1f - (1f - t) * (1f - t);
            float slide = (1f - eased) * 1000f;

            // Right edge of the phone sits 70 units in from the right of the GUI area.
            float x = guiW - PhoneWidth - 70f;
            float y = 140f + slide;

            GUI.Label(new Rect(x, y, PhoneWidth, PhoneHeight), GUIContent.none, bodyStyle);
            Rect screen = new(x + 12f, y + 12f, 366f, 776f);
            GUI.Label(screen, GUIContent.none, screenStyle);

            PlayerControllerB player = UiKit.LocalPlayer;
            // Being inside the factory counts as no signal: the clock and status bar go blank and
            // the content area shows the no-signal message.
            bool noSignal = player != null && player.isInsideFactory;

            GUI.Label(new Rect(screen.x + 28f, screen.y + 8f, 110f, 24f), noSignal ? "--:--" : GameClock(), statusBarStyle);
            GUI.Label(new Rect(screen.xMax - 148f, screen.y + 8f, 120f, 24f), noSignal ? Localizer.NoSignalShort : "LTE  87%", statusBarRightStyle);
            GUI.Label(new Rect(screen.center.x - 55f, screen.y + 8f, 110f, 24f), GUIContent.none, notchStyle);

            Rect header = new(screen.x, screen.y + 40f, screen.width, 86f);
            UiKit.Fill(header, UiKit.Yellow);
            GUI.Label(new Rect(header.x + 22f, header.y + 10f, header.width - 44f, 44f), "ImPost", logoStyle);
            GUI.Label(new Rect(header.x + 22f, header.y + 54f, header.width - 44f, 22f), Localizer.AppSubtitle, subtitleStyle);

            float tabY = header.yMax + 12f;
            // Two tabs with an 8-unit gap: (366 - 36) / 2 = 165 units each, at screen.x + 14 and
            // screen.x + 187.
            float tabW = (screen.width - 36f) / 2f;
            if (GUI.Button(new Rect(screen.x + 14f, tabY, tabW, 40f), Localizer.TabParcels, tab == 0 ? tabOnStyle : tabOffStyle))
                tab = 0;
            if (GUI.Button(new Rect(screen.x + 22f + tabW, tabY, tabW, 40f), Localizer.TabShop, tab == 1 ? tabOnStyle : tabOffStyle))
                tab = 1;

            // Leaves 40 units at the bottom of the screen for the footer hint.
            Rect area = new(screen.x + 14f, tabY + 52f, screen.width - 28f, screen.yMax - (tabY + 52f) - 40f);
            ImPostManager manager = ImPostManager.Instance;

            // No signal wins over missing state, and missing state wins over the selected tab.
            if (noSignal)
            {
                GUI.Label(new Rect(area.x, area.y + area.height * 0.30f, area.width, 34f), Localizer.NoSignalTitle, noSignalTitleStyle);
                GUI.Label(new Rect(area.x + 10f, area.y + area.height * 0.30f + 44f, area.width - 20f, 90f), Localizer.NoSignalBody, emptyStyle);
            }
            else if (manager == null || !manager.HasState)
            {
                GUI.Label(area, Localizer.ServiceUnavailable, emptyStyle);
            }
            else if (tab == 0)
            {
                DrawParcels(area, manager);
            }
            else
            {
                DrawShop(area, manager);
            }

            GUI.Label(new Rect(screen.x, screen.yMax - 34f, screen.width, 24f), Localizer.CloseHint(Plugin.AppKey.Value.ToString()), footerStyle);
        }

        // The game day starts at 06:00. Once the day runs past midnight the
        // clock stays at midnight.
        private static string GameClock()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
                return "--:--";

            // Minutes since midnight, starting from 06:00: with normalizedTimeOfDay 0.5 and
            // numberOfHours 18, 0.5 × 1080 + 360 = 900, shown as 15:00 or 3:00 PM.
            int minutes = (int)(tod.normalizedTimeOfDay * (60f * tod.numberOfHours)) + 360;
            // From 1440 minutes on, the hour is held at 24 and wrapped to 0, and the minute line
            // below forces 0, so the clock shows 00:00 or 12:00 AM.
            int hour24 = Mathf.Min(minutes / 60, 24) % 24;
            int minute = minutes >= 1440 ? 0 : minutes % 60;
            if (Plugin.Lang.Value == Language.Polish)
                return $"{hour24:00}:{minute:00}";
            // 12-hour form: hours 0 and 12 show as 12.
            int h = hour24 % 12 == 0 ? 12 : hour24 % 12;
            return $"{h}:{minute:00} {(hour24 < 12 ? "AM" : "PM")}";
        }

        // ------------------------------------------------------------- parcels

        private void DrawParcels(Rect area, ImPostManager manager)
        {
            // Highest Id first.
            List<Order> orders = manager.Orders.OrderByDescending(o => o.Id).ToList();

            GUI.Label(new Rect(area.x + 4f, area.y, area.width, 20f), Localizer.YourNumber + ": " + manager.PhoneNumber, detailStyle);
            // Reserves 26 units for the phone-number line before laying out the cards.
            area.yMin += 26f;

            if (orders.Count == 0)
            {
                GUI.Label(area, Localizer.NoOrders, emptyStyle);
                return;
            }

            // Leaves 16 units for the vertical scrollbar.
            float innerW = area.width - 16f;
            float[] heights = orders.Select(o => CardHeight(o, innerW)).ToArray();
            // Each card is followed by a 10-unit gap, matching the yy step in the loop below.
            float total = heights.Sum() + 10f * orders.Count;

            parcelScroll = GUI.BeginScrollView(area, parcelScroll, new Rect(0, 0, innerW, total), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

            float yy = 0f;
            for (int i = 0; i < orders.Count; i++)
            {
                DrawCard(new Rect(0f, yy, innerW, heights[i]), orders[i]);
                yy += heights[i] + 10f;
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Must stay in step with DrawCard: the 64 covers top padding, title row and buyer row,
        /// width - 28 matches the text width DrawCard uses, the fixed tail covers the gap,
        /// status-detail line and bottom padding, and pickup cards gain room for the 54-unit code
        /// box.
        /// </summary>
        private float CardHeight(Order order, float width)
        {
            float h = 64f
                      + textStyle.CalcHeight(new GUIContent(ItemsSummary(order)), width - 28f)
                      + 4f + 20f + 14f;
            if (order.Status == OrderStatus.AwaitingPickup)
                h += 62f;
            return h;
        }

        private void DrawCard(Rect r, Order order)
        {
            GUI.Label(r, GUIContent.none, cardStyle);
            float x = r.x + 14f;
            float w = r.width - 28f;
            float yy = r.y + 14f;

            string statusText = Localizer.Status(order.Status);
            // Chip fits its text plus 20 units of padding; the title gets the rest of the row
            // minus a 6-unit gap.
            float chipW = chipStyle.CalcSize(new GUIContent(statusText)).x + 20f;
            GUI.Label(new Rect(x, yy, w - chipW - 6f, 26f), Localizer.OrderNumber(order.Id), cardTitleStyle);

            Color prev = GUI.backgroundColor;
            // Copies the shared style so the per-status background set here doesn't change
            // chipStyle for other cards.
            GUIStyle chip = new(chipStyle);
            chip.normal.background = UiKit.Rounded(StatusColor(order.Status), 10);
            // Dark text on the yellow pickup chip, white on the darker colors.
            chip.normal.textColor = order.Status == OrderStatus.AwaitingPickup ? UiKit.Dark : Color.white;
            GUI.Label(new Rect(x + w - chipW, yy + 1f, chipW, 24f), statusText, chip);
            GUI.backgroundColor = prev;
            yy += 28f;

            // Shows "?" when the buyer name is null or empty.
            GUI.Label(new Rect(x, yy, w, 18f), Localizer.OrderedBy(string.IsNullOrEmpty(order.Buyer) ? "?" : order.Buyer), buyerStyle);
            yy += 22f;

            string items = ItemsSummary(order);
            float itemsH = textStyle.CalcHeight(new GUIContent(items), w);
            GUI.Label(new Rect(x, yy, w, itemsH), items, textStyle);
            yy += itemsH + 4f;

            GUI.Label(new Rect(x, yy, w, 20f), Localizer.StatusDetail(order.Status), detailStyle);
            yy += 24f;

            if (order.Status == OrderStatus.AwaitingPickup)
            {
                Rect code = new(x, yy, w, 54f);
                GUI.Label(code, GUIContent.none, codeBoxStyle);
                GUI.Label(new Rect(code.x + 12f, code.y + 4f, 160f, 18f), Localizer.PickupCodeLabel, codeLabelStyle);
                GUI.Label(new Rect(code.x + 12f, code.y + 18f, 160f, 34f), order.Code, codeStyle);
                // order.Locker is zero-based and shown one-based; the label spans the whole box
                // and right-aligns, so the number sits at the box's right edge.
                GUI.Label(new Rect(code.x, code.y, code.width - 12f, code.height), Localizer.LockerNumber(order.Locker + 1), lockerStyle);
            }
        }

        private static Color StatusColor(OrderStatus status)
        {
            // Any status not listed here gets grey.
            return status switch
            {
                OrderStatus.Ordered => new Color(0.35f, 0.47f, 0.65f),
                OrderStatus.OutForDelivery => new Color(0.93f, 0.50f, 0.10f),
                OrderStatus.AwaitingPickup => UiKit.Yellow,
                _ => new Color(0.55f, 0.55f, 0.55f)
            };
        }

        // The order only carries item ids, and an id is not a name people want to read.
        private static string ItemsSummary(Order order)
        {
            Terminal terminal = ImPostManager.Instance?.Terminal;

            // Groups repeated ids in order of first appearance: items [3, 3, 5] become "2× name of
            // 3, 1× name of 5".
            IEnumerable<string> parts = order.Items
                .GroupBy(id => id)
                .Select(g => $"{g.Count()}× {ItemName(terminal, g.Key)}");
            return string.Join(", ", parts);
        }

        private static string ItemName(Terminal terminal, int id)
        {
            // Returns "?" when there is no terminal or the id is outside the buyable list.
            if (terminal == null || id < 0 || id >= terminal.buyableItemsList.Length)
                return "?";
            return terminal.buyableItemsList[id].itemName;
        }

        // --------------------------------------------------------------- shop

        private void DrawShop(Rect area, ImPostManager manager)
        {
            Terminal terminal = manager.Terminal;
            if (terminal == null)
            {
                GUI.Label(area, Localizer.ServiceUnavailable, emptyStyle);
                return;
            }

            // Shows the terminal's group credits, the same value PlaceOrder checks against.
            GUI.Label(new Rect(area.x + 4f, area.y, area.width, 28f), $"{Localizer.Credits}: ${terminal.groupCredits}", creditsStyle);

            // The bottom 118 units hold the total line (+10), the order button (+30, 46 tall) and
            // the status line (+82).
            Rect list = new(area.x, area.y + 34f, area.width, area.height - 34f - 118f);
            Item[] items = terminal.buyableItemsList;
            float innerW = list.width - 16f;
            // Summed once per frame, then bumped locally on each accepted "+" so the cap check and
            // the total line see the new count within this pass.
            int totalItems = cart.Values.Sum();

            GUI.enabled = !waitingForBuy; // the cart stays as sent until the answer comes
            // Rows are 58 units tall at a 66-unit pitch, so the content height is items.Length ×
            // 66.
            shopScroll = GUI.BeginScrollView(list, shopScroll, new Rect(0, 0, innerW, items.Length * 66f), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);

            for (int i = 0; i < items.Length; i++)
            {
                Rect row = new(0f, i * 66f, innerW, 58f);
                GUI.Label(row, GUIContent.none, cardStyle);

                GUI.Label(new Rect(row.x + 12f, row.y + 7f, row.width - 140f, 22f), items[i].itemName, itemNameStyle);

                // The shown price comes from ImPostManager.Price, the same source totalCost uses;
                // pct is only the discount label, e.g. 70 shows "-30%", with 100 assumed when the
                // sales array is missing or too short.
                int price = ImPostManager.Price(i);
                int pct = terminal.itemSalesPercentages != null && i < terminal.itemSalesPercentages.Length
                    ? terminal.itemSalesPercentages[i]
                    : 100;
                string priceText = pct < 100
                    ? $"${price}   <color=#C0392B>-{100 - pct}%</color>"
                    : $"${price}";
                GUI.Label(new Rect(row.x + 12f, row.y + 30f, row.width - 140f, 20f), priceText, priceStyle);

                // qty stays 0 for items not in the cart.
                cart.TryGetValue(i, out int qty);
                float stepperX = row.xMax - 122f;
                // Ignored at zero, so quantities never go negative.
                if (GUI.Button(new Rect(stepperX, row.y + 12f, 34f, 34f), "-", smallButtonStyle) && qty > 0)
                    SetQty(i, qty - 1);
                GUI.Label(new Rect(stepperX + 36f, row.y + 12f, 40f, 34f), qty.ToString(), qtyStyle);
                if (GUI.Button(new Rect(stepperX + 78f, row.y + 12f, 34f, 34f), "+", smallButtonStyle))
                {
                    if (totalItems >= MaxItems)
                        SetShopStatus(Localizer.MaxItems, UiKit.Error);
                    else
                    {
                        SetQty(i, qty + 1);
                        totalItems++;
                    }
                }
            }

            GUI.EndScrollView();

            float totalY = list.yMax + 10f;
            // Sum of price × quantity over the cart.
            int totalCost = cart.Sum(kv => ImPostManager.Price(kv.Key) * kv.Value);
            GUI.Label(new Rect(area.x + 4f, totalY, area.width - 8f, 24f), $"{Localizer.Total}: ${totalCost}   ({totalItems}/{MaxItems})", totalStyle);

            // The order button needs a non-empty cart and no pending request; GUI.enabled is reset
            // afterwards so later widgets aren't disabled.
            GUI.enabled = totalItems > 0 && !waitingForBuy;
            if (GUI.Button(new Rect(area.x, totalY + 30f, area.width, 46f), Localizer.PlaceOrder, orderButtonStyle))
                PlaceOrder(manager, terminal, totalCost);
            GUI.enabled = true;

            // Tints the status label; shopStatusStyle has white text, so the tint shows as the
            // full color.
            GUI.color = shopStatusColor;
            GUI.Label(new Rect(area.x, totalY + 82f, area.width, 22f), shopStatus, shopStatusStyle);
            GUI.color = Color.white;
        }

        private void SetQty(int item, int qty)
        {
            // Removes the entry at zero or below, keeping the sums and the order expansion free of
            // empty entries.
            if (qty <= 0)
                cart.Remove(item);
            else
                cart[item] = qty;
        }

        private void PlaceOrder(ImPostManager manager, Terminal terminal, int totalCost)
        {
            // Local credit check before sending; the reply can still fail with its own reason.
            if (totalCost > terminal.groupCredits)
            {
                SetShopStatus(Localizer.NotEnoughCredits, UiKit.Error);
                return;
            }

            // Expands the cart into one id per unit: {2: 3, 7: 1} gives 2, 2, 2 and 7.
            int[] ids = cart.SelectMany(kv => Enumerable.Repeat(kv.Key, kv.Value)).ToArray();

            // Set before the request so the shop controls lock from the next frame and the same
            // cart can't be sent twice.
            waitingForBuy = true;
            SetShopStatus(Localizer.Sending, UiKit.TextGrey);

            manager.RequestBuy(ids, (ok, orderId, reason) =>
            {
                // Cleared on both outcomes; only success empties the cart, so after a failure the
                // player can adjust and retry.
                waitingForBuy = false;
                if (ok)
                {
                    cart.Clear();
                    SetShopStatus(Localizer.OrderPlaced(orderId), UiKit.Success);
                }
                else
                {
                    // Known failure reasons reuse the same messages as the local checks; anything
                    // else shows a generic failure.
                    string reasonText = reason switch
                    {
                        FailReason.NotEnoughCredits => Localizer.NotEnoughCredits,
                        FailReason.TooManyItems => Localizer.MaxItems,
                        _ => Localizer.OrderFailed
                    };
                    SetShopStatus(reasonText, UiKit.Error);
                }
            });
        }

        private void SetShopStatus(string text, Color color)
        {
            shopStatus = text;
            shopStatusColor = color;
        }

        // ------------------------------------------------------------ styles

        private bool stylesReady;

        private GUIStyle bodyStyle;
        private GUIStyle screenStyle;
        private GUIStyle notchStyle;
        private GUIStyle statusBarStyle;
        private GUIStyle statusBarRightStyle;

        private GUIStyle logoStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle tabOnStyle;
        private GUIStyle tabOffStyle;

        private GUIStyle cardStyle;
        private GUIStyle cardTitleStyle;
        private GUIStyle textStyle;
        private GUIStyle detailStyle;
        private GUIStyle chipStyle;
        private GUIStyle codeBoxStyle;
        private GUIStyle codeLabelStyle;
        private GUIStyle codeStyle;
        private GUIStyle lockerStyle;

        private GUIStyle emptyStyle;
        private GUIStyle creditsStyle;
        private GUIStyle itemNameStyle;
        private GUIStyle priceStyle;
        private GUIStyle qtyStyle;
        private GUIStyle smallButtonStyle;
        private GUIStyle orderButtonStyle;
        private GUIStyle totalStyle;
        private GUIStyle footerStyle;
        private GUIStyle shopStatusStyle;
        private GUIStyle buyerStyle;
        private GUIStyle noSignalTitleStyle;

        private void EnsureStyles()
        {
            // Runs once per component; the flag is set before building the styles.
            if (stylesReady)
                return;
            stylesReady = true;

            bodyStyle = UiKit.Panel(new Color(0.08f, 0.08f, 0.08f), 44);
            screenStyle = UiKit.Panel(new Color(0.95f, 0.95f, 0.94f), 34);

            notchStyle = UiKit.Panel(new Color(0.08f, 0.08f, 0.08f), 12);
            statusBarStyle = UiKit.Label(15, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            statusBarRightStyle = UiKit.Label(14, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleRight);

            logoStyle = UiKit.Label(36, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            subtitleStyle = UiKit.Label(15, UiKit.Dark, FontStyle.Normal, TextAnchor.MiddleLeft);

            tabOnStyle = UiKit.Button(UiKit.Dark, UiKit.Dark, UiKit.Dark, Color.white, 17, 10);
            tabOffStyle = UiKit.Button(new Color(0.85f, 0.85f, 0.84f), new Color(0.80f, 0.80f, 0.79f), UiKit.Grey, UiKit.Dark, 17, 10);

            cardStyle = UiKit.Panel(Color.white, 12);
            cardTitleStyle = UiKit.Label(17, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            textStyle = UiKit.Label(14, new Color(0.30f, 0.30f, 0.30f), FontStyle.Normal, TextAnchor.UpperLeft, true);
            detailStyle = UiKit.Label(13, UiKit.TextGrey, FontStyle.Italic, TextAnchor.MiddleLeft);
            chipStyle = UiKit.Label(13, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            // Keeps 10 units at each edge of the rounded chip background from stretching.
            chipStyle.border = new RectOffset(10, 10, 10, 10);

            codeBoxStyle = UiKit.Panel(new Color(1f, 0.95f, 0.75f), 10);
            codeLabelStyle = UiKit.Label(12, UiKit.TextGrey, FontStyle.Bold, TextAnchor.MiddleLeft);
            codeStyle = UiKit.Label(28, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            lockerStyle = UiKit.Label(15, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleRight);

            emptyStyle = UiKit.Label(16, UiKit.TextGrey, FontStyle.Normal, TextAnchor.MiddleCenter, true);
            creditsStyle = UiKit.Label(18, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            itemNameStyle = UiKit.Label(15, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            // Clips long item names instead of letting them run into the quantity stepper.
            itemNameStyle.clipping = TextClipping.Clip;
            priceStyle = UiKit.Label(14, new Color(0.30f, 0.30f, 0.30f), FontStyle.Normal, TextAnchor.MiddleLeft);
            // Needed so the discount's color tag renders instead of showing as text.
            priceStyle.richText = true;
            qtyStyle = UiKit.Label(18, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleCenter);

            smallButtonStyle = UiKit.Button(UiKit.Dark, UiKit.DarkHover, UiKit.Yellow, Color.white, 20, 8);
            orderButtonStyle = UiKit.Button(UiKit.Yellow, UiKit.YellowHover, UiKit.Dark, UiKit.Dark, 20, 10);
            totalStyle = UiKit.Label(16, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleLeft);
            footerStyle = UiKit.Label(13, UiKit.TextGrey, FontStyle.Normal, TextAnchor.MiddleCenter);
            shopStatusStyle = UiKit.Label(14, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            buyerStyle = UiKit.Label(13, new Color(0.35f, 0.35f, 0.35f), FontStyle.Bold, TextAnchor.MiddleLeft);
            noSignalTitleStyle = UiKit.Label(26, UiKit.Dark, FontStyle.Bold, TextAnchor.MiddleCenter);
        }
    }
}
