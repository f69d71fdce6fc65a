// Stand-in for the game's classes Terminal, Console, Chat and TextInput, written for Saga: a static
// table of named console commands; a line typed at a terminal (the console or the chat) runs its
// command, and what commands print goes to standard output. Each window is shown while its object
// is active.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        private readonly ConsoleEvent m_action;

        /// <summary>Enters the command into the command table under its name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Every console command, by name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Every line printed.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    public RectTransform m_chatWindow;

    /// <summary>Where the game sets up its own commands; this console has none of its own.</summary>
    public static void InitTerminal() { }

    protected virtual void Awake()
    {
        m_chatWindow = GuiParts.Rect("ChatWindow", transform);
        m_chatWindow.gameObject.SetActive(false);
        InitTerminal();
    }

    /// <summary>Runs the command the line names, with the line's words as its arguments.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
    }
}

/// <summary>The game's console window.</summary>
public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeSelf;
}

/// <summary>The chat window; it has the focus while it is open for typing.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_chatWindow.gameObject.activeSelf;
}

/// <summary>The text entry dialog.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public RectTransform m_panel;

    private void Awake()
    {
        instance = this;
        m_panel = GuiParts.Rect("panel", transform);
        m_panel.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.gameObject.activeSelf;
}
