// Stand-in for the game's own assembly (Assembly-CSharp), which can't be had here: the members the
// plugin calls and patches, with the parameter names its patches bind, and plain bodies that do
// the game's part the jobs rest on. Not shipped with the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Fills a StartRequestPacket in HostGame with the local picks in slot 1 and the first three
/// connections in slots 2-4. The packet is kept in the static SteamManager.startParameters, and
/// each of its fields goes, widened to 8 bytes, to every connection. ForceStartGame turns slots 1-4
/// into Players, cut to nrOfPlayers, and InitNetworkClient gives each connection whose id fills a
/// slot a Client numbered by that slot, then sets networkClientHandle. SteamSocket.OnMessage hands
/// incoming bytes to that handle and drops them while it is null; there a 6-byte packet marks a
/// sync ack, and any other is queued as input and acked. HostGame must therefore run before both of
/// the others.
/// </summary>
public static class Constants
{
    public static int MAX_PLAYERS = 4;
}

public struct StartRequestPacket
{
    public ushort seqNum;
    public uint seed;
    public byte currentLevel, nrOfPlayers, nrOfAbilites;
    public ulong p1_id, p2_id, p3_id, p4_id;
    public byte p1_color, p1_team, p1_ability1, p1_ability2, p1_ability3;
    public byte p2_color, p2_team, p2_ability1, p2_ability2, p2_ability3;
    public byte p3_color, p3_team, p3_ability1, p3_ability2, p3_ability3;
    public byte p4_color, p4_team, p4_ability1, p4_ability2, p4_ability3;
}

/// <summary>A lobby member seen from this peer, with what it picked in the lobby.</summary>
public class SteamConnection
{
    public SteamId id;
    public string steamName;
    public int lobby_color;
    public byte lobby_team, lobby_ability1, lobby_ability2, lobby_ability3;
    public Connection connection = new Connection();
}

/// <summary>The local player's input and lobby picks.</summary>
public class PlayerInit
{
    public object inputDevice, keybindOverride;
    public bool usesKeyboardMouse;
    public byte color, team, ability1 = 1, ability2, ability3;
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static StartRequestPacket startParameters;
    public static Host networkClientHandle;

    public Lobby currentLobby;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public ushort nextStartGameSeq;
    public Host networkClient = new Host();
    public int startFrameBuffer = 3;
    public bool checkForDesyncs = true;
    public object abilityIcons;

    void Awake() { instance = this; }

    public void Update() { }

    /// <summary>Player 1 is the host, players 2-4 the first three connections.</summary>
    public void HostGame()
    {
        PlayerInit me = CharacterSelectHandler_online.localPlayerInit;
        var p = new StartRequestPacket
        {
            seqNum = nextStartGameSeq++, seed = (uint)new System.Random().Next(), nrOfAbilites = 3,
            nrOfPlayers = (byte)(connectedPlayers.Count + 1)
        };
        SetSlot(ref p, 1, SteamClient.SteamId, me.color, me.team, me.ability1, me.ability2, me.ability3);
        for (int i = 0; i < 3 && i < connectedPlayers.Count; i++)
        {
            SteamConnection c = connectedPlayers[i];
            SetSlot(ref p, i + 2, c.id, c.lobby_color, c.lobby_team, c.lobby_ability1, c.lobby_ability2, c.lobby_ability3);
        }
        startParameters = p;
        SendStartPacket();
    }

    public void HostNextLevel() => SendStartPacket();

    public void ForceLoadNextLevel() { }

    /// <summary>A Client for each connection in slots 1-4.</summary>
    public void InitNetworkClient()
    {
        StartRequestPacket p = startParameters;
        ulong[] ids = { p.p1_id, p.p2_id, p.p3_id, p.p4_id };
        var clients = new List<Client>();
        foreach (SteamConnection c in connectedPlayers)
        {
            int slot = Array.IndexOf(ids, c.id.Value);
            if (slot >= 0) clients.Add(new Client(slot + 1, c));
        }
        networkClient.Init(clients, Array.IndexOf(ids, SteamClient.SteamId.Value) + 1, p.currentLevel, startFrameBuffer, checkForDesyncs);
        networkClientHandle = networkClient;
    }

