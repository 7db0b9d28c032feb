/*
 * Lets sessions run with up to eight players and teams. GameSessionHandler.Awake gains spawn
 * points for missing teams. SpawnPlayers is rewritten to size its per-team counter to MaxTeams and
 * to pass each spawn position through SpawnPlanner, which keeps players apart. HostExt swaps
 * Host.Update for a loop whose input frames hold one slot per player id 1 to 8, but only when a
 * player id above 4 is present; its frame queue lives in static fields reset on Host.Init.
 * LobbyLayout clones the online lobby's remote player boxes up to seven and scales the row to fit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EightPlayers
{
    // Gameplay-critical patches only; the lobby row is handled by LobbyLayout
    [HarmonyPatch]
    internal static class GameplayPatches
    {
        // Extends the scene's team spawns to eight teams once the session handler wakes
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameSessionHandler), "Awake")]
        private static void GameSessionHandler_Awake(GameSessionHandler __instance)
        {
            // Runs before the length check, so assets are extended even when no spawn needs
            // adding.
            Palette.ExtendLoadedAssets();

            // Nothing to extend from when there are no spawns, and nothing to add once there are
            // MaxTeams or more.
            if (__instance.teamSpawns == null || __instance.teamSpawns.Length == 0
                || __instance.teamSpawns.Length >= Plugin.MaxTeams)
                return;

            __instance.teamSpawns = SpawnPlanner.ExtendTeamSpawns(__instance);
            // The static copy is pointed at the same extended array so both views agree.
            GameSessionHandler.playerSpawns_readonly = __instance.teamSpawns;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
        private static void GameSessionHandler_SpawnPlayersPrefix(GameSessionHandler __instance)
        {
            // Safety net in case assets loaded after Awake ran
            Palette.ExtendLoadedAssets();
            // Clearing the taken places keeps an earlier round's players from pushing this round's
            // players aside.
            SpawnPlanner.Prepare(__instance);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
        private static void GameSessionHandler_SpawnPlayersFinalizer()
        {
            // As a finalizer this runs even when SpawnPlayers throws, so taken never carries over.
            SpawnPlanner.Finish();
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
        private static IEnumerable<CodeInstruction> GameSessionHandler_SpawnPlayers(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var nextPosition = AccessTools.Method(typeof(SpawnPlanner), nameof(SpawnPlanner.NextPosition));

            bool teamCountsPatched = false;
            bool spawnCallPatched = false;

            for (int i = 0; i < code.Count; i++)
            {
                // Widen the per-team counter array (new int[4]) to eight teams
                if (i + 1 < code.Count
                    && code[i].opcode == OpCodes.Ldc_I4_4
                    && code[i + 1].opcode == OpCodes.Newarr
                    && code[i + 1].operand as System.Type == typeof(int))
                {
                    // Every matching `ldc.i4.4; newarr int` pair is rewritten, not just the first;
                    // MoveLabelsFrom keeps branches that targeted the old constant pointing at its
                    // replacement.
                    code[i] = new CodeInstruction(OpCodes.Ldc_I4, Plugin.MaxTeams)
                        .MoveLabelsFrom(code[i]);
                    teamCountsPatched = true;
                    continue;
                }

                // Let SpawnPlanner place each player right before the slime is instantiated
                if (!spawnCallPatched && code[i].opcode == OpCodes.Call
                    && code[i].operand is MethodInfo method
                    && method.Name == "InstantiateFixed"
                    && method.ReturnType == typeof(SlimeController))
                {
                    // NextPosition takes one Vector2 off the stack and pushes one back, so it
                    // replaces the value on top just before the InstantiateFixed call. The i++
                    // steps past that call, and the flag limits the edit to its first occurrence.
                    code.Insert(i, new CodeInstruction(OpCodes.Call, nextPosition));
                    spawnCallPatched = true;
                    i++;
                }
            }

            // Only warnings: the partly patched code is still returned.
            if (!teamCountsPatched)
                Plugin.Log.LogWarning("SpawnPlayers: team counter array not found, teams 5-8 may fail to spawn.");
            if (!spawnCallPatched)
                Plugin.Log.LogWarning("SpawnPlayers: player spawn call not found, players may spawn on top of each other.");

            return code;
        }
    }

    /// <summary>
    /// Spawn places for teams 5-8, and a place of its own for each player that SpawnPlayers
    /// places. Every peer in lockstep computes the same places, so nothing here is random or
    /// ordered by hashing or time.
    /// </summary>
    internal static class SpawnPlanner
    {
        // Players closer than this stand on the same place; it is also the step to the next place
        private const float Spacing = 2f;

        // Places taken in the current SpawnPlayers round
        private static readonly List<Vector2> taken = new List<Vector2>();

        /// <summary>
        /// The existing spawns first and unchanged, then one for each missing team, each halving
        /// the widest gap between neighbouring spawns from left to right.
        /// </summary>
        public static Vector2[] ExtendTeamSpawns(GameSessionHandler handler)
        {
            // The original spawns keep their order and values; new ones are appended after them.
            var spawns = new List<Vector2>(handler.teamSpawns);
            while (spawns.Count < Plugin.MaxTeams)
            {
                // A sorted copy is used only to find gaps. It sorts by x, then y, with no
                // randomness, so every peer picks the same spawns.
                var row = new List<Vector2>(spawns);
                row.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));

                int widest = 0;
                float widestGap = 0f;
                // Strict > keeps the leftmost gap on ties. e.g. x = -10, 0, 10, 20 gains -5, then
                // 5, then 15, then -7.5, since each gap of 5 or more is split.
                for (int i = 0; i + 1 < row.Count; i++)
                {
                    float gap = Vector2.Distance(row[i], row[i + 1]);
                    if (gap > widestGap)
                    {
                        widestGap = gap;
                        widest = i;
                    }
                }

                // Spawns too close to split get a place right of the rightmost one
                spawns.Add(widestGap < 2f * Spacing
                    ? row[row.Count - 1] + new Vector2(Spacing, 0f)
                    : (row[widest] + row[widest + 1]) * 0.5f);
            }
            // e.g. a single spawn at (0,0) has no gap, so it gets (2,0), then (4,0), since a gap
            // of 2 is below 4.
            return spawns.ToArray();
        }

        /// <summary>
        /// The handler is not used; only the round's taken list is reset.
        /// </summary>
        public static void Prepare(GameSessionHandler handler) => taken.Clear();

        public static void Finish() => taken.Clear();

        /// <summary>
        /// The position given, unless a player of this round already stands there; else the
        /// nearest free place beside it, right before left.
        /// </summary>
        public static Vector2 NextPosition(Vector2 position)
        {
            // Integer division gives offsets (step + 1) / 2 spacings: step 1 → +2, step 2 → -2,
            // step 3 → +4. Only x moves, and the loop ends at the first place at least Spacing
            // from every taken one.
            Vector2 free = position;
            // Steps 1, 2, 3, 4 try +1, -1, +2, -2 spacings from the position
            for (int step = 1; taken.Exists(p => Vector2.Distance(p, free) < Spacing); step++)
                free = position + new Vector2((step + 1) / 2 * (step % 2 == 1 ? Spacing : -Spacing), 0f);
            // Recorded so later players in this round avoid it.
            taken.Add(free);
            return free;
        }
    }

    // Lockstep with up to 8 entries per input frame.
    // The base game Update loop runs unchanged unless a player id above 4 is present
    [HarmonyPatch]
    internal static class HostExt
    {
        /// <summary>
        /// Recomputed on every Host.Init; while false, Host.Update runs unchanged.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Frames ready to simulate, each indexed by player id; ProcessNetworkPackets fills it and
        /// each tick in Update takes one.
        /// </summary>
        private static readonly Queue<InputPacket[]> inputBuffer = new Queue<InputPacket[]>();
        /// <summary>
        /// The last simulated frame, read for the players' requested delay buffer sizes.
        /// </summary>
        private static InputPacket[] previousFrame = NewFrame();

        // Index 0 is unused
        private static InputPacket[] NewFrame() { return new InputPacket[9]; }

        // This frame's time, at most eight fixed steps: Update adds it and WaitForInputs takes it back
        private static float CappedFrameTime() => UnityEngine.Mathf.Min(UnityEngine.Time.deltaTime, 8f * (float)GameTime.FixedTimeStep);

        /// <summary>
        /// True only when one client matches both the player id and the Steam id; false when the
        /// client list is null.
        /// </summary>
        public static bool HasClient(Host host, Steamworks.SteamId steamId, int playerId)
        {
            var clients = host.clients;
            if (clients == null) return false;

            for (int i = 0; i < clients.Count; i++)
            {
                if (clients[i].PlayerId == playerId && clients[i].Id.Value == steamId.Value) return true;
            }

            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Host), "Init")]
        private static void Host_Init(Host __instance, List<Client> clients, int localPlayerId)
        {
            // Reset per session so frames from an earlier game are never simulated.
            inputBuffer.Clear();
            previousFrame = NewFrame();

            // Any player id above 4, local or remote, switches to the wider loop.
            bool needed = localPlayerId > 4;
            if (clients != null)
            {
                foreach (var client in clients) needed |= client.PlayerId > 4;
            }

            // Logged only when the choice changes.
            if (needed != Active)
                Plugin.Log.LogInfo(needed ? "Using 8-player lockstep loop." : "Using vanilla lockstep loop.");

            Active = needed;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Host), nameof(Host.Update))]
        private static bool Host_Update(Host __instance)
        {
            // Replays stay on the vanilla loop
            if (!Active || __instance.PlayReplayInEditor || GameLobby.isPlayingAReplay)
                return true;

            Update(__instance);
            return false;
        }

        // Host.Update with input frames of eight player slots
        private static void Update(Host h)
        {
            var clients = h.clients;

            if (clients != null && clients.Count > 0)
            {
                // Walks backwards so RemoveAt does not skip the next client.
                for (int i = clients.Count - 1; i >= 0; i--)
                {
                    bool found = false;
                    foreach (var connected in SteamManager.instance.connectedPlayers)
                    {
                        // A client counts as present when its Steam id is still in SteamManager's
                        // connected list.
                        if (connected.id.Value == clients[i].Id.Value) found = true;
                    }

                    if (!found)
                    {
                        Host.disconnectedPlayerName = clients[i].steamConnection.steamName;
                        Host.disconnectedPlayerId = clients[i].PlayerId;

                        // A disconnect during the lobby shuts the session down
                        // rather than removing the player
                        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex < 6 && GameLobby.isOnlineGame)
                        {
                            clients.Clear();
                            UnityEngine.Debug.Log("A client was disconnected, abandoning lobby");
                            GameSessionHandler.LeaveGame(true, false);
                            return;
                        }

                        // Outside that case the client is dropped and play goes on.
                        clients.RemoveAt(i);
                    }
                }

                if (clients.Count == 0)
                {
                    GameSessionHandler.LeaveGame(false, false);
                    return;
                }
            }

            // The disconnect check above runs even before the host is initialised.
            if (!h.hasBeenInitialized) return;

            ProcessNetworkPackets(h);

            if (!h.allClientsSynced)
            {
                // Until every client has synced, the input packet is rebroadcast, at most once per
                // 1/60 s of accumulated frame time.
                if (h.timeSinceLastBroadcast > 1f / 60f)
                {
                    h.BroadcastInputPacket();
                    h.timeSinceLastBroadcast = 0f;
                }

                h.timeSinceLastBroadcast += UnityEngine.Time.deltaTime;
                return;
            }

            // The while loop below turns this time into whole fixed steps.
            h.timePassed += CappedFrameTime();

            bool overrideTimeStamp = false;

            int localTeam = PlayerHandler.Get().GetPlayer(h.localPlayerId).Team;

            // Once no other team remains, go back to ability select
            {
                // Only remote clients are compared with the local team; when none is on another
                // team, or none has a player, ability select is forced on every frame.
                bool enemyPresent = false;
                for (int i = 0; i < clients.Count; i++)
                {
                    var player = PlayerHandler.Get().GetPlayer(clients[i].PlayerId);
                    if (player != null && player.Team != localTeam) enemyPresent = true;
                }

                if (!enemyPresent) SteamManager.ForceBacktoAbilitySelect();
            }

            // Time sync follows host 1's clock
            if (h.localPlayerId != 1 && clients.Count != 0)
            {
                // Falls back to the first client when none has player id 1.
                Client host1 = clients[0];
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].PlayerId == 1)
                    {
                        host1 = clients[i];
                        break;
                    }
                }

                if (host1.newTimePassed)
                {
                    // Host 1's clock plus the estimated lag, e.g. 10.0 s received with 50 ms lag
                    // gives 10.05 s; the value returned by EstimateTimePassedDelta, not this raw
                    // delta, decides whether to adjust.
                    float beginningTimePassed = host1.latestTimePassedReceived + host1.lagEstimateMillis * 0.001f;
                    host1.newTimePassed = false;

                    float delta = beginningTimePassed - h.timePassed;
                    h.timePassedDeltas.Add(delta);
                    delta = h.EstimateTimePassedDelta();

                    // Adjusts only when the estimate lies outside the catch-up window in either
                    // direction; overrideTimeStamp is passed to the debug text.
                    if (delta > h.catchupWindow || delta < -h.catchupWindow)
                    {
                        h.UpdateTimePassed(delta);
                        overrideTimeStamp = true;
                    }
                }
            }

            // One tick per whole fixed step that timePassed is ahead of the ticks done; e.g. 3.5
            // steps ahead runs three ticks and carries half a step.
            while (h.timePassed - Updater.SimulationTicks * (double)GameTime.FixedTimeStep >= (double)GameTime.FixedTimeStep)
            {
                if (inputBuffer.Count == 0)
                {
                    // With no frame ready, the loop halts and this frame's added time is given
                    // back.
                    WaitForInputs(h, clients, overrideTimeStamp);
                    return;
                }

                h.timeSpentHalted = 0f;

                InputPacket[] frame = inputBuffer.Dequeue();

                // Adapt the delay buffer to the largest size any player asked for
                if (h.AdaptiveInputDelayBuffer)
                {
                    // Sizes come from the previous frame and the sequence number from this one;
                    // slots of absent players carry default values.
                    uint highestSeqNumber = 0;
                    int configuredSize = 0;

                    for (int i = 1; i <= Plugin.MaxPlayers; i++)
                    {
                        if (frame[i].seqNumber > highestSeqNumber) highestSeqNumber = frame[i].seqNumber;
                        if (previousFrame[i].targetDelayBufferSize > configuredSize)
                            configuredSize = previousFrame[i].targetDelayBufferSize;
                    }

                    // The target changes only on frames whose highest sequence number is a
                    // multiple of 32, e.g. 64 but not 65; a size of 0 leaves it unchanged.
                    if ((highestSeqNumber & 31u) == 0u && configuredSize > 0)
                        h.targetDelayBufferSize = configuredSize;

                    // Each tick uses one buffered frame, so two broadcasts raise the lead by one,
                    // none lowers it by one, and one holds it.
                    if (h.targetDelayBufferSize > Host.delayBufferSize)
                    {
                        Host.delayBufferSize++;
                        h.BroadcastInputPacket();
                        h.BroadcastInputPacket();
                    }
                    else if (h.targetDelayBufferSize < Host.delayBufferSize)
                    {
                        Host.delayBufferSize--;
                    }
                    else
                    {
                        h.BroadcastInputPacket();
                    }
                }
                else
                {
                    h.BroadcastInputPacket();
                }

                // WaitForInputs times its rebroadcasts from this moment.
                h.lastRebroadcastTime = UnityEngine.Time.unscaledTime;

                for (int i = 1; i <= Plugin.MaxPlayers; i++)
                {
                    var player = PlayerHandler.Get().GetPlayer(i);
                    // Slots with no player are skipped by the null check.
                    player?.OverrideInputWithNetworkInput(frame[i]);
                }

                previousFrame = frame;

                // On an exception the tick counter is still advanced before the game ends.
                try
                {
                    Updater.TickSimulation(GameTime.FixedTimeStep);
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogError("Exception caught in simulation. loading next level as recovery: e = " + e);
                    h.simulationTicksPassed++;
                    GameSessionHandler.EndGameImmediately();
                    return;
                }

                h.simulationTicksPassed++;

                // Checksums go to player 1 only when enabled and the game is not paused.
                if (h.broadcastChecksums && !GameSessionHandler.GameIsPaused)
                    h.SendChecksumToPlayer1(h.simulationTicksPassed);

                // A level load ends this update's ticking; leftover time stays in timePassed for
                // the next update.
                if (Updater.LoadedALevelThisUpdate)
                {
                    Updater.LoadedALevelThisUpdate = false;
                    break;
                }
            }

            if (clients.Count > 0) h.renderDebugText(overrideTimeStamp);
        }

        private static void WaitForInputs(Host h, List<Client> clients, bool isCatchingUp)
        {
            if (h.allClientsSynced && clients.Count > 0)
            {
                h.timeSpentHalted += UnityEngine.Time.deltaTime;

                float timeSinceLastRebroadcast = UnityEngine.Time.unscaledTime - h.lastRebroadcastTime;

                // Finds the client whose last input is oldest; ties keep the earlier index.
                int silentestIndex = 0;
                for (int i = 0; i < clients.Count; i++)
                {
                    if (clients[i].inputReceivedTimeStamp < clients[silentestIndex].inputReceivedTimeStamp) silentestIndex = i;
                }

                float silence = UnityEngine.Time.unscaledTime - clients[silentestIndex].inputReceivedTimeStamp;

                // Over 10 s of silence leaves the game. Over 0.53333 s, the last input is
                // rebroadcast at most every 15/60 = 0.25 s; otherwise every 1/62 s, about 16 ms.
                if (silence > 10f)
                {
                    UnityEngine.Debug.LogError("Disconnecting player " + clients[silentestIndex].PlayerId);
                    Host.disconnectedPlayerName = clients[silentestIndex].steamConnection.steamName;
                    Host.disconnectedPlayerId = clients[silentestIndex].PlayerId;
                    GameSessionHandler.LeaveGame(true, false);
                    return;
                }
                else if (silence > 0.53333f)
                {
                    if (timeSinceLastRebroadcast >= 15 / 60f)
                    {
                        h.RebroadcastLastInputPacket();
                        h.lastRebroadcastTime = UnityEngine.Time.unscaledTime;
                    }
                }
                else if (timeSinceLastRebroadcast >= 1 / 62f)
                {
                    h.RebroadcastLastInputPacket();
                    h.lastRebroadcastTime = UnityEngine.Time.unscaledTime;
                }
            }

            if (clients.Count > 0) h.renderDebugText(isCatchingUp);

            // Takes this frame's time back, as capped when it was added, so that halting does not
            // bank simulation time to burn through later.
            h.timePassed -= CappedFrameTime();
        }

        private static void ProcessNetworkPackets(Host h)
        {
            var clients = h.clients;

            // Every client must have both sent and received a sync ack; with no clients this stays
            // true.
            bool allSynced = true;
            for (int i = 0; i < clients.Count; i++)
            {
                clients[i].ProcessNetworkPackets(UnityEngine.Time.unscaledTime, h.inputHistory, h.AdaptiveInputDelayBuffer, (byte)h.localPlayerId);
                allSynced &= clients[i].HasReceivedSyncAck;
                allSynced &= clients[i].HasSentSyncAck;
            }

            if (allSynced && !h.allClientsSynced)
            {
                h.allClientsSynced = true;
                // On first sync, delayBufferSize empty frames are queued, so the first ticks can
                // run while real inputs are still arriving.
                for (int i = 0; i < Host.delayBufferSize; i++) inputBuffer.Enqueue(NewFrame());
            }

            if (!h.allClientsSynced) return;

            // The smallest count among packets received from each client and packets sent locally,
            // e.g. 12, 10 and 11 give 10; with 8 already placed, two frames are built.
            uint inputUpdatesThisTick = uint.MaxValue;
            for (int i = 0; i < clients.Count; i++)
            {
                if (clients[i].InputPacketsReceived < inputUpdatesThisTick) inputUpdatesThisTick = clients[i].InputPacketsReceived;
            }
            if (h.inputPacketsSent < inputUpdatesThisTick) inputUpdatesThisTick = h.inputPacketsSent;

            // When the count is at or below the number already placed, the loop does not run.
            int updatesToBuffer = (int)inputUpdatesThisTick - h.UpdatesPlacedInDelayBuffer;
            for (int updateIndex = 0; updateIndex < updatesToBuffer; updateIndex++)
            {
                var unified = NewFrame();

                for (int clientIndex = 0; clientIndex < clients.Count; clientIndex++)
                {
                    // One packet is taken from every client per frame so the queues stay aligned;
                    // packets for ids outside 1 to MaxPlayers are dropped after dequeuing.
                    InputPacket packet = clients[clientIndex].inputHistory.Dequeue();
                    int slot = clients[clientIndex].PlayerId;
                    if (slot >= 1 && slot <= Plugin.MaxPlayers) unified[slot] = packet;
                }

                InputPacket own = h.sentPacketHistory.Dequeue();
                if (h.localPlayerId >= 1 && h.localPlayerId <= Plugin.MaxPlayers) unified[h.localPlayerId] = own;

                inputBuffer.Enqueue(unified);
                h.UpdatesPlacedInDelayBuffer++;
            }

            try
            {
                // Only player 1 checks for desyncs; a desync exception ends the game.
                if (h.localPlayerId == 1)
                {
                    for (int i = 0; i < clients.Count; i++) clients[i].CheckForDesyncs();
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("Desync occured, ending game " + e);
                GameSessionHandler.EndGameImmediately();
            }
        }
    }

    /// <summary>
    /// Widens the online lobby's row of remote player boxes to seven, cloning the
    /// existing boxes and scaling the row so that it still fits on screen.
    /// </summary>
    [HarmonyPatch]
    internal static class LobbyLayout
    {
        // Name of the scaled container each box is placed in
        private const string WrapperName = "EightPlayers_Wrapper";

        // Width, in vanilla box steps, that the automatic scale fits the row into
        private const float FreeSteps = 3.4f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterSelectHandler_online), "Awake")]
        private static void CharacterSelectHandler_online_Awake(CharacterSelectHandler_online __instance) => Apply(__instance);

        public static void Apply(CharacterSelectHandler_online handler)
        {
            var existing = handler.networkPlayerBoxes;
            // Returns when there are no boxes or already seven or more, so a second Apply clones
            // nothing.
            if (existing == null || existing.Length == 0 || existing.Length >= 7) return;

            // Only boxes sharing the first box's parent are rearranged; others are kept in the
            // array but not moved.
            RectTransform parent = existing[0].transform.parent as RectTransform;
            if (parent == null) return;

            var originalTransforms = new List<RectTransform>();
            foreach (var box in existing)
            {
                if (box.transform.parent == parent) originalTransforms.Add((RectTransform)box.transform);
            }

            var boxes = new List<CSBox_online>(existing);
            var clonedTransforms = new List<RectTransform>();

            // e.g. three existing boxes give clones of boxes 0, 1, 2 and 0, named _EP3 to _EP6.
            for (int variant = 0; boxes.Count < 7; variant++)
            {
                // Cycle through the existing boxes as templates
                CSBox_online source = existing[variant % existing.Length];

                CSBox_online clone = Object.Instantiate(source, source.transform.parent);
                clone.name = source.name + "_EP" + boxes.Count;
                // Clones start hidden and with no connected player.
                clone.isVisible = false;
                clone.connectedPlayer = null;

                // Gives the clone its source's rest heights, so RestPosition finds the same rest
                // place for both.
                CopyAnimationState(source.gameObject, clone.gameObject);

                boxes.Add(clone);
                clonedTransforms.Add((RectTransform)clone.transform);
            }

            // Originals stay first in the array, followed by the clones in creation order.
            handler.networkPlayerBoxes = boxes.ToArray();
            ArrangeRow(parent, originalTransforms, clonedTransforms);

            Plugin.Log.LogInfo($"Lobby now has {boxes.Count} remote player slots.");
        }

        /// <summary>
        /// Lays the original boxes out left to right, followed by the clones, at the
        /// original spacing, and scales the row so that it fits.
        /// </summary>
        private static void ArrangeRow(RectTransform parent, List<RectTransform> original, List<RectTransform> clones)
        {
            // At least two original boxes are needed to measure the step.
            if (original.Count < 2) return;

            var rest = new Dictionary<RectTransform, Vector2>();
            // Rest positions are read before any box is moved into a wrapper.
            foreach (var box in original) rest[box] = RestPosition(box);
            foreach (var box in clones) rest[box] = RestPosition(box);

            var row = new List<RectTransform>(original);
            // Originals are ordered by rest x; clones follow in creation order, to the right.
            row.Sort((a, b) => rest[a].x.CompareTo(rest[b].x));
            row.AddRange(clones);

            float first = rest[row[0]].x;
            // Average spacing between the originals, e.g. x = -300, 0, 300 gives 300.
            float step = (rest[row[original.Count - 1]].x - first) / (original.Count - 1);
            // A step of 1 or less, e.g. stacked boxes, leaves the layout alone.
            if (step <= 1f) return;

            float boxWidth = 0f;
            // Widest original box, counting its own x scale.
            foreach (var box in original) boxWidth = Mathf.Max(boxWidth, box.rect.width * Mathf.Abs(box.localScale.x));

            float scale = Plugin.LobbyBoxScale.Value;
            // A configured value above 0 is used as given. e.g. step 300, width 200 and 7 boxes
            // give (3.4 * 300 + 200) / (6 * 300 + 200) = 0.61, then clamped to 0.3–1.
            if (scale <= 0f) scale = (FreeSteps * step + boxWidth) / ((row.Count - 1) * step + boxWidth);  // fit the row into FreeSteps steps plus one box
            scale = Mathf.Clamp(scale, 0.3f, 1f);

            Plugin.Log.LogInfo($"Lobby row: first x={first:0}, step={step:0}, box width={boxWidth:0}, boxes={row.Count}, scale={scale:0.00}");

            // Left edge of the first box; the row shrinks toward it, so that edge stays put.
            float edge = first - boxWidth * 0.5f;
            // The wrapper scales about the parent's centre.
            Vector2 origin = parent.rect.center;

            for (int i = 0; i < row.Count; i++)
            {
                RectTransform box = row[i];
                Vector2 r = rest[box];
                float x = first + i * step;

                // The box is scaled inside a wrapper, leaving the box's own position to
                // its animation; the translation moves it to its slot in the scaled row.
                Vector2 translation = new Vector2(edge + (x - edge) * scale, r.y) - origin - scale * (r - origin);

                Wrap(box, scale, translation);

                KeepSlideDistance(box, scale);
            }
        }

        private static void Wrap(RectTransform box, float scale, Vector2 translation)
        {
            RectTransform existing = box.transform.parent as RectTransform;
            if (existing == null) return;

            // On a repeat call the existing wrapper is reused, and only its scale and translation
            // change.
            if (existing.name == WrapperName)
            {
                existing.localScale = new Vector3(scale, scale, 1f);
                existing.anchoredPosition = translation;
                return;
            }

            var holder = new GameObject(WrapperName, typeof(RectTransform));
            var wrapper = (RectTransform)holder.transform;

            // The wrapper fills the parent with zero offsets, so the box's layout inside it
            // matches its layout in the parent before scaling.
            wrapper.SetParent(existing, false);

            // Fill the parent with a centred pivot, so scaling is about the parent's centre
            wrapper.anchorMin = Vector2.zero;
            wrapper.anchorMax = Vector2.one;
            wrapper.pivot = new Vector2(0.5f, 0.5f);
            wrapper.offsetMin = Vector2.zero;
            wrapper.offsetMax = Vector2.zero;

            // Taking the box's sibling index keeps its draw order; the layer is copied for the
            // same rendering.
            wrapper.SetSiblingIndex(box.GetSiblingIndex());
            holder.layer = box.gameObject.layer;

            // The box keeps its local layout, now relative to the wrapper.
            box.SetParent(wrapper, false);

            wrapper.localScale = new Vector3(scale, scale, 1f);
            wrapper.anchoredPosition = translation;
        }

        /// <summary>
        /// Stretches the slide's start and end heights by 1/scale so a scaled box
        /// still travels the same on-screen distance.
        /// </summary>
        private static void KeepSlideDistance(RectTransform box, float scale)
        {
            // Nothing to stretch at full scale.
            if (scale >= 0.999f) return;

            foreach (var component in box.GetComponents<AnimateInOutUI>())
            {
                if (component.originalHeights == null || component.animatedTransforms == null) continue;
                if (component.originalHeights.Length == 0) continue;

                // Heights are stretched about the first original height; transforms
                // resting at the old start height are moved to the new one
                float origin = component.originalHeights[0];

                float oldStart = component.startHeight;
                // e.g. origin 0, start -500, scale 0.5 gives -1000, which in a half-scale wrapper
                // is still 500 on screen.
                component.startHeight = origin + (component.startHeight - origin) / scale;
                component.endHeight = origin + (component.endHeight - origin) / scale;

                foreach (var target in component.animatedTransforms)
                {
                    if (target == null) continue;

                    Vector2 position = target.anchoredPosition;

                    // Only transforms within 0.01 of the old start, i.e. parked there, follow the
                    // new start; the axis comes from horizontalInstead.
                    if (component.horizontalInstead && Mathf.Abs(position.x - oldStart) < 0.01f)
                        target.anchoredPosition = new Vector2(component.startHeight, position.y);
                    else if (!component.horizontalInstead && Mathf.Abs(position.y - oldStart) < 0.01f)
                        target.anchoredPosition = new Vector2(position.x, component.startHeight);
                }
            }
        }

        /// <summary>
        /// Where the slide animation holds the box at rest: its local position corrected
        /// by the gap between its original height and its current anchored position.
        /// </summary>
        private static Vector2 RestPosition(RectTransform r)
        {
            // e.g. localPosition.y -460, anchored y -500 and original height 0 give a rest y of
            // 40.
            Vector2 position = r.localPosition;

            foreach (var component in r.GetComponents<AnimateInOutUI>())
            {
                if (component.originalHeights == null || component.animatedTransforms == null) continue;

                int index = System.Array.IndexOf(component.animatedTransforms, r);
                // Components that do not animate this box, or that lack a height for it, are
                // skipped.
                if (index < 0 || index >= component.originalHeights.Length) continue;

                if (component.horizontalInstead)
                    position.x += component.originalHeights[index] - r.anchoredPosition.x;
                else
                    position.y += component.originalHeights[index] - r.anchoredPosition.y;
            }

            return position;
        }

        /// <summary>
        /// Copies the original heights and the animated transforms' current positions
        /// from a box to its clone.
        /// </summary>
        private static void CopyAnimationState(GameObject source, GameObject clone)
        {
            // Includes inactive children; components are paired by their order in the two arrays.
            var from = source.GetComponentsInChildren<AnimateInOutUI>(true);
            var to = clone.GetComponentsInChildren<AnimateInOutUI>(true);

            for (int c = 0; c < from.Length && c < to.Length; c++)
            {
                // Array Clone gives the clone its own heights array rather than a shared one.
                if (from[c].originalHeights != null)
                    to[c].originalHeights = (float[])from[c].originalHeights.Clone();

                if (from[c].animatedTransforms == null || to[c].animatedTransforms == null) continue;

                // Transforms are paired by index, up to the shorter list, skipping null entries.
                for (int t = 0; t < from[c].animatedTransforms.Length && t < to[c].animatedTransforms.Length; t++)
                {
                    if (from[c].animatedTransforms[t] != null && to[c].animatedTransforms[t] != null)
                        to[c].animatedTransforms[t].anchoredPosition = from[c].animatedTransforms[t].anchoredPosition;
                }
            }
        }
    }
}
