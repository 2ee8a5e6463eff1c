/*
 * Tests loading the plugin from a written config file and the Polish texts. The load must bind the
 * settings, add missing keys, patch the terminal's purchase handler and attach the manager to a
 * new round. The Polish test checks the clock, the phone, the SMS and the scan node text.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RenleVia
{
    public class PluginTests : Game
    {
        [Fact]
        public void Loading_binds_the_settings_from_the_cfg_and_patches_the_game()
        {
            var cfg = Path.Combine(BepInEx.Paths.ConfigPath, "draviVo.RenleVia.cfg");
            File.WriteAllText(cfg, "[General]\nLanguage = Polish\n[SMS]\nSmsEnabled = false\nSmsText = Kod {kod}\n[Delivery]\nCourierDelay = 3\n");
            // Removes the patches already applied so exactly one prefix from this load can be
            // counted.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            try
            {
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();

                Assert.Equal(Language.Polish, Plugin.Lang.Value);
                Assert.False(Plugin.SmsEnabled.Value);
                Assert.Equal("Kod {kod}", Plugin.SmsText.Value);
                Assert.Equal(3f, Plugin.CourierDelay.Value);
                // Keys missing from the file are written back with their defaults, so "Scale = 1"
                // appears.
                Assert.Contains("Scale = 1", File.ReadAllText(cfg));
                Assert.Contains("ImPost loaded.", Output);

                // Finds the terminal's single generated rpc handler to check that one prefix is
                // applied to it.
                var handler = typeof(Terminal).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m => m.Name.StartsWith("__rpc_handler_"));
                Assert.Single(Harmony.GetPatchInfo(handler).Prefixes);
                var start = new GameObject("Round").AddComponent<StartOfRound>();
                Engine.Frame();
                Assert.NotNull(start.GetComponent<ImPostManager>());
            }
            finally
            {
                // Deletes the file so later tests do not load these settings.
                File.Delete(cfg);
            }
        }

        [Fact]
        public void Polish_shows_every_text_in_polish_with_a_24_hour_clock()
        {
            Plugin.Lang.Value = Language.Polish;
            TimeOfDay.Instance.normalizedTimeOfDay = 0.5f;
            Press(Plugin.AppKey.Value);
            // Polish uses a 24-hour clock, so half the day reads 15:00.
            Assert.Contains("15:00", Screen);
            Assert.Contains("Paczki i sklep", Screen);
            Assert.Contains("Brak paczek.", Screen);

            var order = Buy(2);
            Deliver(order);
            Assert.Contains($"[Tip] SMS od ImPost: Twoja paczka jest gotowa do odbioru. Odbierz j\u0105 w najbli\u017cszym automacie ImPost z kodem {order.Code}", Output);
            Assert.Equal("Paczkomat ImPost", Round.Dropship.GetComponentsInChildren<ScanNodeProperties>(true).Single().headerText);
            Assert.Contains("Oczekuje na odbiór", Screen);
        }
    }
}