    public void LeaveLobby()
    {
        currentLobby.Leave();
        currentLobby = default;
    }

    public void StartHostedGame() { }

    public static void ChangePlayerAbilites(Player player, byte ability1, byte ability2, byte ability3, byte nrOfAbilities, object abilityIcons)
    {
        player.Abilities = new[] { ability1, ability2, ability3 };
    }

    public static void ForceBacktoAbilitySelect() { }

    static void SetSlot(ref StartRequestPacket p, int id, ulong steamId, int color, byte team, byte a1, byte a2, byte a3)
    {
        object boxed = p;
        var values = new (string, object)[] { ("id", steamId), ("color", (byte)color), ("team", team), ("ability1", a1), ("ability2", a2), ("ability3", a3) };
        foreach (var (field, value) in values) typeof(StartRequestPacket).GetField("p" + id + "_" + field).SetValue(boxed, value);
        p = (StartRequestPacket)boxed;
    }

    /// <summary>Each field of the start request, as 8 bytes, to every connection.</summary>
    void SendStartPacket()
    {
        var bytes = new MemoryStream();
        foreach (FieldInfo f in typeof(StartRequestPacket).GetFields()) bytes.Write(BitConverter.GetBytes(Convert.ToUInt64(f.GetValue(startParameters))), 0, 8);
        foreach (SteamConnection c in connectedPlayers) c.connection.SendMessage(bytes.ToArray());
    }
}

public class Player
{
    public int Id, Color, Team;
    public byte[] Abilities;
    public SteamId steamId;
    public bool IsLocalPlayer, UsesKeyboardAndMouse;
    public object inputDevice, CustomKeyBinding;
    public InputPacket networkInput;

    public void OverrideInputWithNetworkInput(InputPacket input) { networkInput = input; }
}

public class PlayerHandler
{
    static readonly PlayerHandler handler = new PlayerHandler();
    List<Player> players = new List<Player>();

    public static PlayerHandler Get() => handler;
    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
    public void SetPlayerList(List<Player> list) { players = list; }
}

public struct InputPacket
{
    public uint seqNumber;
    public byte targetDelayBufferSize;
    public ushort input;
}

public static class NetworkTools
{
    /// <summary>An ack is 6 bytes: the acking player's id, then the acked sequence number.</summary>
    public static void EncodeAckForNetwork(byte playerId, uint seqNumber, byte[] data)
    {
        data[0] = playerId;
        BitConverter.GetBytes(seqNumber).CopyTo(data, 1);
    }
}

/// <summary>Receives what peers send; the game's handling of it is Host.ReadPacket.</summary>
public class SteamSocket
{
    public void OnMessage(NetIdentity identity, IntPtr data, int size)
    {
        var bytes = new byte[size];
        System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, size);
        SteamManager.networkClientHandle?.ReadPacket(bytes, size);
    }
}

public class Client
{
    public int PlayerId;
    public SteamId Id;
    public SteamConnection steamConnection;
    public bool HasReceivedSyncAck, HasSentSyncAck, newTimePassed;
    public uint InputPacketsReceived;
    public Queue<InputPacket> inputHistory = new Queue<InputPacket>();
    public float inputReceivedTimeStamp, latestTimePassedReceived, lagEstimateMillis;

    public Client(int id, SteamConnection conn)
    {
        PlayerId = id;
        steamConnection = conn;
        Id = conn.id;
    }

    public void SendAck(byte localPlayerId, uint seqNumber)
    {
        var ack = new byte[6];
        NetworkTools.EncodeAckForNetwork(localPlayerId, seqNumber, ack);
        steamConnection.connection.SendMessage(ack);
    }

    /// <summary>Acks the sync once.</summary>
    public void ProcessNetworkPackets(float time, List<InputPacket> localHistory, bool adaptiveDelay, byte localPlayerId)
    {
        if (HasSentSyncAck) return;
        SendAck(localPlayerId, 0);
        HasSentSyncAck = true;
    }

