using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Runtime.Tests
{
    public sealed class PowerJobTests : RuntimeTest
    {
        readonly ITestOutputHelper log;
        public PowerJobTests(ITestOutputHelper log) { this.log = log; }

        Player P => Host.Player;
        void Settle() { Host.Frame(30); }

        [Fact]
        public void Explore()
        {
            P.SetPlayerID(77, "Tester");
            Settle();
            P.m_customData["saga.powers.attuned"] = "Eikthyr";
            P.m_customData["saga.powers.kills"] = "Eikthyr:1,TheElder:1";
            Settle();
            var fx = P.GetSEMan().m_statusEffects.Select(e => e.name + ":" + e.GetType().Name).ToArray();
            log.WriteLine(string.Join(" | ", fx));
            var se = P.GetSEMan().m_statusEffects.OfType<SagaPowerEffect>().FirstOrDefault();
            log.WriteLine(se == null ? "none" : se.m_runStaminaDrainModifier + " " + se.m_jumpStaminaUseModifier + " tooltip=" + se.m_tooltip);
            foreach (var l in Host.Console("saga")) log.WriteLine("> " + l);
            foreach (var l in Host.Console("saga kills")) log.WriteLine("> " + l);
            Plugin.Settings.Entry(SagaSettings.Cheats.PowerCommands).BoxedValue = true;
            foreach (var l in Host.Console("saga givekills Eikthyr 2")) log.WriteLine("> " + l);
            Settle();
            foreach (var l in Host.Console("saga kills")) log.WriteLine("> " + l);
            log.WriteLine(string.Join(" / ", MessageHud.instance.m_messages));
            log.WriteLine(Output.ToString());
        }
    }
}
