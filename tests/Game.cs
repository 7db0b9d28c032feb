using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EightPlayers;
using Steamworks;
using UnityEngine;
using Xunit;

// The plugin is loaded once, and the game's state is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game as the tests play it: started once, as the example starts it.</summary>
static class Game
{
    public static readonly Plugin Plugin;
    /// <summary>What was logged while the plugin loaded.</summary>
    public static readonly string BootLog;

    static Game()
    {
        Plugin plugin = null;
        BootLog = Capture(() =>
        {
            Program.LayOutVanillaTables();
            SteamClient.IsValid = true;
            SteamClient.SteamId = Program.HostId;
            plugin = Program.LoadPlugin();
        });
        Plugin = plugin;
    }

    /// <summary>Back to the host's seat in the menus, two seconds or more after any earlier check.</summary>
    public static void Start()
    {
        SteamClient.SteamId = Program.HostId;
        GameSession.inMenus = true;
        Time.unscaledTime += 10f;
    }

    public static PlayerColors VanillaColors => Resources.FindObjectsOfTypeAll<PlayerColors>()[0];

    /// <summary>
    /// The host of an 8 player game, synced with every client: the delay buffer's three empty
    /// frames are played.
    /// </summary>
    public static Host SyncedHost()
    {
        Start();
        SteamManager manager = Program.JoinLobby(8);
        manager.HostGame();
        CharacterSelectHandler_online.ForceStartGame(VanillaColors);
        manager.InitNetworkClient();
        Host host = SteamManager.networkClientHandle;
        foreach (Client c in host.clients) host.ReadPacket(new byte[] { (byte)c.PlayerId, 0, 0, 0, 0, 0 }, 6);
        Updater.ReInit();
        Time.deltaTime = 3.5f * GameTime.FixedTimeStep;
        host.Update();
        return host;
    }

    /// <summary>A peer in a lobby of 8 whose clients are the first members, with the given ids.</summary>
    public static Host Peer(int localPlayerId, out List<SteamConnection> peers, params int[] clientIds)
    {
        Start();
        List<SteamConnection> members = Program.JoinLobby(8).connectedPlayers;
        var host = new Host();
        host.Init(clientIds.Select((id, i) => new Client(id, members[i])).ToList(), localPlayerId, 0, 3, true);
        SteamManager.networkClientHandle = host;
        peers = members;
        return host;
    }

    /// <summary>
    /// The online lobby wakes with its three remote boxes, 250 wide, at x = 0, -300 and 300 and
    /// the given height, each dressed as the test needs.
    /// </summary>
    public static CharacterSelectHandler_online WakeLobby(float y, Action<CSBox_online> dress)
    {
        Transform row = new GameObject("Row", typeof(RectTransform)).transform;
        var boxes = new List<CSBox_online>();
        foreach (float x in new[] { 0f, -300f, 300f })
        {
            var rect = (RectTransform)new GameObject("Box", typeof(RectTransform)).transform;
            rect.SetParent(row, false);
            rect.localPosition = new Vector3(x, y, 0f);
            rect.sizeDelta = new Vector2(250f, 400f);
            boxes.Add(rect.gameObject.AddComponent<CSBox_online>());
            dress(boxes[boxes.Count - 1]);
        }
        var template = new GameObject("CharacterSelect").AddComponent<CharacterSelectHandler_online>();
        template.networkPlayerBoxes = boxes.ToArray();
        return UnityEngine.Object.Instantiate(template, null);
    }

    /// <summary>An input packet from a client: its id, sequence number, delay buffer size and input.</summary>
    public static void Input(Host host, int playerId, uint seqNumber, byte delayBufferSize, byte input)
    {
        byte[] seq = BitConverter.GetBytes(seqNumber);
        host.ReadPacket(new byte[] { (byte)playerId, seq[0], seq[1], seq[2], seq[3], delayBufferSize, input, 0 }, 8);
    }

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Steam hands a message from a peer to the game's socket.</summary>
    public static void Hand(SteamId from, byte[] message)
    {
        IntPtr data = Marshal.AllocHGlobal(message.Length);
        Marshal.Copy(message, 0, data, message.Length);
        try { new SteamSocket().OnMessage(from, data, message.Length); }
        finally { Marshal.FreeHGlobal(data); }
    }
}
