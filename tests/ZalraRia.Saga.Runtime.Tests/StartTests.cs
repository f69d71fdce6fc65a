/*
 * Runs a full start of the plugin in the test host and checks it from end to end. It checks
 * registration, a diagnostics delegate that reports readiness, start state, zero runtime failures
 * and a positive patch count, and the saga console command read from saved player data. On stop,
 * the ready flag and the capability are withdrawn and nothing logs an error or exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Saga.Runtime.Tests
{
    public sealed class StartTests : RuntimeTest
    {
        /// <summary>
        /// Capability key under which the plugin publishes its diagnostics delegate; it is read
        /// while running and must be gone after stop.
        /// </summary>
        const string Diagnostics = "cyribex.diagnostics.com.cyribex.saga";

        [Fact]
        public void Starts_with_every_patch_answers_saga_and_stops_cleanly()
        {
            Assert.Contains("Saga registered", Output.ToString());
            // The capability value is cast to a delegate returning key=value lines, so each
            // Contains below must match a whole line such as ready=True.
            var state = ((Func<IReadOnlyList<string>>)Crucible.Plugin.Services.Capabilities[Diagnostics].Value)();
            Assert.Contains("ready=True", state);
            Assert.Contains("started=True", state);
            Assert.Contains("runtime_failures=0", state);
            // Single throws if the patches= line is missing or repeated, so the count must be
            // reported exactly once.
            Assert.True(int.Parse(state.Single(line => line.StartsWith("patches=")).Substring("patches=".Length)) > 0);

            // A saved attunement, as the player's data holds it.
            Host.Player.m_customData["saga.powers.attuned"] = "Eikthyr";
            var printed = Host.Console("saga");
            // The command must print exactly one line, equal to what NativePowers.Summary computes
            // for the same player, so it reads the attunement stored just above.
            Assert.Equal(new[] { NativePowers.Summary(Host.Player) }, printed);
            Assert.StartsWith("Eikthyr", printed[0]);

            Host.Stop();
            Assert.False(Plugin.Ready);
            // Stopping must remove the capability outright rather than leave it reporting
            // ready=False.
            Assert.False(Crucible.Plugin.Services.Capabilities.ContainsKey(Diagnostics));
            Assert.DoesNotContain("[Error", Output.ToString());
            Assert.DoesNotContain("Exception", Output.ToString());
        }
    }
}
