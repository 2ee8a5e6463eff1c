/*
 * Checks that the dropship becomes a parcel locker and follows the delivery cycle around it. This
 * covers how the settings place the model and how ready orders go out in runs into free lockers.
 * It also covers the SMS sent per parcel, and how a vehicle order or leaving for orbit interrupts
 * the locker. Each test buys through the terminal, lands the round and steps frames with Until
 * until an order reaches the status it expects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace RenleVia
{
    public class LockerTests : Game
    {
        [Fact]
        public void A_starting_dropship_becomes_a_parcel_locker_placed_by_the_settings()
        {
            Plugin.HeightOffset.Value = 0.5f;
            Plugin.Rotation.Value = 90f;
            Plugin.Scale.Value = 2f;
            // Landing twice with a frame between must still leave exactly one dropship.
            Round.Land();
            Engine.Frame();
            Round.Land();
            Assert.Single(Resources.FindObjectsOfTypeAll<ItemDropship>());

            var ship = Round.Dropship;
            var model = Locker.Model;
            // The ship's own renderers stay in the hierarchy but are forced off, so only the
            // locker model shows.
            Assert.All(ship.GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("Ship")), r => Assert.True(r.forceRenderingOff));
            // Thirty doors exist, which is why other tests expect order.Locker between 0 and 29.
            Assert.Equal(30, model.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("Locker")));
            Assert.Contains(model.GetComponentsInChildren<Transform>(), t => t.name == "Panel");
            Assert.True(ship.triggerScript.transform.IsChildOf(model));
            Assert.Equal("Collect parcel : [E]", ship.triggerScript.hoverTip);
            // Exactly one enabled solid collider may remain, and it must be the one named
            // "Collision".
            Assert.Equal("Collision", ship.GetComponentsInChildren<Collider>(true).Single(c => c.enabled && !c.isTrigger).name);
            Assert.True(ship.GetComponentsInChildren<Light>(true).Single().transform.IsChildOf(model));
            Assert.Contains(ship.GetComponentsInChildren<Transform>(true), t => t.name == "ImPostCargoHauler");
            Assert.Equal("ImPost Parcel Locker", ship.GetComponentsInChildren<ScanNodeProperties>(true).Single().headerText);
            Assert.Equal(0.5f, model.localPosition.y);
            // The angle is compared to 3 decimals because it comes back from a quaternion, which
            // does not keep 90 exactly.
            Assert.Equal(90f, model.localRotation.eulerAngles.y, 3);
            Assert.Equal(2f, model.localScale.x);
        }

        [Fact]
        public void Orders_are_flown_in_and_the_courier_puts_each_parcel_in_a_locker()
        {
            var order = Buy(2);
            Round.Land();
            // An order moves from Ordered to OutForDelivery once a run starts, then to
            // AwaitingPickup once the courier has filled a locker.
            Until(() => order.Status == OrderStatus.OutForDelivery);
            Assert.Contains("The dropship has landed.", Output);
            Assert.True(Manager.Parked);
            Assert.NotNull(GameObject.FindObjectOfType<CourierRun>());

            Until(() => order.Status == OrderStatus.AwaitingPickup);
            Assert.InRange(order.Locker, 0, 29);
            // A nonzero door angle shows the courier left the door open after putting the parcel
            // in.
            Assert.NotEqual(0f, Door(order).localRotation.eulerAngles.y);
        }

        [Fact]
        public void A_run_takes_at_most_five_orders_and_only_those_that_are_ready()
        {
            Round.Terminal.groupCredits = 1000;
            var orders = Enumerable.Range(0, 7).Select(_ => Buy(0)).ToList();
            // A ReadyAt of float.MaxValue means the seventh order is never ready.
            orders[6].ReadyAt = float.MaxValue;
            Round.Land();
            Until(() => orders[0].Status == OrderStatus.OutForDelivery);
            // The first run takes five of the six ready orders. The sixth goes out in a later run,
            // hence the 120-second limit, and the seventh stays Ordered.
            Assert.Equal(5, orders.Count(o => o.Status == OrderStatus.OutForDelivery));
            Until(() => orders[5].Status == OrderStatus.OutForDelivery, 120f);
            Assert.Equal(OrderStatus.Ordered, orders[6].Status);
        }

        [Fact]
        public void A_run_goes_only_to_free_lockers()
        {
            // Twenty-eight orders placed directly fill lockers 0 to 27, leaving only 28 and 29. So
            // of three bought orders two get those lockers and one stays back with a negative
            // locker.
            for (int i = 0; i < 28; i++)
                Manager.Orders.Add(new Order { Id = 100 + i, Status = OrderStatus.AwaitingPickup, Locker = i, Code = "x", Items = new int[0] });
            Round.Terminal.groupCredits = 1000;
            var orders = Enumerable.Range(0, 3).Select(_ => Buy(0)).ToList();
            Round.Land();
            Until(() => orders[0].Status == OrderStatus.OutForDelivery);
            Assert.Equal(new[] { 28, 29 }, orders.Where(o => o.Locker >= 0).Select(o => o.Locker).OrderBy(l => l));
            Assert.Equal(OrderStatus.Ordered, orders.Single(o => o.Locker < 0).Status);
        }

        [Fact]
        public void Each_parcel_put_in_sends_an_sms_with_its_code()
        {
            var order = Buy(2);
            Deliver(order);
            // The same message must appear both as a tip and as a chat line.
            Assert.Contains($"[Tip] SMS from ImPost: Your parcel is ready for pickup. Collect it at the nearest ImPost locker with code {order.Code}", Output);
            Assert.Contains($"[Chat] ImPost SMS: Your parcel is ready for pickup. Collect it at the nearest ImPost locker with code {order.Code}", Output);
        }

        [Fact]
        public void The_sms_text_setting_the_facility_and_the_off_switch()
        {
            // "{kod}" in the setting is replaced by the order's pickup code, e.g. "Kod: 1234".
            Plugin.SmsText.Value = "Kod: {kod}";
            // Inside the facility the tip is held back, and it shows on the first frame after the
            // player leaves.
            Round.Player.isInsideFactory = true;
            var order = Buy(2);
            Deliver(order);
            Assert.DoesNotContain("[Tip]", Output);
            Round.Player.isInsideFactory = false;
            Engine.Frame();
            Assert.Contains($"[Tip] SMS from ImPost: Kod: {order.Code}", Output);

            Plugin.SmsEnabled.Value = false;
            var second = Buy(0);
            Deliver(second);
            // With SMS off, the second order's code must not appear anywhere in the output.
            Assert.DoesNotContain(second.Code, Output);
        }

        [Fact]
        public void A_vehicle_sends_the_locker_away_after_its_run_and_the_hauler_shows()
        {
            var order = Buy(2);
            Deliver(order);
            var late = Buy(0);
            // Setting the ordered vehicle to 0 stands for a vehicle purchase. The locker must
            // leave after its run, and an order bought after that run stays Ordered.
            Round.Terminal.orderedVehicleFromTerminal = 0;
            Until(() => !Manager.Parked, 30f);
            Assert.Contains("The dropship leaves.", Output);
            Assert.Equal(OrderStatus.Ordered, late.Status);

            Until(() => Round.Dropship.deliveringVehicle && Round.Dropship.shipLanded, 10f);
            var hauler = Round.Dropship.GetComponentsInChildren<Transform>(true).First(t => t.name == "ImPostCargoHauler");
            // While the vehicle is carried, the hauler's renderers are on and the locker doors'
            // renderers off.
            Assert.All(hauler.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.False(Door(order).GetComponentsInChildren<Renderer>(true).First().enabled);

            // Once the vehicle order returns to -1, the locker must come back and park again.
            Until(() => Round.Terminal.orderedVehicleFromTerminal == -1, 20f);
            Until(() => Manager.Parked, 40f);
        }

        [Fact]
        public void Landing_waits_for_the_ship_on_a_moon_and_for_no_vehicle()
        {
            Buy(2);
            Round.Land();
            // While the ship is not landed, 20 seconds pass with no fly-in. Once it lands with a
            // vehicle ordered, the vehicle is delivered before the locker flies in.
            Round.Ship.shipHasLanded = false;
            Engine.Run(20f);
            Assert.DoesNotContain("The dropship is flying in.", Output);

            Round.Ship.shipHasLanded = true;
            Round.Terminal.orderedVehicleFromTerminal = 0;
            Until(() => Output.Contains("The vehicle has been delivered."), 20f);
            Assert.DoesNotContain("The dropship is flying in.", Output);
            Until(() => Manager.Parked, 20f);
        }

        [Fact]
        public void The_locker_gone_mid_delivery_puts_its_orders_back_for_the_next_visit()
        {
            var order = Buy(2);
            Round.Land();
            Until(() => order.Status == OrderStatus.OutForDelivery);
            // Leaving for orbit mid-run puts the order back to Ordered with locker -1, and the
            // next landing delivers it again.
            Round.Orbit();
            Engine.Frame();
            Assert.Equal(OrderStatus.Ordered, order.Status);
            Assert.Equal(-1, order.Locker);

            Round.Land();
            Deliver(order);
        }
    }
}
