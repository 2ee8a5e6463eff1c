/*
 * Tests collecting a parcel at the parked locker through its code screen. It checks that a short
 * code, a wrong code and a locker not yet ready each get their own answer. It also checks that
 * only the newest fifteen picked-up orders are kept.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenleVia
{
    public class PickupTests : Game
    {
        [Fact]
        public void The_right_code_at_the_parked_locker_hands_the_parcel_over()
        {
            var order = Buy(2, 1);
            Deliver(order);
            // TryOpeningShip opens the locker screen, which shows the phone number locked above
            // the code field.
            Round.Dropship.TryOpeningShip();
            Engine.Frame();
            Assert.Contains($"Phone number (locked)\n{Manager.PhoneNumber}\nPickup code", Screen);

            Type(order.Code);
            Click("Collect parcel");
            Assert.Contains($"Locker {order.Locker + 1} is open - take your parcel!", Screen);
            Assert.Contains("Spawned Shovel at", Output);
            Assert.Contains("Spawned Flashlight at", Output);
            Assert.Equal(OrderStatus.PickedUp, order.Status);
            // The door is still open after 1 second and closed again by 7 seconds.
            Engine.Run(1f);
            Assert.NotEqual(0f, Door(order).localRotation.eulerAngles.y);
            Engine.Run(6f);
            Assert.Equal(0f, Door(order).localRotation.eulerAngles.y);
        }

        [Fact]
        public void Too_few_digits_a_wrong_code_and_a_locker_not_ready_are_told_apart()
        {
            Round.Land();
            Engine.Frame();
            Round.Dropship.TryOpeningShip();
            Engine.Frame();
            Assert.Contains("[Tip] ImPost: The locker is not ready yet.", Output);
            Assert.Empty(GUI.Screen);

            var order = Buy(2);
            Deliver(order);
            Round.Dropship.TryOpeningShip();
            Engine.Frame();
            Type("1a2");
            Click("Collect parcel");
            // Typing "1a2" keeps only the digits, so the field shows "12" and is too short.
            Assert.Contains("[1] <12_>", Screen);
            Assert.Contains("Enter the 4-digit pickup code.", Screen);
            // Adds two digits to make a full wrong code: "1200", or "1211" when the real code is
            // "1200".
            Type(order.Code == "1200" ? "11" : "00");
            Click("Collect parcel");
            Assert.Contains("Wrong pickup code.", Screen);

            // Once the dropship leaves, the screen closes, and a direct request gets NotReady with
            // the order still awaiting pickup.
            Round.Dropship.ShipLeaveClientRpc();
            Engine.Frame();
            Assert.Empty(GUI.Screen);
            var reason = FailReason.None;
            Manager.RequestPickup(order.Code, (ok, locker, why) => reason = why);
            Assert.Equal(FailReason.NotReady, reason);
            Assert.Equal(OrderStatus.AwaitingPickup, order.Status);
        }

        [Fact]
        public void Only_the_last_15_picked_up_orders_are_kept()
        {
            // With 16 picked-up orders plus one purchase, ids 2 to 16 remain and the oldest is
            // dropped.
            for (int i = 1; i <= 16; i++)
                Manager.Orders.Add(new Order { Id = i, Status = OrderStatus.PickedUp, Code = "x", Items = new int[0] });
            Buy(0);
            Assert.Equal(Enumerable.Range(2, 15), Manager.Orders.Where(o => o.Status == OrderStatus.PickedUp).Select(o => o.Id));
        }
    }
}