    public void CheckForDesyncs() { }
}

/// <summary>The lockstep loop of one peer: the local player and a Client for each other player.</summary>
public class Host
{
    public static int delayBufferSize = 3;
    public static string disconnectedPlayerName;
    public static int disconnectedPlayerId;

    public List<Client> clients;
    public int localPlayerId, targetDelayBufferSize, simulationTicksPassed, UpdatesPlacedInDelayBuffer;
    public bool hasBeenInitialized, allClientsSynced, AdaptiveInputDelayBuffer, broadcastChecksums, PlayReplayInEditor;
    public float timeSinceLastBroadcast, timePassed, catchupWindow = 0.1f, timeSpentHalted, lastRebroadcastTime;
    public uint inputPacketsSent;
    public List<float> timePassedDeltas = new List<float>();
    public List<InputPacket> inputHistory = new List<InputPacket>();
    public Queue<InputPacket> sentPacketHistory = new Queue<InputPacket>();

    public void Init(List<Client> clients, int localPlayerId, byte currentLevel, int startFrameBuffer, bool checkForDesyncs)
    {
        this.clients = clients;
        this.localPlayerId = localPlayerId;
        hasBeenInitialized = true;
    }

    // The game's own loop for player ids 1-4 is not stood in for.
    public void Update() { }

    /// <summary>
    /// A 6-byte packet is an ack of the sync; any other is an input packet: the sender's id, the
    /// sequence number, the delay buffer size it asks for and its input. Inputs are acked.
    /// </summary>
    public void ReadPacket(byte[] data, int size)
    {
        Client c = clients?.Find(x => x.PlayerId == data[0]);
        if (c == null) return;
        if (size == 6)
        {
            c.HasReceivedSyncAck = true;
            return;
        }
        var packet = new InputPacket { seqNumber = BitConverter.ToUInt32(data, 1), targetDelayBufferSize = data[5], input = BitConverter.ToUInt16(data, 6) };
        c.inputHistory.Enqueue(packet);
        c.InputPacketsReceived++;
        c.inputReceivedTimeStamp = Time.unscaledTime;
        var ack = new byte[6];
        NetworkTools.EncodeAckForNetwork((byte)localPlayerId, packet.seqNumber, ack);
        c.steamConnection.connection.SendMessage(ack);
    }

    public void BroadcastInputPacket()
    {
        inputPacketsSent++;
        sentPacketHistory.Enqueue(new InputPacket { seqNumber = inputPacketsSent, targetDelayBufferSize = (byte)targetDelayBufferSize });
    }

    public void RebroadcastLastInputPacket() { }
    public float EstimateTimePassedDelta() => timePassedDeltas.Average();
    public void UpdateTimePassed(float delta) { timePassed += delta; }
    public void SendChecksumToPlayer1(int tick) { }
    public void renderDebugText(bool isCatchingUp) { }
}

public static class Updater
{
    public static int SimulationTicks;
    public static bool LoadedALevelThisUpdate;
    public static uint seed;

    public static void ReInit() { SimulationTicks = 0; }
    public static void InitSeed(uint seed) { Updater.seed = seed; }
    public static void TickSimulation(float timeStep) { SimulationTicks++; }
}

public static class GameTime
{
    public static float FixedTimeStep = 1f / 60f;
}

public static class GameSession
{
    public static bool inMenus = true;
    public static void Init() { }
}

public static class GameLobby
{
    public static bool isPlayingAReplay, isOnlineGame;
}

public class SlimeController : MonoBehaviour { }

public class GameSessionHandler : MonoBehaviour
{
    public static Vector2[] playerSpawns_readonly;
    public static bool GameIsPaused;

    public Vector2[] teamSpawns;
    public SlimeController slimePrefab;
    public List<SlimeController> slimes = new List<SlimeController>();

    void Awake() { playerSpawns_readonly = teamSpawns; }

