/*
 * Tests the host's network side in two ways. One test starts the example as a separate guest
 * process that joins this host on a free loopback port. It then drives a purchase and a pickup
 * through the guest's text commands on standard input. The other feeds hand-built messages and
 * buffers straight to the host's custom messaging manager and to the order reader. The host
 * advances only when the test steps frames itself, which is why the polling loops call
 * Engine.Frame or Until between sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RenleVia
{
    public class NetworkTests : Game
    {
        /// <summary>
        /// Static because the constructor's base call cannot use an instance field; the test reads
        /// it to tell the guest where to join.
        /// </summary>
        static int port;

        public NetworkTests() : base(port = FreePort()) { }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released for the round
            // to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        [Fact]
        public void A_joined_player_gets_the_state_and_orders_through_the_host()
        {
            var order = Buy(2);
            var said = new StringBuilder();
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" join --port {port} --name Bob")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
            };
            using var guest = Process.Start(start);
            // Output events arrive on another thread, so every append to said and every read of it
            // takes the same lock.
            guest.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
            guest.BeginOutputReadLine();
            bool Said(string text) { lock (said) return said.ToString().Contains(text); }
            // Play resends its actions and steps one host frame every 100 ms until the guest
            // prints the text, and fails after 30 real seconds.
            void Play(string text, params string[] actions)
            {
                var clock = Stopwatch.StartNew();
                while (!Said(text))
                {
                    Assert.True(clock.Elapsed.TotalSeconds < 30, "the guest never showed: " + text);
                    foreach (var action in actions) guest.StandardInput.WriteLine(action);
                    Engine.Frame();
                    Thread.Sleep(100);
                }
            }

            try
            {
                Play("Ready as Bob");
                guest.StandardInput.WriteLine("key P");
                Play("Order #1\n  Ordered\n  Ordered by Host", "wait 0.1", "screen");

                // The guest's game runs on while the host is still to answer.
                void Act(string actions, string last)
                {
                    guest.StandardInput.WriteLine(actions);
                    for (var clock = Stopwatch.StartNew(); !Said(last); Thread.Sleep(100)) Assert.True(clock.Elapsed.TotalSeconds < 30, "the guest never showed: " + last);
                }
                // Because the host is not stepped, the guest must show "Sending..." with its plus
                // button disabled until Play lets the host answer.
                Act("click 2\nclick 6\nclick 33\nscreen", "Sending...");
                Assert.True(Said("[4] + (disabled)"));
                Play("Order #2 placed!", "wait 0.1", "screen");
                Assert.True(Said("Credits: $15"));
                Assert.Equal("Bob", Manager.Orders.Last().Buyer);
                Assert.Equal(15, Round.Terminal.groupCredits);

                Round.Land();
                Deliver(order);
                // The wrong code is chosen to differ from the real one: "2222" when the real code
                // is "1111", otherwise "1111".
                Act($"key P\nland\nwait 1\ninteract\ntype {(order.Code == "1111" ? "2222" : "1111")}\nclick 3\nkey Escape\ninteract\ntype {order.Code}\nclick 3\ndone", "> done");
                Play("Wrong pickup code.", "wait 0.1", "screen");
                guest.StandardInput.WriteLine($"type {order.Code}\nclick 3");
                Play($"Locker {order.Locker + 1} is open", "wait 0.1", "screen");
                Assert.Equal(OrderStatus.PickedUp, order.Status);

                guest.StandardInput.WriteLine("vehicle");
                // Sleeps inside the condition so the guest process has real time to send the
                // vehicle order while the host steps frames.
                Until(() => { Thread.Sleep(10); return Round.Terminal.orderedVehicleFromTerminal == 0; }, 30f);
            }
            finally
            {
                // Kills the guest in finally so a failed assertion does not leave the process
                // running.
                guest.Kill();
            }
        }

        [Fact]
        public void Messages_not_from_the_server_and_counts_that_do_not_fit_are_refused()
        {
            var order = Buy(2);
            var messaging = Round.Network.CustomMessagingManager;
            // Sender 3 is not the server, so this state message must be ignored, leaving the
            // orders and the parked flag unchanged.
            messaging.Receive(3, "draviVo.RenleVia.State", new byte[] { 1, 0, 0, 0, 0 });
            Assert.Equal(new[] { order }, Manager.Orders);
            Assert.False(Manager.Parked);

            var writer = new FastBufferWriter(256, Allocator.Temp);
            Order.WriteList(writer, Manager.Orders);
            var bytes = writer.ToArray();
            // Writes a count of 1000 over four bytes near the end, then over the first four bytes.
            // Reading either buffer must throw OverflowException rather than build a list.
            BitConverter.GetBytes(1000).CopyTo(bytes, bytes.Length - 8);
            Assert.Throws<OverflowException>(() => Order.ReadList(new FastBufferReader(bytes)));
            BitConverter.GetBytes(1000).CopyTo(bytes, 0);
            Assert.Throws<OverflowException>(() => Order.ReadList(new FastBufferReader(bytes)));

            // The buy payload is a count of 65 followed by 65 zero item ids, which the host must
            // refuse, leaving one order.
            var buy = new[] { 65 }.Concat(Enumerable.Repeat(0, 65)).SelectMany(BitConverter.GetBytes).ToArray();
            messaging.Receive(1, "draviVo.RenleVia.Buy", buy);
            Assert.Single(Manager.Orders);
        }
    }
}
