using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RenleVia
{
    /// The start: `host` or `join` (with --name and --port), then one action per line from
    /// standard input, each stepping the game's frames.
    public static class Program
    {
        const string Actions = "land, orbit, wait SECONDS, terminal ITEM..., vehicle, key NAME, type TEXT, click N, screen, interact, inside, outside, quit";

        public static void Main(string[] args)
        {
            // Any first argument other than "join", including none, starts a host.
            bool host = args.FirstOrDefault() != "join";
            Round round;
            // Only a socket error while starting ends the run, with exit code 1.
            try { round = new Round(Option(args, "--name", host ? "Host" : "Guest"), host, int.Parse(Option(args, "--port", "7777"))); }
            catch (System.Net.Sockets.SocketException e) { Console.WriteLine(e.Message); Environment.ExitCode = 1; return; }
            // Runs the game 0.2 seconds so the round is set up before the first line is read.
            Engine.Run(0.2f);
            Console.WriteLine($"Ready as {round.Player.playerUsername} (client {round.Network.LocalClientId}). Actions: {Actions}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with # are skipped without being echoed.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") break;
                // The rest is everything after the first word with its inner spaces kept, which
                // `type` needs. A bad number or a missing word prints the action list and reading
                // continues.
                try { Act(round, words, line.Trim().Substring(words[0].Length).Trim()); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException) { Console.WriteLine("Actions: " + Actions); }
            }
        }

        static string Option(string[] args, string name, string fallback)
        {
            int i = Array.IndexOf(args, name);
            // A flag given as the last argument, with no value after it, gets the fallback.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        static void Act(Round round, string[] words, string rest)
        {
            switch (words[0])
            {
                case "land": round.Land(); break;
                case "orbit": round.Orbit(); break;
                // Invariant culture, so "0.5" parses the same in every locale. `wait` returns and
                // skips the extra frame after the switch.
                case "wait": Engine.Run(float.Parse(words[1], CultureInfo.InvariantCulture)); return;
                case "terminal": Buy(round, words.Skip(1)); break;
                case "vehicle":
                    round.Terminal.BuyVehicle();
                    Console.WriteLine("Terminal: the Company Cruiser is on its way.");
                    break;
                // Unknown names and Key.None throw FormatException, which prints the action list.
                case "key": Keyboard.current.Press(Enum.TryParse(words[1], true, out Key key) && key != Key.None ? key : throw new FormatException()); break;
                case "type": GUI.Type(rest); break;
                // A click gets one frame here and one more after the switch.
                case "click": GUI.Click(int.Parse(words[1])); Engine.Frame(); break;
                case "screen":
                    foreach (var item in GUI.Screen) Console.WriteLine("  " + item.ToString().Replace("\n", "\n  "));
                    if (round.Player.disableMoveInput) Console.WriteLine("(a screen holds the input: the player can't walk or look around)");
                    return;
                case "interact":
                    // Dropship is null before the first landing.
                    var trigger = round.Dropship != null ? round.Dropship.triggerScript : null;
                    if (trigger != null && trigger.interactable) round.Dropship.TryOpeningShip();
                    else Console.WriteLine("Nothing here to interact with.");
                    break;
                case "inside":
                case "outside":
                    round.Player.isInsideFactory = words[0] == "inside";
                    Console.WriteLine(round.Player.isInsideFactory ? "You enter the facility." : "You step outside.");
                    break;
                default: throw new FormatException();
            }
            // Every action except `wait` and `screen` advances one frame.
            Engine.Frame();
        }

        /// Items by their number in the store (from 1) or the start of their name.
        static void Buy(Round round, System.Collections.Generic.IEnumerable<string> names)
        {
            var store = round.Terminal.buyableItemsList;
            // Numbers count from 1. A name picks the first store item whose name starts with it,
            // ignoring case; no match gives -1.
            var items = names.Select(n => int.TryParse(n, out int i) ? i - 1
                : Array.FindIndex(store, s => s.itemName.StartsWith(n, StringComparison.OrdinalIgnoreCase))).ToArray();
            // An empty list, a 0, or any index outside the store rejects the whole order.
            if (items.Length == 0 || items.Any(i => i < 0 || i >= store.Length)) throw new FormatException();
            Console.WriteLine(round.Terminal.BuyItems(items)
                ? $"Terminal: ordered {string.Join(", ", items.Select(i => store[i].itemName))}. Your new balance is ${round.Terminal.groupCredits}."
                : "Terminal: you could not afford these items!");
        }
    }
}