    /// <summary>Each player at its team's spawn, beside the teammates placed before it.</summary>
    void SpawnPlayers()
    {
        int[] playersOnTeam = new int[4];
        foreach (Player p in PlayerHandler.Get().PlayerList())
        {
            Vector2 position = teamSpawns[p.Team] + new Vector2(playersOnTeam[p.Team]++ * 2f, 0f);
            slimes.Add(InstantiateFixed(slimePrefab, position));
        }
    }

    static SlimeController InstantiateFixed(SlimeController prefab, Vector2 position)
    {
        SlimeController slime = Instantiate(prefab, null);
        slime.transform.localPosition = position;
        return slime;
    }

    /// <summary>Back to the menus.</summary>
    public static void LeaveGame(bool disconnected, bool showMessage) { GameSession.inMenus = true; }
    public static void EndGameImmediately() { }
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static CharacterSelectHandler_online selfRef;
    public static PlayerInit localPlayerInit = new PlayerInit();
    public static bool startButtonAvailable;

    public PlayerColors playerColors;
    public CSBox_online[] networkPlayerBoxes;

    void Awake() { selfRef = this; }

    /// <summary>The game's own start: players 1-4 of the start request.</summary>
    public static void ForceStartGame(PlayerColors pcs)
    {
        StartRequestPacket r = SteamManager.startParameters;
        pcs = pcs ?? selfRef.playerColors;
        var list = new List<Player>
        {
            InitPlayer(1, r.p1_color, r.p1_team, r.p1_ability1, r.p1_ability2, r.p1_ability3, r.nrOfAbilites, pcs),
            InitPlayer(2, r.p2_color, r.p2_team, r.p2_ability1, r.p2_ability2, r.p2_ability3, r.nrOfAbilites, pcs),
            InitPlayer(3, r.p3_color, r.p3_team, r.p3_ability1, r.p3_ability2, r.p3_ability3, r.nrOfAbilites, pcs),
            InitPlayer(4, r.p4_color, r.p4_team, r.p4_ability1, r.p4_ability2, r.p4_ability3, r.nrOfAbilites, pcs),
        };
        PlayerHandler.Get().SetPlayerList(list.Take(r.nrOfPlayers).ToList());
        SteamManager.instance.StartHostedGame();
        SceneManager.LoadScene("Level1");
    }

    /// <summary>The color indexes the table, so a color the table lacks fails.</summary>
    public static Player InitPlayer(int id, byte color, byte team, byte ability1, byte ability2, byte ability3, byte nrOfAbilities, PlayerColors pcs)
    {
        return new Player { Id = id, Color = pcs.playerColors[color].colorIndex, Team = team, Abilities = new[] { ability1, ability2, ability3 } };
    }
}

public class CSBox_online : MonoBehaviour
{
    public bool isVisible;
    public SteamConnection connectedPlayer;
}

public class AnimateInOutUI : MonoBehaviour
{
    public float[] originalHeights;
    public RectTransform[] animatedTransforms;
    public float startHeight, endHeight;
    public bool horizontalInstead;
}

/// <summary>No sound here: there is no audio manager.</summary>
public class AudioManager
{
    public static AudioManager Get() => null;
    public void Play(string name) { }
}

public static class WinnerTriangleCanvas
{
    public static bool HasBeenSpawned;
}

public static class ErrorHandlingTextDisconnect
{
    /// <summary>Shown on the main menu.</summary>
    public static string mainMenuLogMessage;
    public static void SetMainMenuLogMessage(string message) { mainMenuLogMessage = message; }
}

public class PlayerColors : ScriptableObject { public PlayerColor[] playerColors; }
public class PlayerColor { public Material playerMaterial, uiMaterial; public int colorIndex; }
public class TeamColors : ScriptableObject { public TeamColor[] teamColors; }
public class TeamColor { public Color fill, border, saturated; public int team; }
public class BeamColorList : ScriptableObject { public DetPhysics.BeamColors[] beamColors; }

public static class DetPhysics
{
    public struct BeamColors { public Color color; }
}
