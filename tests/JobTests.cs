/*
 * Each test resets the harness with Game.Start, builds a lobby through Program.JoinLobby, and
 * checks one behavior of the loaded plugin: the patch set, the lobby size and version checks, the
 * widened color tables, the 59-byte start packet for players 5 to 8 on host and client, acks,
 * lockstep, spawns and the lobby layout. State is static and shared across steps.
 * SteamClient.SteamId decides which peer the code believes it is, Time.unscaledTime and
 * Time.deltaTime drive its timers, and GameSession.inMenus switches between menu and match
 * behavior. The start packet is 7 bytes of head and then four 13-byte slots, one per player 5 to
 * 8, each holding an 8-byte Steam id, a color, a team and three abilities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EightPlayers;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>One test for each of the plugin's jobs, each through the plugin as BepInEx loads it.</summary>
public class JobTests
{
    /// <summary>The host starts an 8 player game; this peer then takes member's seat and gets the packets.</summary>
    static SteamManager StartAsClient(int member)
    {
        Game.Start();
        SteamManager manager = Program.JoinLobby(8);
        manager.HostGame();
        // Member m takes Steam id HostId + m, which is the id of connection m - 1, listed in the
        // packet as player m + 1; member 6 is connection 5 and player 7, the local id asserted
        // later.
        SteamClient.SteamId = Program.HostId + (ulong)member;
        // The host's 59-byte packet for that connection is handed back to this peer as if it came
        // from the host, and that is what fills ExtStart.
        Game.Hand(Program.HostId, manager.connectedPlayers[member - 1].connection.Sent.First(p => p.Length == 59));
        return manager;
    }

    static float Hue(Color c)
    {
        // The hue comes back in [0, 1), with red at both ends of the range.
        Color.RGBToHSV(c, out float h, out _, out _);
        return h;
    }

    static void AssertHuesApart(IEnumerable<float> hues)
    {
        var list = hues.ToList();
        // Hue wraps, so the distance is taken the shorter way round: 0.98 and 0.02 are 0.04 apart,
        // not 0.96, and that pair would fail the 0.05 bound.
        for (int i = 0; i < list.Count; i++)
            for (int j = i + 1; j < list.Count; j++)
                Assert.True(Math.Min(Math.Abs(list[i] - list[j]), 1 - Math.Abs(list[i] - list[j])) > 0.05f, list[i] + " and " + list[j]);
    }

    [Fact]
    public void Load()
    {
        Game.Start();
        Assert.Equal(8, Constants.MAX_PLAYERS);
        Assert.Contains("[Info:EightPlayers] EightPlayers 1.2.0 loaded", Game.BootLog);
        // The names are sorted ordinally and compared as a whole, so adding, dropping or renaming
        // any patched method fails here.
        Assert.Equal(new[]
        {
            "CharacterSelectHandler_online.Awake", "CharacterSelectHandler_online.ForceStartGame", "Client.SendAck",
            "GameSessionHandler.Awake", "GameSessionHandler.SpawnPlayers", "Host.Init", "Host.ReadPacket", "Host.Update",
            "NetworkTools.EncodeAckForNetwork", "SteamManager.ForceLoadNextLevel", "SteamManager.HostGame",
            "SteamManager.HostNextLevel", "SteamManager.InitNetworkClient", "SteamManager.Update", "SteamSocket.OnMessage",
        }, Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal));
        // All three color tables already hold eight entries straight after load, before any lobby
        // exists.
        Assert.Equal(8, Resources.FindObjectsOfTypeAll<TeamColors>()[0].teamColors.Length);
        Assert.Equal(8, Game.VanillaColors.playerColors.Length);
        Assert.Equal(8, Resources.FindObjectsOfTypeAll<BeamColorList>()[0].beamColors.Length);
    }

    [Fact]
    public void LobbyLimit()
    {
        Game.Start();
        SteamManager manager = Program.JoinLobby(8);
        Lobby lobby = manager.currentLobby;
        Assert.Equal(8, lobby.MaxMembers);

        // The host puts a lowered limit back on its first Update, with no time passed.
        lobby.MaxMembers = 4;
        manager.Update();
        Assert.Equal(8, lobby.MaxMembers);
        lobby.MaxMembers = 4;
        // The next check is not due 1.9 s after the last one, so the second lowering survives; 0.1
        // s more makes 2 s, and the limit returns to 8.
        Time.unscaledTime += 1.9f;
        manager.Update();
        Assert.Equal(4, lobby.MaxMembers);
        Time.unscaledTime += 0.1f;
        manager.Update();
        Assert.Equal(8, lobby.MaxMembers);

        // As member 1 this process is no longer the host, so the lowered limit stays even after 2
        // s.
        SteamClient.SteamId = Program.HostId + 1;
        lobby.MaxMembers = 4;
        Time.unscaledTime += 2f;
        manager.Update();
        Assert.Equal(4, lobby.MaxMembers);
    }

    [Fact]
    public void VersionStamp()
    {
        Game.Start();
        SteamManager manager = Program.JoinLobby(8);
        // A host's Update writes its plugin version into the lobby data under the key
        // "EightPlayers".
        manager.Update();
        Assert.Equal("1.2.0", manager.currentLobby.GetData("EightPlayers"));

        // A host without the stamp: warned once, and the client stays
        manager = Program.JoinLobby(8);
        // Member 3 sits in a lobby whose data has no stamp; two checks 2 s apart log the warning
        // only once, and the client keeps its lobby.
        SteamClient.SteamId = Program.HostId + 3;
        string log = Game.Capture(() =>
        {
            for (int check = 0; check < 2; check++)
            {
                Time.unscaledTime += 2f;
                manager.Update();
            }
        });
        Assert.Single(log.Split('\n'), line => line.StartsWith("[Warning:EightPlayers] The lobby host does not seem"));
        Assert.True(manager.currentLobby.Id.IsValid);

        // A host with another version: in a match the check waits, in the menus the client leaves
        Game.Start();
        manager = Program.JoinLobby(8);
        Lobby lobby = manager.currentLobby;
        // The stamp now names a version that differs from the client's.
        lobby.SetData("EightPlayers", "1.1.0");
        SteamClient.SteamId = Program.HostId + 3;
        // In a match the mismatch leaves the client in the lobby. Back in the menus and 2 s later,
        // the next check logs the error, sets the main menu disconnect text and leaves.
        GameSession.inMenus = false;
        manager.Update();
        Assert.True(new Friend(SteamClient.SteamId).IsIn(lobby.Id));
        GameSession.inMenus = true;
        Time.unscaledTime += 2f;
        log = Game.Capture(manager.Update);
        Assert.Contains("[Error:EightPlayers] EightPlayers version mismatch: you have 1.2.0, the host has 1.1.0.", log);
        Assert.Equal("EightPlayers version mismatch\nYou have 1.2.0\nThe host has 1.1.0", ErrorHandlingTextDisconnect.mainMenuLogMessage);
        Assert.False(new Friend(SteamClient.SteamId).IsIn(lobby.Id));
    }

    [Fact]
    public void Colors()
    {
        Game.Start();
        Program.LayOutVanillaTables();
        TeamColors teams = Resources.FindObjectsOfTypeAll<TeamColors>().Last();
        PlayerColors colors = Resources.FindObjectsOfTypeAll<PlayerColors>().Last();
        BeamColorList beams = Resources.FindObjectsOfTypeAll<BeamColorList>().Last();
        // This team table already has eight entries, so it must be left alone: its array has to be
        // the same object afterwards.
        var full = new TeamColors { teamColors = Enumerable.Range(0, 8).Select(i => new TeamColor()).ToArray() };
        TeamColor[] fullTable = full.teamColors;

        SceneManager.LoadScene("MainMenu");

        // After the main menu loads, teams and player colors are numbered 0 to 7 in order, and the
        // beam list has eight entries.
        Assert.Equal(Enumerable.Range(0, 8), teams.teamColors.Select(t => t.team));
        Assert.Equal(Enumerable.Range(0, 8), colors.playerColors.Select(c => c.colorIndex));
        Assert.Equal(8, beams.beamColors.Length);
        Assert.Same(fullTable, full.teamColors);
        AssertHuesApart(teams.teamColors.Select(t => Hue(t.fill)));
        AssertHuesApart(colors.playerColors.Select(c => Hue(c.playerMaterial.GetColor("_MainColor"))));
    }

    [Fact]
    public void HostStart()
    {
        Game.Start();
        SteamManager manager = Program.JoinLobby(8);
        string log = Game.Capture(manager.HostGame);

        Assert.Contains("[Info:EightPlayers] Hosting a 8 player game.", log);
        foreach (SteamConnection c in manager.connectedPlayers)
        {
            // Every connection, players 2 to 8, gets exactly one 59-byte packet, and it is
            // recognized as the extended start packet.
            byte[] packet = Assert.Single(c.connection.Sent, p => p.Length == 59);
            Assert.True(ExtStart.IsExtPacket(packet, packet.Length));
            // Players 5-8 are connections 3-6, their Steam ids most significant byte first
            for (int slot = 0; slot < 4; slot++)
                Assert.Equal(manager.connectedPlayers[3 + slot].id.Value, BitConverter.ToUInt64(packet.Skip(7 + 13 * slot).Take(8).Reverse().ToArray(), 0));
        }

        manager = Program.JoinLobby(4);
        manager.HostGame();
        // With four players every connection gets just one packet, so nothing is sent beside the
        // game's own start.
        Assert.All(manager.connectedPlayers, c => Assert.Single(c.connection.Sent));
    }

    [Fact]
    public void HostNextLevel()
    {
        Game.Start();
        SteamManager manager = Program.JoinLobby(8);
        manager.HostGame();
        CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors);

        // The 42 set on connection 4 has to come out at byte 7 + 13 + 10 = 30 of the newest start
        // packet sent to connection 0.
        manager.connectedPlayers[4].lobby_ability1 = 42;
        manager.HostNextLevel();

        // Player 6 is the second slot: its first ability follows its id, color and team
        Assert.Equal(42, manager.connectedPlayers[0].connection.Sent.Last(p => p.Length == 59)[7 + 13 + 10]);
    }

    [Fact]
    public void ClientReceive()
    {
        SteamManager manager = StartAsClient(6);
        byte[] packet = manager.connectedPlayers[5].connection.Sent.First(p => p.Length == 59);

        Assert.True(ExtStart.Valid);
        for (int id = 5; id <= 8; id++)
        {
            Assert.Equal(Program.HostId + (ulong)id - 1, ExtStart.Ids[id]);
            // Player n arrives with color n - 1, team n - 1 and abilities n - 1, n and n + 1; for
            // player 6 that is 5, 5, 5, 6, 7.
            Assert.Equal(new[] { id - 1, id - 1, id - 1, id, id + 1 }, new[] { ExtStart.Colors[id], ExtStart.Teams[id], ExtStart.Ab1[id], ExtStart.Ab2[id], ExtStart.Ab3[id] }.Select(b => (int)b));
        }

        ExtStart.Clear();
        // The same packet sent by HostId + 2 instead of the host is not taken, so ExtStart stays
        // cleared.
        Game.Hand(Program.HostId + 2, packet);
        Assert.False(ExtStart.Valid);
    }

    [Fact]
    public void ClientStart()
    {
        StartAsClient(6);
        var loaded = new List<string>();
        Action<Scene, LoadSceneMode> onLoad = (scene, mode) => loaded.Add(scene.name);
        SceneManager.sceneLoaded += onLoad;
        // This flag is cleared first, since the scenes asserted below include the winner triangle.
        WinnerTriangleCanvas.HasBeenSpawned = false;
        CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors);
        SceneManager.sceneLoaded -= onLoad;

        List<Player> players = PlayerHandler.Get().PlayerList();
        // There are eight players with ids 1 to 8. The host, player 1, is skipped in the
        // per-player checks.
        Assert.Equal(Enumerable.Range(1, 8), players.Select(p => p.Id));
        foreach (Player p in players.Skip(1))
        {
            Assert.Equal(new[] { p.Id - 1, p.Id - 1 }, new[] { p.Color, p.Team });
            Assert.Equal(new[] { p.Id - 1, p.Id, p.Id + 1 }, p.Abilities.Select(a => (int)a));
        }
        // Player n's Steam id is HostId + n - 1, the same rule the start packet used.
        Assert.Equal(players.Select(p => Program.HostId + (ulong)p.Id - 1), players.Select(p => p.steamId.Value));
        Assert.Equal(new[] { 7 }, players.Where(p => p.IsLocalPlayer).Select(p => p.Id));
        Assert.Equal(new[] { "Level1", "winnerTriangle" }, loaded);

        // Not in the start request: the game's own start
        SteamClient.SteamId = 5;
        // Steam id 5 matches no slot, so the plugin logs an error, and the game's own start builds
        // just four players.
        string log = Game.Capture(() => CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors));
        Assert.Contains("[Error:EightPlayers] Local player is missing", log);
        Assert.Equal(4, PlayerHandler.Get().PlayerList().Count);
    }

    [Fact]
    public void ClientNetwork()
    {
        SteamManager manager = StartAsClient(6);
        // This peer sees the host where the host sees it
        manager.connectedPlayers[5] = new SteamConnection { id = Program.HostId };
        // InitNetworkClient builds the Host that both networkClientHandle and networkClient point
        // to.
        manager.InitNetworkClient();

        Host host = SteamManager.networkClientHandle;
        Assert.Same(manager.networkClient, host);
        Assert.Equal(7, host.localPlayerId);
        // Connection i is player i + 2, except connection 5, which now holds the host and so is
        // player 1. That gives the order 2, 3, 4, 5, 6, 1, 8.
        Assert.Equal(new[] { 2, 3, 4, 5, 6, 1, 8 }, host.clients.Select(c => c.PlayerId));
        Assert.Equal(manager.connectedPlayers.Select(c => c.id.Value), host.clients.Select(c => c.Id.Value));
    }

    [Fact]
    public void ClientNextLevel()
    {
        SteamManager manager = StartAsClient(6);
        CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors);
        byte[] packet = manager.connectedPlayers[5].connection.Sent.First(p => p.Length == 59);
        // Byte 10 of each slot is its first ability. Setting it to 40 to 43 for players 5 to 8
        // gives 35 + id.
        for (int slot = 0; slot < 4; slot++) packet[7 + 13 * slot + 10] = (byte)(40 + slot);
        Game.Hand(Program.HostId, packet);

        // The next level applies the new first abilities, while the second and third abilities
        // stay at id and id + 1.
        manager.ForceLoadNextLevel();

        for (int id = 5; id <= 8; id++) Assert.Equal(new[] { 35 + id, id, id + 1 }, PlayerHandler.Get().GetPlayer(id).Abilities.Select(a => (int)a));
    }

    [Fact]
    public void Acks()
    {
        Host host = Game.Peer(6, out List<SteamConnection> peers, 1, 7);
        List<Client> clients = host.clients;

        clients[0].SendAck(6, 0);
        Assert.Equal(0x86, peers[0].connection.Sent.Dequeue()[0]);
        // Reading an 8-byte packet that starts with 1, 5 makes the host answer the first peer with
        // a 6-byte ack carrying 5 in byte 1.
        host.ReadPacket(new byte[] { 1, 5, 0, 0, 0, 0, 0, 0 }, 8);
        Assert.Equal(new byte[] { 0x86, 5, 0, 0, 0, 0 }, peers[0].connection.Sent.Dequeue());

        // A sync ack counts only for the client whose peer sent it. The one from peers[0] leaves
        // clients[1] unset, and the one from peers[1] sets it.
        Game.Hand(peers[0].id, new byte[] { 0x87, 0, 0, 0, 0, 0 });
        Assert.False(clients[1].HasReceivedSyncAck);
        Game.Hand(peers[1].id, new byte[] { 0x87, 0, 0, 0, 0, 0 });
        Assert.True(clients[1].HasReceivedSyncAck);
    }

    [Fact]
    public void Lockstep()
    {
        Host host = Game.SyncedHost();
        Assert.Equal(3, Updater.SimulationTicks);

        // Three inputs from every client make three frames
        for (uint n = 1; n <= 3; n++)
            foreach (Client c in host.clients) Game.Input(host, c.PlayerId, n, 0, (byte)(c.PlayerId * 10 + n));
        // A delta of three fixed steps lets one Update run three ticks, taking the count from 3 to
        // 6, one frame per input.
        Time.deltaTime = 3f * GameTime.FixedTimeStep;
        host.Update();
        Assert.Equal(6, Updater.SimulationTicks);
        foreach (Player p in PlayerHandler.Get().PlayerList().Skip(1)) Assert.Equal(p.Id * 10 + 3, p.networkInput.input);
        Assert.Equal(3u, PlayerHandler.Get().GetPlayer(1).networkInput.seqNumber);

        // Out of frames, and the clients silent for over 10 s: the game ends
        GameSession.inMenus = false;
        // After 10.5 s with no frames left, the 10 s limit is passed: the host returns to the
        // menus and records player 2, the first client, as disconnected.
        Time.unscaledTime += 10.5f;
        host.Update();
        Assert.True(GameSession.inMenus);
        Assert.Equal(2, Host.disconnectedPlayerId);

        // Ids 1-4 only: the game's own loop
        SteamManager manager = Program.JoinLobby(4);
        manager.HostGame();
        manager.InitNetworkClient();
        SteamManager.networkClientHandle.Update();
        Assert.All(SteamManager.networkClientHandle.clients, c => Assert.False(c.HasSentSyncAck));
    }

    [Fact]
    public void Spawns()
    {
        Game.Start();
        Assert.DoesNotContain("SpawnPlayers:", Game.BootLog);
        var template = new GameObject("Session").AddComponent<GameSessionHandler>();
        template.teamSpawns = new[] { new Vector2(-30f, 0f), new Vector2(-10f, 5f), new Vector2(10f, 5f), new Vector2(30f, 0f) };
        template.slimePrefab = new GameObject("Slime").AddComponent<SlimeController>();

        // Instantiating runs Awake, which grows the spawns to eight. The first four are kept as
        // they were, and all eight positions are distinct.
        GameSessionHandler handler = UnityEngine.Object.Instantiate(template, null);
        Assert.Equal(8, handler.teamSpawns.Length);
        Assert.Equal(template.teamSpawns, handler.teamSpawns.Take(4));
        Assert.Equal(8, handler.teamSpawns.Distinct().Count());

        MethodInfo spawnPlayers = typeof(GameSessionHandler).GetMethod("SpawnPlayers", BindingFlags.Instance | BindingFlags.NonPublic);
        // There are eight players, one per team from 0 to 7, so each slime should stand on its own
        // team's spawn, in order.
        PlayerHandler.Get().SetPlayerList(Enumerable.Range(0, 8).Select(team => new Player { Id = team + 1, Team = team }).ToList());
        spawnPlayers.Invoke(handler, null);
        Assert.Equal(handler.teamSpawns, handler.slimes.Select(s => (Vector2)s.transform.localPosition));

        // Teams 0 and 1 share a spawn: the second player stands beside the first
        handler.slimes.Clear();
        handler.teamSpawns[1] = handler.teamSpawns[0];
        spawnPlayers.Invoke(handler, null);
        Assert.Equal(8, handler.slimes.Select(s => (Vector2)s.transform.localPosition).Distinct().Count());
    }

    /// <summary>A box in use: shown, with its player.</summary>
    static void DressTaken(CSBox_online box)
    {
        // A box that is visible and has a connection counts as in use.
        box.isVisible = true;
        box.connectedPlayer = new SteamConnection();
    }

    [Fact]
    public void LobbyRow()
    {
        Game.Start();
        CharacterSelectHandler_online handler = Game.WakeLobby(-50f, DressTaken);
        // (3.4 × 300 + 250) / (6 × 300 + 250) = 1270 / 2050 ≈ 0.6195 is the scale every wrapper
        // must carry.
        float scale = (3.4f * 300f + 250f) / (6f * 300f + 250f);
        Assert.Equal(7, handler.networkPlayerBoxes.Length);
        // There are seven boxes, and those after the third stay hidden and have no player.
        Assert.All(handler.networkPlayerBoxes.Skip(3), box => Assert.False(box.isVisible || box.connectedPlayer != null));
        // Where each box shows: its wrapper's translation plus its own position, scaled
        List<float> shown = handler.networkPlayerBoxes.Select(b =>
        {
            var box = (RectTransform)b.transform;
            var wrapper = (RectTransform)box.parent;
            Assert.Equal(scale, wrapper.localScale.x, 4);
            return wrapper.anchoredPosition.x + scale * box.localPosition.x;
        }).OrderBy(x => x).ToList();
        // The left edge of the first box stays, at -300 - 250 / 2
        for (int i = 0; i < 7; i++) Assert.Equal(-425f + (i * 300f + 125f) * scale, shown[i], 2);

        int made = Resources.FindObjectsOfTypeAll<CSBox_online>().Length;
        UnityEngine.Object.Instantiate(handler, null);
        // A copy of the handler must not add boxes: the count of CSBox_online objects stays the
        // same.
        Assert.Equal(made, Resources.FindObjectsOfTypeAll<CSBox_online>().Length);

        string file = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Once the config is reloaded, BoxScaleOverride in the plugin's config file sets every
        // wrapper's scale to 0.5 in place of the computed one.
        File.WriteAllText(file, "[Lobby UI]\nBoxScaleOverride = 0.5\n");
        Game.Plugin.Config.Reload();
        try
        {
            handler = Game.WakeLobby(-50f, DressTaken);
            Assert.All(handler.networkPlayerBoxes, box => Assert.Equal(0.5f, box.transform.parent.localScale.x));
        }
        finally
        {
            // The file is removed and the config reloaded even when an assertion fails, so later
            // tests see the default scale.
            File.Delete(file);
            Game.Plugin.Config.Reload();
        }
    }

}
