using System;
using System.Collections.Generic;
using System.Linq;
using EightPlayers;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The rules the jobs rest on, where a fault could hide.</summary>
public class RuleTests
{
    [Fact]
    public void StartPacketSlots()
    {
        // Five players fill slot 5 only; connections past the sixth get no slot
        Game.Start();
        SteamManager manager = Program.JoinLobby(5);
        manager.HostGame();
        Assert.True(ExtStart.Valid);
        Assert.Equal(new ulong[] { Program.HostId + 4, 0, 0, 0 }, ExtStart.Ids.Skip(5));
        Program.JoinLobby(10).HostGame();
        Assert.Equal(Enumerable.Range(4, 4).Select(i => Program.HostId + (ulong)i), ExtStart.Ids.Skip(5));

        // The extension counts only for its own start request
        StartRequestPacket request = SteamManager.startParameters;
        request.seqNum++;
        Assert.False(ExtStart.AppliesTo(request));

        // nrOfPlayers bounds who is made and who gets a Client, lowest ids first
        manager = Program.JoinLobby(8);
        manager.HostGame();
        SteamManager.startParameters.nrOfPlayers = 6;
        CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors);
        Assert.Equal(Enumerable.Range(1, 6), PlayerHandler.Get().PlayerList().Select(p => p.Id));
        manager.InitNetworkClient();
        Assert.Equal(Enumerable.Range(2, 5), SteamManager.networkClientHandle.clients.Select(c => c.PlayerId));
        // A filled slot after an empty one is still made and still gets its Client
        SteamManager.startParameters.p4_ability1 = 0;
        CharacterSelectHandler_online.ForceStartGame(Game.VanillaColors);
        Assert.Equal(new[] { 1, 2, 3, 5, 6, 7 }, PlayerHandler.Get().PlayerList().Select(p => p.Id));
        manager.InitNetworkClient();
        Assert.Equal(new[] { 2, 3, 5, 6, 7 }, SteamManager.networkClientHandle.clients.Select(c => c.PlayerId));
    }

    [Fact]
    public void HuePicking()
    {
        Game.Start();
        // Farthest from every hue taken, earlier candidates first on a tie: the vanilla hues are
        // 0, 0.6, 0.33 and 0.14
        float[] picked = { 0.78f, 0.44f, 0.92f, 0.70f };
        TeamColor[] teams = Resources.FindObjectsOfTypeAll<TeamColors>()[0].teamColors;
        PlayerColor[] players = Game.VanillaColors.playerColors;
        for (int i = 0; i < 4; i++)
        {
            Assert.Equal(picked[i], HSV(teams[4 + i].border)[0], 3);
            // Every color property of the first player's materials turns by the same amount,
            // keeping saturation and value
            Material player = players[4 + i].playerMaterial;
            Assert.Equal(new[] { picked[i], 0.9f, 0.4f }, HSV(player.GetColor("_ShadowColor")), new Near());
            Assert.Equal(new[] { picked[i], 0.6f, 1f }, HSV(players[4 + i].uiMaterial.color), new Near());
            Assert.NotSame(players[0].playerMaterial, player);
        }
        Assert.Equal(new[] { 0, 0.8f, 0.9f }, HSV(players[0].playerMaterial.GetColor("_MainColor")), new Near());
    }

    static float[] HSV(Color c)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        return new[] { h, s, v };
    }

    class Near : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 0.001f;
        public int GetHashCode(float f) => 0;
    }

    [Fact]
    public void FrameBuilding()
    {
        Host host = Game.SyncedHost();
        host.AdaptiveInputDelayBuffer = true;
        host.targetDelayBufferSize = Host.delayBufferSize;
        try
        {
            // Frames wait for the client with the fewest inputs: player 2 sends one of two
            foreach (Client c in host.clients)
            {
                // The first input asks for a buffer of 5; the second's sequence number, a multiple
                // of 32, adopts it
                Game.Input(host, c.PlayerId, 31, 5, 0);
                if (c.PlayerId != 2) Game.Input(host, c.PlayerId, 32, 0, 0);
            }
            Time.deltaTime = 4f * GameTime.FixedTimeStep;
            host.Update();
            Assert.Equal(1, host.UpdatesPlacedInDelayBuffer);
            Assert.Equal(4, Updater.SimulationTicks);

            Game.Input(host, 2, 32, 0, 0);
            host.Update();
            Assert.Equal(5, host.targetDelayBufferSize);
            // Growing by one broadcasts twice: two frames played, three packets sent
            Assert.Equal(4, Host.delayBufferSize);
            Assert.Equal(5, Updater.SimulationTicks);
            Assert.Equal(6u, host.inputPacketsSent);
        }
        finally
        {
            Host.delayBufferSize = 3;
        }
    }

    [Fact]
    public void LobbyDisconnect()
    {
        Host host = Game.SyncedHost();
        SteamManager.instance.connectedPlayers.RemoveAt(6);
        GameLobby.isOnlineGame = true;
        try
        {
            SceneManager.LoadScene("CharacterSelect");
            GameSession.inMenus = false;
            host.Update();
            Assert.Empty(host.clients);
            Assert.Equal(8, Host.disconnectedPlayerId);
            Assert.True(GameSession.inMenus);
        }
        finally
        {
            GameLobby.isOnlineGame = false;
        }
    }

    [Fact]
    public void AckFlag()
    {
        Host host = Game.Peer(3, out List<SteamConnection> peers, 2, 6);
        List<Client> clients = host.clients;

        // Ids 1-4 are never flagged, and neither is an ack encoded outside ReadPacket, even after
        // a ReadPacket that failed
        clients[1].SendAck(3, 0);
        Assert.Equal(3, peers[1].connection.Sent.Dequeue()[0]);
        Assert.ThrowsAny<Exception>(() => host.ReadPacket(new byte[] { 2, 0 }, 2));
        host.localPlayerId = 6;
        var ack = new byte[6];
        NetworkTools.EncodeAckForNetwork(6, 0, ack);
        Assert.Equal(6, ack[0]);

        // Only ids 5-8 are read flagged; unflagged acks, and other sizes, go to the game
        Game.Hand(peers[0].id, new byte[] { 0x82, 0, 0, 0, 0, 0 });
        Assert.False(clients[0].HasReceivedSyncAck);
        Game.Hand(peers[0].id, new byte[] { 2, 0, 0, 0, 0, 0 });
        Assert.True(clients[0].HasReceivedSyncAck);
        Game.Hand(peers[1].id, new byte[] { 6, 0, 0, 0, 0, 0, 0, 0 });
        Assert.Equal(1u, clients[1].InputPacketsReceived);

        // A 59-byte packet that is not the extension goes to the game too
        var other = new byte[59];
        other[0] = 6;
        Game.Hand(Program.HostId, other);
        Assert.Equal(2u, clients[1].InputPacketsReceived);
    }

    [Fact]
    public void SpawnsTooCloseToSplit()
    {
        Game.Start();
        var template = new GameObject("Session").AddComponent<GameSessionHandler>();
        template.teamSpawns = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f) };
        Vector2[] spawns = UnityEngine.Object.Instantiate(template, null).teamSpawns;
        for (int i = 0; i < spawns.Length; i++)
            for (int j = i + 1; j < spawns.Length; j++) Assert.True(Vector2.Distance(spawns[i], spawns[j]) >= 1f);
    }

    [Fact]
    public void LobbySlideDistance()
    {
        Game.Start();
        // Hidden below the row: the slide holds each box at -600 and brings it up to 0
        CharacterSelectHandler_online handler = Game.WakeLobby(-600f, box =>
        {
            var slide = box.gameObject.AddComponent<AnimateInOutUI>();
            slide.originalHeights = new[] { 0f };
            slide.animatedTransforms = new[] { (RectTransform)box.transform };
            slide.startHeight = -600f;
            slide.endHeight = 0f;
        });

        float scale = handler.networkPlayerBoxes[0].transform.parent.localScale.x;
        Assert.True(scale < 1f);
        foreach (CSBox_online box in handler.networkPlayerBoxes)
        {
            AnimateInOutUI slide = box.GetComponents<AnimateInOutUI>()[0];
            Assert.Equal(-600f, slide.startHeight * scale, 2);
            Assert.Equal(slide.startHeight, ((RectTransform)box.transform).anchoredPosition.y, 2);
            // Laid out from its rest height, 0, which the scaled row keeps
            Assert.Equal(0f, ((RectTransform)box.transform.parent).anchoredPosition.y, 2);
        }
    }
}
