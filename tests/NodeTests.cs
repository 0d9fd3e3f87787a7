using System.Threading;
using evrelia.Logic.GoECharger;
using Xunit;

namespace Tests
{
    public class NodeTests
    {
        [Fact]
        public void Trigger_reads_status_measurements_and_phases()
        {
            using (Rig rig = new Rig())
            {
                // Register values are preset before the first Trigger. The asserts below expect
                // 163 and 158 to read as 16.3 and 15.8 A, 1153449 as 11534.0 W, 12345 as 1234.5
                // kWh and 3600000 as 10.0 kWh.
                rig.Box.Set(100, 2);
                rig.Box.Set(107, 3);
                rig.Box.Set(108, 230);
                rig.Box.Set(110, 231);
                rig.Box.Set(112, 229);
                rig.Box.Set(114, 163);
                rig.Box.Set(116, 158);
                rig.Box.Set(118, 5);
                rig.Box.Set(120, 1153449);
                rig.Box.Set(128, 12345);
                rig.Box.Set(132, 3600000);
                rig.Box.Set(205, 57);
                rig.Run("Trigger=true");

                Node node = rig.Node;
                Assert.Equal(2, node.AutoStatus.Value);
                Assert.Equal("Lädt", node.AutoStatusText.Value);
                Assert.True(node.Laedt.Value);
                Assert.Equal(3, node.Fehlercode.Value);
                Assert.Equal("Phasenfehler", node.FehlerText.Value);
                Assert.Equal(new[] { 230.0, 231.0, 229.0 }, new[] { node.SpannungL1V.Value, node.SpannungL2V.Value, node.SpannungL3V.Value });
                Assert.Equal(new[] { 16.3, 15.8, 0.5 }, new[] { node.StromL1A.Value, node.StromL2A.Value, node.StromL3A.Value });
                Assert.Equal(11534.0, node.LeistungW.Value);
                Assert.Equal(1234.5, node.GesamtenergieKWh.Value);
                Assert.Equal(10.0, node.SitzungsenergieKWh.Value);
                Assert.Equal(3, node.VerfuegbarePhasen.Value);
                // While 332 is still unset, the expected PhasenInfo text says Automatik. After 332
                // is set to 2 and then to 1, it says fixed 3-phase and then fixed 1-phase.
                Assert.Equal(1, node.AktuellePhase.Value);
                Assert.Equal("Automatik, Wallbox 1-phasig, Fahrzeug lädt 2-phasig", node.PhasenInfo.Value);
                Assert.True(node.Verbunden.Value);

                // The other registers keep their earlier values, so only the status and the 332
                // value change between these runs.
                rig.Box.Set(100, 3);
                rig.Box.Set(332, 2);
                rig.Run("Trigger=true");

                Assert.False(node.Laedt.Value);
                Assert.Equal("Wartet auf Fahrzeug", node.AutoStatusText.Value);
                Assert.Equal(3, node.AktuellePhase.Value);
                Assert.Equal("Fest 3-phasig, Wallbox 3-phasig", node.PhasenInfo.Value);

                rig.Box.Set(332, 1);
                rig.Run("Trigger=true");

                Assert.Equal(1, node.AktuellePhase.Value);
                Assert.Equal("Fest 1-phasig, Wallbox 1-phasig", node.PhasenInfo.Value);
            }
        }

        [Fact]
        public void Charging_current_is_rounded_and_kept_within_6_to_32_A()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");
                // Drops the start values 299=6 and 337=0 that the first Execute writes, so only
                // the setpoint writes remain.
                rig.TakeWrites();

                rig.Run("LadestromSollwertA=16.5");
                rig.Run("LadestromSollwertA=40");
                rig.Run("LadestromSollwertA=3");

