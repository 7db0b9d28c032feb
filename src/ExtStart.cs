/*
 * Keeps a table of Steam ids, colours, teams and three ability bytes for player slots 5 to 8,
 * which sit beside the vanilla StartRequestPacket's slots 1 to 4. The host fills the table from
 * the lobby's connected list and sends it as one fixed 59-byte reliable message. Clients rebuild
 * it by decoding that message. GetSlot merges the packet and the table, so any player id up to
 * MaxPlayers is looked up the same way. The table counts for a start packet only when that
 * packet's sequence number and first player id match the stored SeqNum and HostId.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;

namespace EightPlayers
{
    /// <summary>
    /// Lobby data for players 5-8 travels to clients in an extension packet of our
    /// own, so vanilla's StartRequestPacket is never modified.
    /// </summary>
    internal static class ExtStart
    {
        /// <summary>
        /// 7 header bytes plus 4 slots of 13 bytes each (8-byte id, colour, team and three
        /// abilities): 7 + 4 * 13 = 59.
        /// </summary>
        public const int PacketSize = 59;

        /// <summary>
        /// Indexed directly by player id, so the size is 9 for ids up to 8; only indices 5 to 8 are
        /// ever written, and the rest stay zero.
        /// </summary>
        public static readonly ulong[] Ids = new ulong[9];
        public static readonly byte[] Colors = new byte[9];
        public static readonly byte[] Teams = new byte[9];
        public static readonly byte[] Ab1 = new byte[9];
        public static readonly byte[] Ab2 = new byte[9];
        public static readonly byte[] Ab3 = new byte[9];

        /// <summary>
        /// Set by FillFromLobby when a fifth player exists, and by Decode; reset by Clear. SeqNum
        /// and HostId tie the table to one start packet.
        /// </summary>
        public static bool Valid;
        public static ushort SeqNum;
        public static ulong HostId;

        public const int FirstExtSlot = 5;
        private const int SlotCount = 4;
        private const int HeaderSize = 7;
        private const int SlotSize = 13;
        private const byte Version = 1;

        private static readonly byte[] sendBuffer = new byte[PacketSize];

        /// <summary>
        /// A table left over from an earlier start, or sent by a different host, fails the seqNum
        /// or p1_id match and is ignored.
        /// </summary>
        public static bool AppliesTo(StartRequestPacket p)
        {
            return Valid && SeqNum == p.seqNum && HostId == p.p1_id;
        }

        /// <summary>
        /// Leaves SeqNum untouched; both fillers set it right after clearing.
        /// </summary>
        public static void Clear()
        {
            Valid = false;
            HostId = 0;

            for (int i = 0; i < Ids.Length; i++)
            {
                Ids[i] = 0;
                Colors[i] = Teams[i] = Ab1[i] = Ab2[i] = Ab3[i] = 0;
            }
        }

        /// <summary>
        /// Does not consult Valid, so an unfilled table yields zeros for ids 5 to 8. Ids below 1 or
        /// above MaxPlayers also yield all zeros.
        /// </summary>
        public static void GetSlot(StartRequestPacket p, int id, out ulong steamId,
            out byte color, out byte team, out byte a1, out byte a2, out byte a3)
        {
            switch (id)
            {
                case 1: steamId = p.p1_id; color = p.p1_color; team = p.p1_team;
                    a1 = p.p1_ability1; a2 = p.p1_ability2; a3 = p.p1_ability3; break;
                case 2: steamId = p.p2_id; color = p.p2_color; team = p.p2_team;
                    a1 = p.p2_ability1; a2 = p.p2_ability2; a3 = p.p2_ability3; break;
                case 3: steamId = p.p3_id; color = p.p3_color; team = p.p3_team;
                    a1 = p.p3_ability1; a2 = p.p3_ability2; a3 = p.p3_ability3; break;
                case 4: steamId = p.p4_id; color = p.p4_color; team = p.p4_team;
                    a1 = p.p4_ability1; a2 = p.p4_ability2; a3 = p.p4_ability3; break;
                default:
                    if (id >= FirstExtSlot && id <= Plugin.MaxPlayers)
                    {
                        steamId = Ids[id]; color = Colors[id]; team = Teams[id];
                        a1 = Ab1[id]; a2 = Ab2[id]; a3 = Ab3[id];
                    }
                    else { steamId = 0; color = team = a1 = a2 = a3 = 0; }
                    break;
            }
        }

        /// <summary>
        /// Returns 0 for ids with no player or out of range.
        /// </summary>
        public static ulong SteamIdOf(StartRequestPacket p, int id)
        {
            GetSlot(p, id, out ulong steamId, out _, out _, out _, out _, out _);
            return steamId;
        }

        /// <summary>
        /// Records players 5-8 from the lobby's connected list, entries 3-6.
        /// </summary>
        public static void FillFromLobby(ushort seqNum, List<SteamConnection> connected)
        {
            // Clearing first keeps unused slots at zero; with 5 connections only slots 5 and 6 are
            // filled.
            Clear();

            SeqNum = seqNum;
            HostId = SteamClient.SteamId.Value;

            // Entries 3 to 6 map to slots 5 to 8 (slot = i + 2); the loop stops at the list's end
            // or after four entries, e.g. Count 5 runs i = 3 and 4.
            for (int i = 3; i < connected.Count && i < 3 + SlotCount; i++)
            {
                int slot = i + 2;
                var c = connected[i];
                Ids[slot] = c.id.Value;
                Colors[slot] = (byte)c.lobby_color;
                Teams[slot] = c.lobby_team;
                Ab1[slot] = c.lobby_ability1;
                Ab2[slot] = c.lobby_ability2;
                Ab3[slot] = c.lobby_ability3;
            }

            // Valid only when at least one player beyond the first four entries exists.
            Valid = connected.Count > 3;
        }

        /// <summary>
        /// Sends the current table, reliably, to every connection in the list.
        /// </summary>
        public static void Broadcast(List<SteamConnection> connections)
        {
            // The one shared buffer is re-encoded on each call and the same bytes go to every
            // connection.
            Encode(sendBuffer);
            foreach (SteamConnection c in connections) c.connection.SendMessage(sendBuffer, SendType.Reliable);
        }

        private static void Encode(byte[] d)
        {
            d[0] = 66; d[1] = 56; d[2] = 80; d[3] = Version; // "B8P"
            // Sequence number is big-endian: high byte first, then low byte.
            d[4] = (byte)(SeqNum >> 8);
            d[5] = (byte)SeqNum;
            d[6] = SlotCount;

            int o = HeaderSize;
            for (int i = FirstExtSlot; i < FirstExtSlot + SlotCount; i++)
            {
                ulong id = Ids[i];
                // Id written most significant byte first; Decode shifts bytes in the same order to
                // rebuild it.
                for (int b = 7; b >= 0; b--) d[o++] = (byte)(id >> (b * 8));
                d[o++] = Colors[i];
                d[o++] = Teams[i];
                d[o++] = Ab1[i];
                d[o++] = Ab2[i];
                d[o++] = Ab3[i];
            }
        }

        /// <summary>
        /// Recognised by exact length and the four header bytes; the slot-count byte is not
        /// checked.
        /// </summary>
        public static bool IsExtPacket(byte[] d, int size)
        {
            return size == PacketSize
                && d[0] == 66 && d[1] == 56 && d[2] == 80 && d[3] == Version;
        }

        /// <summary>
        /// Expects d to hold at least PacketSize bytes, as IsExtPacket checks; HostId comes from
        /// the caller, not from the packet.
        /// </summary>
        public static void Decode(byte[] d, ulong hostId)
        {
            Clear();
            HostId = hostId;
            // e.g. d[4] = 0x01 and d[5] = 0x02 give 258.
            SeqNum = (ushort)((d[4] << 8) | d[5]);

            int o = HeaderSize;
            for (int i = FirstExtSlot; i < FirstExtSlot + SlotCount; i++)
            {
                ulong id = 0;
                for (int b = 0; b < 8; b++) id = (id << 8) | d[o++];
                Ids[i] = id;
                Colors[i] = d[o++];
                Teams[i] = d[o++];
                Ab1[i] = d[o++];
                Ab2[i] = d[o++];
                Ab3[i] = d[o++];
            }

            Valid = true;
        }

        /// <summary>
        /// Scans ids 1 to MaxPlayers and returns the first whose Steam id is this client's, or 0
        /// when none matches.
        /// </summary>
        public static int LocalPlayerId(StartRequestPacket p)
        {
            ulong local = SteamClient.SteamId.Value;
            for (int id = 1; id <= Plugin.MaxPlayers; id++)
            {
                if (SteamIdOf(p, id) == local) return id;
            }
            return 0;
        }
    }
}
