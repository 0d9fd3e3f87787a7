/*
 * Checks the trial licence kept in the node's state file. A first run with an empty file starts a
 * trial and records its start. A start stored 13 hours back leaves the node unable to touch the
 * wallbox, and a made-up key is then rejected.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    public class LicenceTests
    {
        [Fact]
        public void Trial_runs_from_an_empty_state_file()
        {
            using (Rig rig = new Rig())
            {
                rig.Run("Trigger=true");

                Assert.True(rig.Node.LizenzGueltig.Value);
                Assert.Equal("Testzeitraum – noch 12 h", rig.Node.LizenzStatus.Value);
                // The state file was written empty, so the line the node stored through
                // persistence is the first text in it.
                Assert.StartsWith("ErsterStart=", File.ReadAllText(rig.StateFile));
            }
        }

        [Fact]
        public void Expired_trial_leaves_the_wallbox_alone_and_refuses_a_key()
        {
            // The stored start is 13 hours old, in round-trip format. That is one hour past the 12
            // hours the first test reports as left on a fresh trial.
            using (Rig rig = new Rig("ErsterStart=" + DateTime.Now.AddHours(-13).ToString("o")))
            {
                rig.Box.Set(100, 2);
                rig.Run("Trigger=true", "LadestromSollwertA=16");

                Assert.False(rig.Node.LizenzGueltig.Value);
                Assert.Equal("Testzeitraum abgelaufen – Lizenzschlüssel erforderlich", rig.Node.LizenzStatus.Value);
                Assert.Equal("Keine gültige Lizenz", rig.Node.Diagnose.Value);
                // Without a licence nothing is written, and the 2 preset at address 100 never
                // reaches AutoStatus.
                Assert.Empty(rig.TakeWrites());
                Assert.Equal(0, rig.Node.AutoStatus.Value);
                Assert.Equal(0, rig.Node.AktuellePhase.Value);

                rig.Run("LizenzKey=ABCD-1234");

                Assert.False(rig.Node.LizenzGueltig.Value);
                Assert.Equal("Ungültige Lizenz", rig.Node.LizenzStatus.Value);
            }
        }
    }
}
