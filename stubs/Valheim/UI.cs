// Stand-in for the game Valheim (assembly_valheim, assembly_utils): input, the inventory window, gamepad
// hints, the console and the start-up objects.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class ZInput
{
    private static bool _gamepadActive;

    /// <summary>The host reports whether the player's last input came from a gamepad.</summary>
    public static void SetGamepadActive(bool active) => _gamepadActive = active;
    public static bool IsGamepadActive() => _gamepadActive;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetButton(string name) => Input.GetButton(name);
    public static bool GetButtonDown(string name) => Input.GetButtonDown(name);
    public static bool GetButtonUp(string name) => Input.GetButtonUp(name);
}

public class UIGamePad : MonoBehaviour
{
    public KeyCode m_keyCode;
    public string m_zinputKey = "";

    public bool ButtonPressed() => (m_zinputKey.Length > 0 && ZInput.GetButtonDown(m_zinputKey)) || (m_keyCode != KeyCode.None && ZInput.GetKeyDown(m_keyCode));
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Button m_repairButton;
    public Button m_takeAllButton;
    public RectTransform m_container;
    private Container m_currentContainer;

    private void Awake() => instance = this;

    public void Show(Container container, int activeGroup = 1) => m_currentContainer = container;

    /// <summary>Moves everything in the open container into the local player's inventory.</summary>
    private void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        List<ItemDrop.ItemData> items = m_currentContainer.GetInventory().GetAllItems();
        foreach (ItemDrop.ItemData item in items) Player.m_localPlayer.GetInventory().AddItem(item);
        items.Clear();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>What the HUD has shown, oldest first: "Center: text", "Unlock: topic: description".</summary>
    public List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => m_shown.Add(type + ": " + Localization.instance.Localize(text));
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_shown.Add("Unlock: " + topic + ": " + description);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            _action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    /// <summary>Registers the console's own commands; mods add theirs in a postfix.</summary>
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs a line as the console does: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    public void Print(string text) => AddString(text);
}

public class FejdStartup : MonoBehaviour
{
    /// <summary>The game's main menu set-up; the stand-in starts its world through <see cref="StandInWorld"/>.</summary>
    private void Awake() { }

    private void SetupObjectDB() { }
}

public class Game : MonoBehaviour
{
    /// <summary>The game's world start; the stand-in starts its world through <see cref="StandInWorld"/>.</summary>
    private void Start() { }
}
