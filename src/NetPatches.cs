using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Color = UnityEngine.Color;

namespace EightPlayers
{
    /// <summary>
    /// Patches that make the online flow work with up to 8 players.
    ///
    /// Start data and abilities for player ids 5 to 8 are carried by ExtStart.
    /// Acks from those players carry a flag bit so they can be told apart.
    /// </summary>

    [HarmonyPatch]
    static class NetPatches
    {
        static float nextLimitCheck;
        const string VersionKey = "EightPlayers";

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.Update))]
        static void SteamManager_Update(SteamManager __instance)
        {
            // Update runs every frame, so the limit and version checks run at most once every two
            // seconds of real time. Unscaled time keeps that interval when the game's time scale
            // changes.
            if (Time.unscaledTime < nextLimitCheck) return;
            if (!SteamClient.IsValid) return;
            // The timer is set only once Steam is valid, so the first check runs as soon as the
            // Steam client is up.
            nextLimitCheck = Time.unscaledTime + 2f;

            Plugin.RaiseLobbyLimit(__instance.currentLobby);
            CheckModVersion(__instance);
        }

        /// <summary>
        /// Id of the last lobby that was reported. Moving to another lobby allows one new report;
        /// staying in the same lobby never repeats it.
        /// </summary>
        static ulong warnedLobby;

        /// <summary>
        /// The host stamps its mod version into the lobby data.
        ///
        /// A client in the menus that finds no stamp gets a warning. A client that
        /// finds a different version is told so and leaves the lobby. Each lobby is
        /// reported once.
        /// </summary>
        static void CheckModVersion(SteamManager manager)
        {
            // Steam lobby calls can throw. A failure is only logged, and the check runs again two
            // seconds later.
            try
            {
                Lobby lobby = manager.currentLobby;
                if (!lobby.Id.IsValid) return;

                string lobbyVersion = lobby.GetData(VersionKey);
                bool isHost = lobby.IsOwnedBy(SteamClient.SteamId);

                // The host writes the stamp only when it differs, so the lobby data is not
                // rewritten on every check.
                if (isHost)
                {
                    if (lobbyVersion != Plugin.Version)
                    {
                        lobby.SetData(VersionKey, Plugin.Version);
                    }
                    return;
                }

                if (lobbyVersion == Plugin.Version) return;
                if (warnedLobby == lobby.Id.Value) return;
                // This comes before the lobby is marked, so a mismatch seen during a match is
                // reported later, once the client is back in the menus.
                if (!GameSession.inMenus) return;
                warnedLobby = lobby.Id.Value;

                // A missing or empty stamp only warns and stays in the lobby. Only a different
                // version makes the client leave.
                if (string.IsNullOrEmpty(lobbyVersion))
                {
                    Plugin.Log.LogWarning(
                        "The lobby host does not seem to have EightPlayers installed. " +
                        "Do not pick teams 5-8 or the new colors in this lobby.");
                }
                else
                {
                    Plugin.Log.LogError(
                        "EightPlayers version mismatch: you have " + Plugin.Version +
                        ", the host has " + lobbyVersion + ". Leaving the lobby.");
                    // The message is set before leaving so the main menu can show why the lobby
                    // was left.
                    ErrorHandlingTextDisconnect.SetMainMenuLogMessage(
                        "EightPlayers version mismatch\n" +
                        "You have " + Plugin.Version + "\n" +
                        "The host has " + lobbyVersion);
                    manager.LeaveLobby();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Mod version check failed: " + e.Message);
            }
        }

        // -------------------------------------------------------------- host

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.HostGame))]
        static void SteamManager_HostGame(SteamManager __instance)
        {
            List<SteamConnection> connections = __instance.connectedPlayers;
            // As a prefix, this fills and sends the extended start data before the game's own
            // HostGame runs.
            ExtStart.FillFromLobby(__instance.nextStartGameSeq, connections);
            // Without valid extended data, nothing is sent and the game's own flow goes on alone.
            if (ExtStart.Valid)
            {
                ExtStart.Broadcast(connections);
                // The host is not in its own connection list, so 7 connections means an 8 player
                // game.
                Plugin.Log.LogInfo("Hosting a " + (connections.Count + 1) + " player game.");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.HostNextLevel))]
        static void SteamManager_HostNextLevel(SteamManager __instance)
        {
            if (!ExtStart.AppliesTo(SteamManager.startParameters)) return;

            List<SteamConnection> connections = __instance.connectedPlayers;
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                // Only ids 5 to 8 travel in ExtStart. Ids 1 to 4 are left to the game's own start
                // packet.
                if (p.Id < ExtStart.FirstExtSlot || p.Id > Plugin.MaxPlayers) continue;
                foreach (SteamConnection c in connections)
                {
                    // A player with no matching connection keeps the abilities already stored for
                    // its id.
                    if (c.id.Value == p.steamId.Value)
                    {
                        ExtStart.Ab1[p.Id] = c.lobby_ability1;
                        ExtStart.Ab2[p.Id] = c.lobby_ability2;
                        ExtStart.Ab3[p.Id] = c.lobby_ability3;
                        break;
                    }
                }
            }
            // Sent even when no entry changed, so clients always get the current table for the
            // next level.
            ExtStart.Broadcast(connections);
        }

        // ------------------------------------------------------------ client

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.ForceLoadNextLevel))]
        static void SteamManager_ForceLoadNextLevel()
        {
            StartRequestPacket req = SteamManager.startParameters;
            if (!ExtStart.AppliesTo(req)) return;
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                int id = p.Id;
                if (id >= ExtStart.FirstExtSlot && id <= Plugin.MaxPlayers)
                {
                    // Runs before the next level loads, so players 5 to 8 get the host's abilities
                    // for it.
                    SteamManager.ChangePlayerAbilites(p, ExtStart.Ab1[id], ExtStart.Ab2[id], ExtStart.Ab3[id], req.nrOfAbilites, SteamManager.instance.abilityIcons);
                }
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamManager), nameof(SteamManager.InitNetworkClient))]
        static bool SteamManager_InitNetworkClient(SteamManager __instance)
        {
            StartRequestPacket req = SteamManager.startParameters;
            if (!ExtStart.AppliesTo(req)) return true;

            int local = ExtStart.LocalPlayerId(req);
            List<Client> clients = new List<Client>();
            foreach (SteamConnection conn in __instance.connectedPlayers)
            {
                int filled = 0;
                for (int id = 1; id <= Plugin.MaxPlayers; id++)
                {
                    // Only the first nrOfPlayers filled slots are matched, the players that
                    // ForceStartGame creates; a filled slot after an empty one still counts. A
                    // connection with no matching id gets no Client.
                    ExtStart.GetSlot(req, id, out ulong steamId, out _, out _, out byte ability1, out _, out _);
                    if (ability1 == 0) continue;
                    if (++filled > req.nrOfPlayers) break;
                    if (conn.id.Value == steamId)
                    {
                        clients.Add(new Client(id, conn));
                        break;
                    }
                }
            }

            __instance.networkClient.Init(clients, local, req.currentLevel, __instance.startFrameBuffer, __instance.checkForDesyncs);
            SteamManager.networkClientHandle = __instance.networkClient;
            // Returning false skips the game's own InitNetworkClient.
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterSelectHandler_online), nameof(CharacterSelectHandler_online.ForceStartGame))]
        static bool CharacterSelectHandler_online_ForceStartGame(PlayerColors pcs)
        {
            // Makes sure the color tables hold enough entries before players are created.
            Palette.ExtendLoadedAssets();

            StartRequestPacket req = SteamManager.startParameters;
            // Replays and starts without extended data keep the game's own handling.
            if (GameLobby.isPlayingAReplay || !ExtStart.AppliesTo(req)) return true;

            if (pcs == null) pcs = CharacterSelectHandler_online.selfRef.playerColors;

            Updater.ReInit();
            // Every peer seeds from the same start request, so all of them start from the same
            // seed.
            Updater.InitSeed(req.seed);

            // Every slot, including ids 5 to 8, is read from the extended start data.
            List<Player> list = new List<Player>();
            int created = 0;
            for (int id = 1; id <= Plugin.MaxPlayers; id++)
            {
                ExtStart.GetSlot(req, id, out ulong steamId, out byte selectedColor, out byte team, out byte ability1, out byte ability2, out byte ability3);
                // A slot whose first ability is 0 is empty.
                if (ability1 == 0) continue;
                // At most nrOfPlayers players are created. Filled slots after that are skipped,
                // lowest ids first kept.
                if (req.nrOfPlayers <= created) continue;
                list.Add(CharacterSelectHandler_online.InitPlayer(id, selectedColor, team, ability1, ability2, ability3, req.nrOfAbilites, pcs));
                created++;
            }

            int localId = ExtStart.LocalPlayerId(req);
            Player local = null;
            foreach (Player p in list)
            {
                // The Steam id is set after InitPlayer, since InitPlayer is not given it.
                p.steamId = ExtStart.SteamIdOf(req, p.Id);
                if (p.Id == localId) local = p;
            }

            // On this path the player list is not replaced, and the game's own method runs.
            if (local == null)
            {
                // Cannot honestly start a game we cannot attach input to.
                Plugin.Log.LogError("Local player is missing from the start request; falling back to the game's own handling.");
                return true;
            }

            local.IsLocalPlayer = true;
            local.inputDevice = CharacterSelectHandler_online.localPlayerInit.inputDevice;
            local.UsesKeyboardAndMouse = CharacterSelectHandler_online.localPlayerInit.usesKeyboardMouse;
            local.CustomKeyBinding = CharacterSelectHandler_online.localPlayerInit.keybindOverride;

            CharacterSelectHandler_online.startButtonAvailable = false;
            // The player list must be in place before the hosted game starts and the level scene
            // loads.
            PlayerHandler.Get().SetPlayerList(list);
            SteamManager.instance.StartHostedGame();
            AudioManager.Get()?.Play("startGame");
            GameSession.Init();
            SceneManager.LoadScene("Level1");
            // The winner triangle is added only once, on top of Level1.
            if (!WinnerTriangleCanvas.HasBeenSpawned)
            {
                SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
            }
            return false;
        }

        // ------------------------------------------------------ rpc and acks

        /// <summary>
        /// Acks from players 5 to 8 carry the flag bit.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Client), nameof(Client.SendAck))]
        static void Client_SendAck(ref byte localPlayerId)
        {
            // The flag marks acks from ids 5 to 8. For example, id 6 is sent as 0x86.
            if (localPlayerId > 4 && localPlayerId <= Plugin.MaxPlayers)
                localPlayerId |= InGameAckFlag;
        }

        /// <summary>
        /// Takes flagged acks from players 5 to 8 and the extended start packet sent
        /// by the lobby owner. Everything else goes to the game's own handling.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamSocket), nameof(SteamSocket.OnMessage))]
        static bool SteamSocket_OnMessage(NetIdentity identity, nint data, int size)
        {
            // Only 6 byte acks and 59 byte extended start packets are examined. Every other size
            // goes straight to the game without being copied.
            switch (size)
            {
                case 6:
                case ExtStart.PacketSize:
                    break;
                default:
                    return true;
            }
            if (!identity.SteamId.IsValid) return true;
            if (SteamManager.instance == null) return true;

            // One shared buffer is overwritten by every examined message. Both sizes fit easily in
            // 2048 bytes.
            Marshal.Copy(data, receiveBuffer, 0, size);
            SteamId from = identity.SteamId;

            if (size == 6)
            {
                // Unflagged acks, which come from players 1 to 4, are left to the game.
                if ((receiveBuffer[0] & InGameAckFlag) == 0) return true;
                byte id = (byte)(receiveBuffer[0] & ~InGameAckFlag);

                Host host = SteamManager.networkClientHandle;
                // The ack is read only if the sender's Steam id is the one registered for that id.
                // A flagged ack is never passed on to the game, whether it is read or dropped.
                if (id > 4 && id <= Plugin.MaxPlayers && host != null && host.hasBeenInitialized && HostExt.HasClient(host, from, id))
                {
                    // The flag is cleared in the buffer, so the host reads the plain id. For
                    // example, 0x86 becomes 6.
                    receiveBuffer[0] = id;
                    host.ReadPacket(receiveBuffer, size);
                }
                return false;
            }

            // Other packets of this size are left to the game.
            if (!ExtStart.IsExtPacket(receiveBuffer, size)) return true;

            Lobby lobby = SteamManager.instance.currentLobby;
            // Only the current owner of the lobby, while still in it, can set the extended start
            // data. Packets from anyone else are dropped.
            if (new Friend(from).IsIn(lobby.Id) && lobby.IsOwnedBy(from))
            {
                ExtStart.Decode(receiveBuffer, from.Value);
            }
            return false;
        }

        static readonly byte[] receiveBuffer = new byte[2048];
        /// <summary>
        /// Player ids up to 8 use only the low four bits, so the top bit cannot clash with an id.
        /// </summary>
        const byte InGameAckFlag = 0x80;

        /// <summary>
        /// Only acks encoded while the host reads a packet carry the flag bit.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Host), nameof(Host.ReadPacket))]
        static void Host_ReadPacketPrefix() => encodingInGameAck = true;

        /// <summary>
        /// A finalizer runs even if ReadPacket throws, so the flag cannot stay set after a failed
        /// read.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Host), nameof(Host.ReadPacket))]
        static void Host_ReadPacketFinalizer() => encodingInGameAck = false;

        static bool encodingInGameAck;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NetworkTools), nameof(NetworkTools.EncodeAckForNetwork))]
        static void NetworkTools_EncodeAckForNetwork(byte[] data)
        {
            // Acks encoded outside Host.ReadPacket keep their plain id.
            if (encodingInGameAck && data[0] > 4 && data[0] <= Plugin.MaxPlayers)
                data[0] |= InGameAckFlag;
        }
    }

    /// <summary>
    /// Colors are created once and shared by every table that is extended.
    /// </summary>
    static class Palette
    {
        /// <summary>
        /// Built from the first table found short. Later tables reuse these entries instead of
        /// picking their own hues.
        /// </summary>
        static List<PlayerColor> createdPlayerColors;
        static List<TeamColor> createdTeamColors;

        /// <summary>
        /// Safe to call repeatedly: tables that already hold enough entries are
        /// left alone, and the created colors are made only once.
        /// </summary>
        public static void ExtendLoadedAssets()
        {
            foreach (TeamColors teams in Resources.FindObjectsOfTypeAll<TeamColors>()) ExtendTeams(teams);
            foreach (PlayerColors colors in Resources.FindObjectsOfTypeAll<PlayerColors>()) ExtendColors(colors);
            // Beams run after player colors, so their target includes the new player colors.
            foreach (BeamColorList beams in Resources.FindObjectsOfTypeAll<BeamColorList>()) ExtendBeamColors(beams);
        }

        /// <summary>
        /// Pads the beam colors with the last entry so there is one for every
        /// player color, and at least 8.
        /// </summary>
        static void ExtendBeamColors(BeamColorList beams)
        {
            if (beams == null || beams.beamColors == null || beams.beamColors.Length == 0) return;

            // The target is at least 8, even if every player color table is shorter.
            int target = Plugin.MaxPlayers;
            foreach (PlayerColors colors in Resources.FindObjectsOfTypeAll<PlayerColors>())
            {
                if (colors != null && colors.playerColors != null) target = Mathf.Max(target, colors.playerColors.Length);
            }

            int count = beams.beamColors.Length;
            if (count >= target) return;

            List<DetPhysics.BeamColors> list = new List<DetPhysics.BeamColors>(beams.beamColors);
            while (list.Count < target) list.Add(beams.beamColors[count - 1]);
            beams.beamColors = list.ToArray();
            Plugin.Log.LogInfo("Extended beam colors '" + beams.name + "' from " + count + " to " + target + ".");
        }

        /// <summary>
        /// Adds team colors up to MaxTeams.
        ///
        /// The new colors are the first team's fill, border and saturated colors
        /// given hues that stay apart from the existing teams.
        /// </summary>
        static void ExtendTeams(TeamColors teams)
        {
            if (teams == null || teams.teamColors == null || teams.teamColors.Length == 0) return;
            if (teams.teamColors.Length >= Plugin.MaxTeams) return;

            int existing = teams.teamColors.Length;

            if (createdTeamColors == null)
            {
                List<float> hues = new List<float>();
                foreach (TeamColor t in teams.teamColors) AddHue(hues, t.fill);

                TeamColor template = teams.teamColors[0];
                createdTeamColors = new List<TeamColor>();
                // One hue for each missing team. With 4 existing teams, 4 hues are picked.
                foreach (float hue in PickHues(hues, Plugin.MaxTeams - existing))
                {
                    createdTeamColors.Add(new TeamColor
                    {
                        fill = WithHue(template.fill, hue),
                        border = WithHue(template.border, hue),
                        saturated = WithHue(template.saturated, hue)
                    });
                }
            }

            List<TeamColor> list = new List<TeamColor>(teams.teamColors);
            // Stops at MaxTeams or when the created colors run out.
            for (int i = 0; list.Count < Plugin.MaxTeams && i < createdTeamColors.Count; i++)
            {
                TeamColor c = createdTeamColors[i];
                // A team's index is its position in the table.
                c.team = list.Count;
                list.Add(c);
            }
            teams.teamColors = list.ToArray();
            Plugin.Log.LogInfo("Extended team colors '" + teams.name + "' from " + existing + " to " + teams.teamColors.Length + ".");
        }

        /// <summary>
        /// Adds player colors up to MaxPlayers.
        ///
        /// The new materials are copies of the first player's materials with their
        /// hues shifted, so the shading of the originals is kept.
        /// </summary>
        static void ExtendColors(PlayerColors colors)
        {
            if (colors == null || colors.playerColors == null || colors.playerColors.Length == 0) return;
            if (colors.playerColors.Length >= Plugin.MaxPlayers) return;

            int existing = colors.playerColors.Length;

            if (createdPlayerColors == null)
            {
                List<float> hues = new List<float>();
                foreach (PlayerColor p in colors.playerColors)
                {
                    if (p.playerMaterial != null) AddHue(hues, KeyColor(p.playerMaterial));
                }

                PlayerColor template = colors.playerColors[0];
                // The shift moves the template's key hue onto the target, and every other color
                // property turns by the same amount. For example, template hue 0.60 and target
                // 0.78 give a shift of 0.18.
                float templateHue = HueOf(KeyColor(template.playerMaterial));
                createdPlayerColors = new List<PlayerColor>();
                int n = 0;
                foreach (float target in PickHues(hues, Plugin.MaxPlayers - existing))
                {
                    float shift = target - templateHue;
                    PlayerColor c = new PlayerColor
                    {
                        playerMaterial = ShiftedCopy(template.playerMaterial, shift, "EightPlayers_Player_" + n),
                        uiMaterial = ShiftedCopy(template.uiMaterial, shift, "EightPlayers_UI_" + n)
                    };
                    createdPlayerColors.Add(c);
                    n++;
                }
            }

            List<PlayerColor> list = new List<PlayerColor>(colors.playerColors);
            for (int i = 0; list.Count < Plugin.MaxPlayers && i < createdPlayerColors.Count; i++)
            {
                PlayerColor c = createdPlayerColors[i];
                // A color's index is its position in the table.
                c.colorIndex = list.Count;
                list.Add(c);
            }
            colors.playerColors = list.ToArray();
            Plugin.Log.LogInfo("Extended player colors '" + colors.name + "' from " + existing + " to " + colors.playerColors.Length + ".");
        }

        /// <summary>
        /// Greedy max-min: repeatedly take the remaining candidate farthest from
        /// every hue already used.
        /// </summary>
        static IEnumerable<float> PickHues(List<float> existing, int count)
        {
            List<float> taken = new List<float>(existing);
            List<float> remaining = new List<float>(CandidateHues);
            // Stops after count picks or when the 12 candidates run out, so at most 12 new hues
            // come from one call.
            for (int pick = 0; pick < count && remaining.Count > 0; pick++)
            {
                int best = 0;
                // Starting below any real distance means the first candidate is always taken as a
                // start.
                float bestDistance = -1f;
                for (int i = 0; i < remaining.Count; i++)
                {
                    float d = MinHueDistance(remaining[i], taken);
                    // A candidate must beat the best so far by more than 0.0001. Near ties
                    // therefore keep the earlier entry of CandidateHues, which makes the pick
                    // repeatable.
                    if (d > bestDistance + 0.0001f)
                    {
                        bestDistance = d;
                        best = i;
                    }
                }
                float hue = remaining[best];
                remaining.RemoveAt(best);
                taken.Add(hue);
                yield return hue;
            }
        }

        static float MinHueDistance(float hue, List<float> others)
        {
            // With no other hues, the distance is 1. Any real circular distance is at most 0.5.
            float min = 1f;
            foreach (float o in others)
            {
                float d = Mathf.Abs(hue - o);
                // Hue is circular. For 0.95 and 0.05 the raw gap is 0.9, so the distance is 0.1.
                d = Mathf.Min(d, 1f - d);
                if (d < min) min = d;
            }
            return min;
        }

        /// <summary>Greys and near blacks carry no usable team hue.</summary>
        static void AddHue(List<float> hues, Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s > 0.15f && v > 0.1f) hues.Add(h);
        }

        static float HueOf(Color c)
        {
            Color.RGBToHSV(c, out float h, out _, out _);
            return h;
        }

        /// <summary>
        /// The material's main tint, or white if it has none of the known color
        /// properties.
        /// </summary>
        static Color KeyColor(Material m)
        {
            if (m == null) return Color.white;
            // The first property found wins, in this order.
            if (m.HasProperty("_MainColor")) return m.GetColor("_MainColor");
            if (m.HasProperty("_ShadowColor")) return m.GetColor("_ShadowColor");
            if (m.HasProperty("_Color")) return m.color;
            return Color.white;
        }

        static Color WithHue(Color c, float hue)
        {
            Color.RGBToHSV(c, out _, out float s, out float v);
            // Unlike ShiftHue, this sets an absolute hue. Saturation, value and alpha come from
            // the original color.
            Color result = Color.HSVToRGB(hue, s, v);
            result.a = c.a;
            return result;
        }

        /// <summary>
        /// Rotates an existing color's hue, keeping its saturation and value.
        ///
        /// Greys stay grey. A hue has no meaning for a color without saturation,
        /// so reassigning one would only change its brightness.
        /// </summary>
        static Color ShiftHue(Color c, float shift)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            if (s < 0.05f) return c;
            // The hue wraps. For example, 0.90 shifted by 0.18 gives 0.08.
            h = Mathf.Repeat(h + shift, 1f);
            // With hdr set to true, values above 1 from HDR colors are not clamped.
            Color result = Color.HSVToRGB(h, s, v, true);
            result.a = c.a;
            return result;
        }

        /// <summary>
        /// Clones a material and shifts every color property it carries.
        /// Other properties are left alone.
        /// </summary>
        static Material ShiftedCopy(Material source, float shift, string name)
        {
            if (source == null) return null;

            Material copy = new Material(source);
            copy.name = name;
            // The copies are cached and handed out again, so they must survive scene loads and
            // unused asset unloading.
            Object.DontDestroyOnLoad(copy);
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Shader shader = copy.shader;
            int properties = shader.GetPropertyCount();
            for (int p = 0; p < properties; p++)
            {
                // Only color properties are shifted. Textures, floats and vectors keep the
                // source's values.
                if (shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                string prop = shader.GetPropertyName(p);
                copy.SetColor(prop, ShiftHue(copy.GetColor(prop), shift));
            }
            return copy;
        }

        /// <summary>
        /// Hues the new colors are picked from.
        ///
        /// The greedy pick may take them in any order, but the result is fixed for a
        /// given set of existing hues.
        /// </summary>
        static readonly float[] CandidateHues =
        {
            0.78f,  // violet
            0.50f,  // cyan
            0.92f,  // rose
            0.08f,  // amber
            0.36f,  // mint
            0.62f,  // azure
            0.16f,  // gold
            0.00f,  // scarlet
            0.85f,  // magenta
            0.44f,  // green teal
            0.70f,  // indigo
            0.27f,  // chartreuse
        };
    }
}
