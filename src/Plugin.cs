/*
 * BepInEx plugin for the game process that raises the player cap to 8, applies every Harmony patch
 * in the assembly, and hooks scene loads and lobby creation. Each scene load reruns the palette
 * extension so color tables that arrive with a new scene get padded too. Lobby creation and a
 * two-second check from the SteamManager update both raise the member limit of lobbies this client
 * owns.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EightPlayers
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("BoplBattle.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.eightplayers.boplbattle";
        public const string Name = "EightPlayers";
        /// <summary>
        /// The host writes this string into the lobby data, and a client whose own value differs in
        /// any way leaves the lobby.
        /// </summary>
        public const string Version = "1.2.0";

        public const int MaxPlayers = 8;
        public const int MaxTeams = 8;

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> LobbyBoxScale;

        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            LobbyBoxScale = Config.Bind(
                "Lobby UI", "BoxScaleOverride", 0f,
                "Scale of the character boxes in the online lobby (0.3 - 1.0). " +
                "0 = pick automatically so the 7 remote player boxes fit next to yours.");
            Constants.MAX_PLAYERS = MaxPlayers;

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);

            SceneManager.sceneLoaded += OnSceneLoaded;
            SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;

            // Covers assets already loaded at startup, because the sceneLoaded handler only fires
            // for later loads.
            Palette.ExtendLoadedAssets();
            Log.LogInfo(Name + " " + Version + " loaded: online lobbies support up to " + MaxPlayers + " players and " + MaxTeams + " teams.");
        }

        void OnDestroy()
        {
            // Without unhooking, the static handlers would keep firing after the plugin is
            // destroyed.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Palette.ExtendLoadedAssets();
        }

        /// <summary>
        /// Raises the member limit as soon as a lobby has been created.
        /// </summary>
        static void OnLobbyCreated(Result result, Lobby lobby)
        {
            if (result != Result.OK) return;
            RaiseLobbyLimit(lobby);
        }

        internal static void RaiseLobbyLimit(Lobby lobby)
        {
            try
            {
                // Only the owner may change the limit, and limits already at or above the cap are
                // kept: for example, 4 becomes 8 but 10 stays 10.
                if (lobby.Id.IsValid && lobby.IsOwnedBy(SteamClient.SteamId) && lobby.MaxMembers < MaxPlayers)
                {
                    lobby.MaxMembers = MaxPlayers;
                    Log.LogInfo("Raised lobby member limit to " + MaxPlayers + ".");
                }
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Could not raise lobby member limit: " + e.Message);
            }
        }
    }
}
