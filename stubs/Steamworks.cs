// Stand-in for Steam (Facepunch.Steamworks), which can't be had here: only the members the plugin
// calls. Lobbies and the local Steam id are kept in memory, and the example and tests play Steam's
// part. Not shipped with the plugin.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
    }

    /// <summary>The local Steam user, set by whoever plays Steam's part.</summary>
    public static class SteamClient
    {
        public static bool IsValid;
        public static SteamId SteamId;
    }

    public enum Result { OK = 1 }

    public static class SteamMatchmaking
    {
        public static event Action<Result, Lobby> OnLobbyCreated;

        /// <summary>Makes a lobby owned by, and holding, the local user.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers)
        {
            var lobby = new Lobby(SteamClient.SteamId, maxMembers);
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            return Task.FromResult<Lobby?>(lobby);
        }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }
        public bool IsIn(SteamId group_or_lobby) => Lobby.lobbies.TryGetValue(group_or_lobby, out var data) && data.members.Contains(Id);
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal class Data
        {
            public SteamId owner;
            public int maxMembers;
            public readonly List<ulong> members = new List<ulong>();
            public readonly Dictionary<string, string> values = new Dictionary<string, string>();
        }

        internal static readonly Dictionary<ulong, Data> lobbies = new Dictionary<ulong, Data>();
        static ulong lastId = 109775240000000000;

        public SteamId Id { get; }

        internal Lobby(SteamId owner, int maxMembers)
        {
            Id = ++lastId;
            lobbies[Id] = new Data { owner = owner, maxMembers = maxMembers };
            lobbies[Id].members.Add(owner);
        }

        Data data => lobbies[Id];

        public int MaxMembers { get => data.maxMembers; set => data.maxMembers = value; }
        public bool IsOwnedBy(SteamId k) => data.owner.Value == k.Value;
        public string GetData(string key) => data.values.TryGetValue(key, out string value) ? value : "";
        public bool SetData(string key, string value) { data.values[key] = value; return true; }
        public void AddMember(SteamId member) => data.members.Add(member);
        public void Leave() => data.members.Remove(SteamClient.SteamId);
    }

    public struct NetIdentity
    {
        public SteamId SteamId { get; set; }
        public static implicit operator NetIdentity(SteamId value) => new NetIdentity { SteamId = value };
    }

    public enum SendType { Reliable = 8 }

    /// <summary>A connection to one peer: what is sent is queued, as bytes, for that peer.</summary>
    public class Connection
    {
        public readonly Queue<byte[]> Sent = new Queue<byte[]>();

        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable)
        {
            Sent.Enqueue((byte[])data.Clone());
            return Result.OK;
        }
    }
}
