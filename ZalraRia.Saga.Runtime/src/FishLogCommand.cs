/*
 * Adds a "fishlog" command to the game's terminal and takes it away again. Ensure creates the
 * command while none is held and the terminal's static commands dictionary can be read. Shutdown
 * removes the entry only if it still holds this command, then clears the field so Ensure can
 * create it again. Run prints a header, one line per caught species and then the number of species
 * not yet caught.
 */
using System;
using System.Linq;
using HarmonyLib;
using Saga.Core;

namespace ZalraRia.Saga.Runtime;
using Terminal = global::Terminal;

/// <summary>The `fishlog` console command: prints the local player's angler log, the record NativeAngler shows.</summary>
public static class FishLogCommand
{
    /// <summary>
    /// Null until Ensure creates the command; Shutdown compares the registered entry against it.
    /// </summary>
    private static Terminal.ConsoleCommand? command;

    /// <summary>Called each tick, because the terminal can be rebuilt after startup.</summary>
    public static void Ensure()
    {
        if (command == null && AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) is System.Collections.IDictionary)
            command = new Terminal.ConsoleCommand("fishlog", SagaText.Text("fishlog_help"), Run);
    }

    public static void Shutdown()
    {
        // An entry under "fishlog" that is not this command is left in place.
        if (AccessTools.Field(typeof(Terminal), "commands")?.GetValue(null) is System.Collections.IDictionary commands && commands.Contains("fishlog") && commands["fishlog"] == command) commands.Remove("fishlog");
        command = null;
    }

    /// <summary>One line per species caught, then the count of species not yet caught.</summary>
    private static void Run(Terminal.ConsoleEventArgs args)
    {
        var player = Player.m_localPlayer;
        if (player == null) { args.Context.AddString(SagaText.Text("command_no_player")); return; }
        args.Context.AddString(SagaText.Text("angler_log"));
        var species = FishInfo.Species();
        // Species whose levels value is zero or less are skipped.
        foreach (var prefab in species.Where(p => AnglerLog.Levels(player, p.name) > 0))
        {
            var line = FishInfo.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " - " + SagaText.Text("fish_levels") + ": " + string.Join(", ", AnglerLog.LevelsIn(AnglerLog.Levels(player, prefab.name)));
            // The record part is added only when Best reports one.
            if (AnglerLog.Best(player, prefab.name, out float kg, out int level)) line += "; " + SagaText.Text("fish_record") + ": " + kg.ToString("0.0") + " kg; " + SagaText.Text("saved_level") + ": " + level;
            args.Context.AddString(line);
        }
        // Math.Max keeps the count from going below zero, so 10 species with 12 recorded prints 0.
        args.Context.AddString(SagaText.Format("unknown_species", Math.Max(0, species.Count - AnglerLog.SpeciesCount(player))));
    }
}
