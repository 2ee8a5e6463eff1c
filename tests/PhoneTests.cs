/*
 * Tests the phone app and its shop. It covers terminal purchases becoming orders that carry the
 * buyer's name, and the parcels tab's order, text and clock. It also covers how the phone opens,
 * closes and holds player input, and the limits on items and credits that the shop and the host
 * both check. Input comes from key presses, numbered GUI clicks, raw messages and direct requests
 * to the manager.
 */
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine;
using Xunit;

namespace RenleVia
{
    public class PhoneTests : Game
    {
        [Fact]
        public void Terminal_purchases_become_one_order_named_after_the_buyer()
        {
            var order = Buy(2, 1);
            Assert.Equal(new[] { 2, 1 }, order.Items);
            Assert.Equal("Host", order.Buyer);
            Assert.Single(Manager.Orders);
            Assert.Empty(Round.Terminal.orderedItemsFromTerminal);
            // Items 2 and 1 together cost 45, the same total the shop test shows.
            Assert.Equal(Round.StartingCredits - 45, Round.Terminal.groupCredits);

            // A second player with client id 1 is added so the purchase message from client 1
            // resolves to the name "Bob".
            var bob = new GameObject("Bob").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            bob.playerUsername = "Bob";
            bob.actualClientId = 1;
            Round.Ship.allPlayerScripts = Round.Ship.allPlayerScripts.Append(bob).ToArray();
            Round.Terminal.BuyItems(new[] { 0 });
            Round.Network.CustomMessagingManager.Receive(1, "rpc.BuyItems", new[] { 1, 1, 0, 1 }.SelectMany(System.BitConverter.GetBytes).ToArray());
            Engine.Frame();
            // The host's own purchase and the one received from client 1 each become a separate
            // order named after its buyer.
            Assert.Equal(new[] { "Host", "Bob" }, Manager.Orders.Skip(1).Select(o => o.Buyer));
        }

        [Fact]
        public void The_parcels_tab_shows_the_number_and_the_orders_newest_first()
        {
            var first = Buy(2);
            Deliver(first);
            Buy(0);
            // Half the day shows as 3:00 PM here and as 15:00 in the Polish test.
            TimeOfDay.Instance.normalizedTimeOfDay = 0.5f;
            Press(Plugin.AppKey.Value);

            Assert.Contains("Your number: " + Manager.PhoneNumber, Screen);
            Assert.Contains("3:00 PM", Screen);
            // Newest first: order 2 must appear above order 1.
            Assert.True(Screen.IndexOf("Order #2") < Screen.IndexOf("Order #1"));
            Assert.Contains("Order #1\nAwaiting pickup\nOrdered by Host\n1× Shovel\nYour parcel is waiting in the locker.\nPickup code\n" +
                $"{first.Code}\nLocker {first.Locker + 1}", Screen);
            Assert.Contains("Order #2\nOrdered\nOrdered by Host\n1× Walkie-talkie", Screen);
        }

        [Fact]
        public void The_phone_closes_by_key_and_by_itself_and_has_no_signal_inside()
        {
            var player = Round.Player;
            Press(Plugin.AppKey.Value);
            Assert.True(player.disableMoveInput && player.disableLookInput);
            Press(Key.Escape);
            Assert.False(player.disableMoveInput || player.disableLookInput);
            Assert.Empty(GUI.Screen);
            // Two presses open and then close the phone, leaving nothing on screen.
            Press(Plugin.AppKey.Value);
            Press(Plugin.AppKey.Value);
            Assert.Empty(GUI.Screen);

            // Death, the terminal menu and the quick menu each close the phone within a frame and
            // give input back. Each flag is reset before the next one is tried.
            foreach (var takeAway in new System.Action<bool>[] { b => player.isPlayerDead = b, b => player.inTerminalMenu = b, b => player.quickMenuManager.isMenuOpen = b })
            {
                Press(Plugin.AppKey.Value);
                takeAway(true);
                Engine.Frame();
                Assert.False(player.disableMoveInput);
                takeAway(false);
            }

            player.isInsideFactory = true;
            Press(Plugin.AppKey.Value);
            Assert.Contains("--:--\nNo signal", Screen);
            Assert.Contains("There is no signal inside the facility.", Screen);
        }

        [Fact]
        public void The_shop_places_an_order_with_the_host_and_takes_the_credits()
        {
            OpenShop();
            Click("+", 2);
            Click("+", 1);
            // "(2/12)" counts items in the cart against the 12-item cap.
            Assert.Contains("Total: $45   (2/12)", Screen);
            Click("Place order");
            Assert.Contains("Order #1 placed!", Screen);
            Assert.Equal(new[] { 2, 1 }, Manager.Orders.Single().Items);
            Assert.Equal(Round.StartingCredits - 45, Round.Terminal.groupCredits);
            // Shop orders must not add to the dropship's own item count.
            Assert.Equal(0, Round.Terminal.numberOfItemsInDropship);
        }

        [Fact]
        public void The_shop_caps_the_cart_at_12_items_and_checks_the_credits()
        {
            OpenShop();
            // Thirteen clicks add only twelve items, and the cap message shows.
            for (int i = 0; i < 13; i++) Click("+");
            Assert.Contains("(12/12)", Screen);
            Assert.Contains("Max 12 items per order.", Screen);
            Click("Place order");
            Assert.Contains("Not enough credits.", Screen);
            Assert.Empty(Manager.Orders);
        }

        [Fact]
        public void The_host_refuses_invalid_items_too_many_items_and_too_few_credits()
        {
            FailReason Ask(params int[] items)
            {
                var reason = FailReason.None;
                // The callback runs before RequestBuy returns, so reason is read straight after
                // it.
                Manager.RequestBuy(items, (ok, id, why) => reason = why);
                return reason;
            }

            Assert.Equal(FailReason.Invalid, Ask(99));
            Assert.Equal(FailReason.Invalid, Ask());
            Assert.Equal(FailReason.TooManyItems, Ask(Enumerable.Repeat(0, 13).ToArray()));
            Assert.Equal(FailReason.NotEnoughCredits, Ask(9));
            Assert.Empty(Manager.Orders);
            // No refused request may take credits.
            Assert.Equal(Round.StartingCredits, Round.Terminal.groupCredits);
        }
    }
}
