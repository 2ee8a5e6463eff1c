/*
 * Gives every test class a shared base. Each constructor resets the engine, sends console output
 * to a private writer and starts a host round. It then sets every plugin setting the tests read to
 * a known value and runs 0.2 seconds of game time. The helpers act only through key presses,
 * numbered GUI clicks and terminal purchases, and each one steps a frame so its effect is visible
 * to the next assertion. Test parallelization is turned off for the assembly because the engine,
 * the console and the plugin settings are all static.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenleVia
{
    /// Each test plays a new round as host, through the example's Round and the player loop.
    public abstract class Game
    {
        protected readonly Round Round;
        readonly StringWriter output = new StringWriter();

        protected Game(int port = 0)
        {
            Engine.Clear();
            // Output then holds only what was printed after this point, so assertions on printed
            // lines see this test's messages and no earlier test's.
            Console.SetOut(output);
            Round = new Round("Host", true, port);
            Plugin.Lang.Value = Language.English;
            Plugin.SmsEnabled.Value = true;
            Plugin.SmsText.Value = "";
            Plugin.CourierDelay.Value = 10f;
            Plugin.HeightOffset.Value = Plugin.Rotation.Value = 0f;
            Plugin.Scale.Value = 1f;
            Engine.Run(0.2f);
        }

        protected string Output => output.ToString();
        protected static ImPostManager Manager => ImPostManager.Instance;
        protected static string Screen => string.Join("\n", GUI.Screen);

        protected static void Press(Key key)
        {
            Keyboard.current.Press(key);
            Engine.Frame();
        }

        protected static void Click(string text, int nth = 0)
        {
            // Only screen entries with a number above zero can be clicked, and nth picks among
            // entries with equal text, so Click("+", 2) presses the third plus button.
            GUI.Click(GUI.Screen.Where(i => i.Number > 0 && i.Text == text).ElementAt(nth).Number);
            Engine.Frame();
        }

        protected static void Type(string text)
        {
            GUI.Type(text);
            Engine.Frame();
        }

        protected static void OpenShop()
        {
            Press(Plugin.AppKey.Value);
            Click("Shop");
        }

        protected Order Buy(params int[] items)
        {
            // Fails the test if the terminal refuses the purchase. It then takes the newest order,
            // which relies on the purchase adding one order within that frame.
            Assert.True(Round.Terminal.BuyItems(items));
            Engine.Frame();
            return Manager.Orders.Last();
        }

        /// Steps frames until the condition holds, at most `seconds` of game time.
        protected static void Until(Func<bool> condition, float seconds = 60f)
        {
            // Steps 1/30 of a second per frame, so the default 60 seconds allows up to 1800
            // frames. The condition is tested before each frame, so one already true costs no
            // frames.
            for (float t = 0f; !condition(); t += 1f / 30f)
            {
                Assert.True(t < seconds, "timed out");
                Engine.Frame();
            }
        }

        protected void Deliver(Order order)
        {
            // Lands only when no dropship exists, so Deliver also works after a test has landed
            // the round itself.
            if (Round.Dropship == null) Round.Land();
            Until(() => order.Status == OrderStatus.AwaitingPickup);
        }

        protected PaczkomatController Locker => Round.Dropship.GetComponent<PaczkomatController>();

        /// <summary>
        /// Door objects are named from one, so an order in locker 0 finds "Locker1".
        /// </summary>
        protected Transform Door(Order order) =>
            Locker.Model.GetComponentsInChildren<Transform>().First(t => t.name == $"Locker{order.Locker + 1}");
    }
}
