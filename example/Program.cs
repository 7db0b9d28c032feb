// The host's part, as the game, Unity, BepInEx and Steam would play it: lays out the game's
// vanilla tables, loads the plugin as BepInEx does and hosts one online session in a lobby with 7
// other members. The tests start the same way.
using System;
using System.Linq;
using EightPlayers;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.Rendering;

public static class Program
{
    public const ulong HostId = 76561198000000001;

    public static void Main()
    {
        LayOutVanillaTables();
        SteamClient.IsValid = true;
        SteamClient.SteamId = HostId;
        LoadPlugin();

        SteamManager manager = JoinLobby(8);
        manager.Update();
        manager.HostGame();

        Lobby lobby = manager.currentLobby;
        Console.WriteLine("Lobby member limit: " + lobby.MaxMembers);
        Console.WriteLine("Lobby version stamp: " + lobby.GetData("EightPlayers"));
        Console.WriteLine("Team colors: " + Resources.FindObjectsOfTypeAll<TeamColors>()[0].teamColors.Length
            + ", player colors: " + Resources.FindObjectsOfTypeAll<PlayerColors>()[0].playerColors.Length
            + ", beam colors: " + Resources.FindObjectsOfTypeAll<BeamColorList>()[0].beamColors.Length);
        foreach (SteamConnection c in manager.connectedPlayers)
        {
            // The plugin's packet starts with "B8P"; the other is the game's start request
            Console.WriteLine("Sent to " + c.steamName + ": " + string.Join(", ", c.connection.Sent.Select(p =>
                p.Length + " bytes" + (p.Length == 59 && p[0] == 'B' && p[1] == '8' && p[2] == 'P' ? " (players 5-8)" : " (start request)"))));
        }
    }

    /// <summary>The tables as the game ships them: 4 teams, 4 player colors, 4 beam colors.</summary>
    public static void LayOutVanillaTables()
    {
        float[] hues = { 0f, 0.6f, 0.33f, 0.14f };
        var playerShader = new Shader(("_MainColor", ShaderPropertyType.Color), ("_ShadowColor", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture));
        var uiShader = new Shader(("_Color", ShaderPropertyType.Color));
        new TeamColors
        {
            name = "TeamColors",
            teamColors = hues.Select((h, i) => new TeamColor { fill = Color.HSVToRGB(h, 0.7f, 0.9f), border = Color.HSVToRGB(h, 0.9f, 0.5f), saturated = Color.HSVToRGB(h, 1f, 1f), team = i }).ToArray()
        };
        new PlayerColors
        {
            name = "PlayerColors",
            playerColors = hues.Select((h, i) =>
            {
                var player = new Material(playerShader) { name = "Player" + i };
                player.SetColor("_MainColor", Color.HSVToRGB(h, 0.8f, 0.9f));
                player.SetColor("_ShadowColor", Color.HSVToRGB(h, 0.9f, 0.4f));
                var ui = new Material(uiShader) { name = "UI" + i, color = Color.HSVToRGB(h, 0.6f, 1f) };
                return new PlayerColor { playerMaterial = player, uiMaterial = ui, colorIndex = i };
            }).ToArray()
        };
        new BeamColorList { name = "BeamColors", beamColors = hues.Select(h => new DetPhysics.BeamColors { color = Color.HSVToRGB(h, 1f, 1f) }).ToArray() };
    }

    /// <summary>As BepInEx does: the plugin is added to a GameObject, and Unity wakes it.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// The local user makes a lobby, the other players join, and the game's SteamManager sees them
    /// as connections: member i picked color i, team i and abilities i, i + 1, i + 2.
    /// </summary>
    public static SteamManager JoinLobby(int players)
    {
        var manager = new GameObject("SteamManager").AddComponent<SteamManager>();
        Lobby lobby = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        manager.currentLobby = lobby;
        manager.connectedPlayers.Clear();
        for (int i = 1; i < players; i++)
        {
            lobby.AddMember(SteamClient.SteamId + (ulong)i);
            manager.connectedPlayers.Add(new SteamConnection
            {
                id = SteamClient.SteamId + (ulong)i, steamName = "member " + i, lobby_color = i, lobby_team = (byte)i,
                lobby_ability1 = (byte)i, lobby_ability2 = (byte)(i + 1), lobby_ability3 = (byte)(i + 2)
            });
        }
        return manager;
    }
}