                // Each Run writes 299 once. 16.5 gives 16, as round half to even would, 40 is cut
                // to 32 and 3 is raised to 6.
                Assert.Equal(new[] { "299=16", "299=32", "299=6" }, rig.TakeWrites());
            }
        }

        [Fact]
        public void Charging_allowed_is_written_inverted_to_337()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");
                rig.TakeWrites();

                rig.Run("LadenFreigeben=false");
                rig.Run("LadenFreigeben=true");

                // Each Run writes register 337 once. False gives 1 and true gives 0.
                Assert.Equal(new[] { "337=1", "337=0" }, rig.TakeWrites());
            }
        }

        [Fact]
        public void First_execute_writes_the_start_values_once()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");
                Assert.Equal(new[] { "299=6", "337=0" }, rig.TakeWrites());

                rig.Run("Trigger=true");
                // A second Trigger writes nothing, so the start values are sent only once here.
                Assert.Empty(rig.TakeWrites());
            }
        }

        [Fact]
        public void Phase_automatic_switches_with_hysteresis_and_lockout()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");
                rig.TakeWrites();

                rig.Run("PhasenAutoEnable=true", "UeberschussLeistungW=4000");
                // A 4000 W surplus writes no 332 value, while 1000 W on the next Run switches to
                // one phase.
                Assert.Empty(rig.TakeWrites());

                rig.Run("UeberschussLeistungW=1000");
                Assert.Equal(new[] { "332=1" }, rig.TakeWrites());
                Assert.Equal(1, rig.Node.AktuellePhase.Value);
                Assert.StartsWith("1-phasig @ ", rig.Node.LetzteUmschaltung.Value);

                // A 5000 W surplus right after the switch writes nothing, and the phase stays at
                // 1.
                rig.Run("UeberschussLeistungW=5000");
                Assert.Empty(rig.TakeWrites());
                Assert.Equal(1, rig.Node.AktuellePhase.Value);
            }
        }

        [Fact]
        public void Soft_switch_blocks_charging_then_switches_after_5_s()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");
                rig.TakeWrites();

                rig.Run("PhasenAutoEnable=true", "SanfteUmschaltung=true", "UeberschussLeistungW=1000");
                // Soft switching first writes 337=1 to stop charging and reports the switch as
                // running. It does not write 332 yet.
                Assert.Equal(new[] { "337=1" }, rig.TakeWrites());
                Assert.Equal("Umschaltung auf 1-phasig läuft...", rig.Node.PhasenInfo.Value);

                // The 7 s wait covers the 5 s delay named in the test. The delayed step runs from
                // a host timer, and 332=1 then 337=0 arrive in that order.
                Thread.Sleep(7000);
                Assert.Equal(new[] { "332=1", "337=0" }, rig.TakeWrites());
                Assert.Equal(1, rig.Node.AktuellePhase.Value);
            }
        }

        [Fact]
        public void Timer_writes_the_start_values_once_the_wallbox_answers()
        {
            using (Rig rig = new Rig())
            {
                int port = rig.Box.Port;
                // The port number is kept after the box closes, so a later box can listen on the
                // same port the node was given.
                rig.Box.Dispose();
                rig.Run("Trigger=true");
                Assert.False(rig.Node.Verbunden.Value);

                rig.Box = rig.StartBox(port);
                // No further Run happens here. The start values and Verbunden=true must come from
                // the node's own scheduled action within the 7 s.
                Thread.Sleep(7000);

                Assert.Equal(new[] { "299=6", "337=0" }, rig.TakeWrites());
                Assert.True(rig.Node.Verbunden.Value);
            }
        }

        [Fact]
        public void Measurements_stay_through_four_failures_and_clear_at_the_fifth()
        {
            using (Rig rig = new Rig())
            {
                rig.Box.Set(100, 2);
                rig.Run("Trigger=true");
                rig.Box.Dispose();

                // Four failed triggers mark the node disconnected and faulty but keep the last
                // AutoStatus of 2. The fifth trigger resets it to 0.
                for (int failure = 1; failure <= 4; failure++)
                {
                    rig.Run("Trigger=true");
                    Assert.False(rig.Node.Verbunden.Value);
                    Assert.True(rig.Node.Fehler.Value);
                    Assert.NotEqual("OK", rig.Node.Diagnose.Value);
                    Assert.Equal(2, rig.Node.AutoStatus.Value);
                }

                rig.Run("Trigger=true");
                Assert.Equal(0, rig.Node.AutoStatus.Value);
            }
        }
    }
}
