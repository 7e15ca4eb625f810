// Stand-in game's entry points for the example host (not the game's code): boots the main menu
// scene with the game's singletons, types a chat line and presses Enter, reads the chat panel, and
// presses the main menu's own lobby buttons (host, list, join, leave).
using System;
using System.Collections.Generic;
using System.Text;
using PurrLobby;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

public static class StandInGame
{
    /// <summary>The main menu scene: the game's managers, the HUD canvas and the lobby screen.</summary>
    public static void Boot()
    {
        Make<DataManager>("DataManager");
        Make<UIManager>("UIManager");
        Make<LobbyManager>("LobbyManager");
        Make<SteamLobbyManager>("SteamLobbyManager");
        Make<LobbyRequestManager>("LobbyRequestManager");
        Make<MultiplayerManager>("MultiplayerManager");
        Make<UnityEngine.EventSystems.EventSystem>("EventSystem");   // delivers clicks on uGUI graphics
        var menu = Make<MainMenuUIController>("MainMenuUIController");
        Make<UnityEngine.EventSystems.EventSystem>("EventSystem");  // the scene's pointer input for uGUI buttons

        // The profile name is the Steam persona name.
        var dm = DataManager.I;
        if (Steamworks.StandInLink.IsConnected)
        {
            dm.PlayerData.Name = Steamworks.StandInLink.MyName;
            dm.PlayerData.SteamId = Steamworks.StandInLink.MySteamId.ToString();
        }
        menu.Show(true);
    }

    private static T Make<T>(string name) where T : Component
    {
        var existing = UnityEngine.Object.FindObjectOfType<T>();
        if (existing != null) return existing;
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }

    /// <summary>Types the line into the chat box and presses Enter (the game's own Enter path);
    /// without Enter the box stays open with the line in it.</summary>
    public static void Type(string line, bool enter = true)
    {
        var ui = UIManager.I;
        if (ui == null || ui.MessageInput == null) return;
        if (MultiplayerManager.I == null || !MultiplayerManager.I.IsInSession)
        {
            Engine.Print("[notice] The chat opens once you are in a lobby (!host or !join).");
            return;
        }
        var input = ui.MessageInput;
        // The box takes the focus, the characters arrive in the next frame, Enter in the one after.
        input.ActivateInputField();
        TypedInput.TypeText(line ?? string.Empty);
        Engine.Frame();
        if (!enter) return;
        TypedInput.PressKey(KeyCode.Return, 0f);
        Engine.Frame();
    }

    /// <summary>The chat panel's lines of the channel shown, oldest first.</summary>
    public static string ChatText()
    {
        if (!TextChannelManager.HasInstance) return string.Empty;
        var chat = TextChannelManager.I;
        var sb = new StringBuilder();
        sb.Append(chat.Islocal ? "[local chat]" : "[global chat]").Append('\n');
        foreach (string line in chat.LineTexts(chat.Islocal)) sb.Append(line).Append('\n');
        return sb.ToString();
    }

    /// <summary>Hosts a lobby: the create form's name field, then its Create button.</summary>
    public static void Host(string lobbyName)
    {
        var menu = MainMenuUIController.I;
        if (menu == null) return;
        if (MultiplayerManager.I != null && MultiplayerManager.I.IsInSession) MultiplayerManager.I.QuitSession();
        menu.CreateSessionNameInputField.text = lobbyName ?? string.Empty;
        menu.ClickCreate();
    }

    /// <summary>The lobby list as the menu shows it, one card a line.</summary>
    public static string Lobbies()
    {
        var menu = MainMenuUIController.I;
        if (menu == null) return string.Empty;
        menu.RefreshLobbyList();
        string text = menu.Describe();
        return text.Length > 0 ? text : "(no open lobbies)\n";
    }

    /// <summary>Joins a lobby by its card's name, code or id: the card's Join button.</summary>
    public static void Join(string lobby)
    {
        var menu = MainMenuUIController.I;
        if (menu == null) return;
        if (MultiplayerManager.I != null && MultiplayerManager.I.IsInSession) MultiplayerManager.I.QuitSession();
        menu.RefreshLobbyList();
        string key = (lobby ?? string.Empty).Trim();
        var lm = SteamLobbyManager.I;
        LobbyListing wanted = lm != null ? lm.FindLobby(key) : null;
        foreach (var item in menu.LobbyItems)
        {
            if (item == null || item.LobbyInfo == null) continue;
            if ((wanted != null && item.LobbyInfo.lobbyId == wanted.lobbyId)
                || string.Equals(item.LobbyInfo.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                item.ClickJoin();
                return;
            }
        }
        Engine.Print("[notice] No lobby \"" + key + "\" in the list.");
    }

    /// <summary>Leaves the lobby (the game's quit button) and returns to the main menu.</summary>
    public static void Leave()
    {
        var mp = MultiplayerManager.I;
        if (mp == null || !mp.IsInSession)
        {
            Engine.Print("[notice] You are not in a lobby.");
            return;
        }
        mp.QuitSession();
    }
}
