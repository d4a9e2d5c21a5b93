/*
 * Stand-in for the Steamworks API, since no Steam client runs here. It answers from SteamData, an
 * in-memory set of avatars and lobbies that the example and the tests fill, and delivers queued
 * callbacks to their registered handlers on SteamAPI.RunCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public enum EAccountType
    {
        k_EAccountTypeInvalid, k_EAccountTypeIndividual, k_EAccountTypeMultiseat, k_EAccountTypeGameServer,
        k_EAccountTypeAnonGameServer, k_EAccountTypePending, k_EAccountTypeContentServer, k_EAccountTypeClan,
        k_EAccountTypeChat, k_EAccountTypeConsoleUser, k_EAccountTypeAnonUser, k_EAccountTypeMax
    }

    /// <summary>
    /// A 64-bit id: account id in the low 32 bits, instance in the next 20, account type in the
    /// next 4 and universe in the top 8.
    /// </summary>
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }

        public static explicit operator ulong(CSteamID id)
        {
            return id.m_SteamID;
        }

        public EAccountType GetEAccountType()
        {
            return (EAccountType)((m_SteamID >> 52) & 0xF);
        }

        /// <summary>Needs a known type, a universe from 1 to 4 and, for an individual, an account id.</summary>
        public bool IsValid()
        {
            var type = GetEAccountType();
            var universe = m_SteamID >> 56;
            return type > EAccountType.k_EAccountTypeInvalid && type < EAccountType.k_EAccountTypeMax &&
                universe >= 1 && universe <= 4 &&
                (type != EAccountType.k_EAccountTypeIndividual || (m_SteamID & 0xFFFFFFFF) != 0);
        }
    }

    public struct AvatarImageLoaded_t
    {
        public CSteamID m_steamID;
        public int m_iImage;
    }

    public struct PersonaStateChange_t
    {
        public ulong m_ulSteamID;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private readonly DispatchDelegate handler;

        private Callback(DispatchDelegate handler)
        {
            this.handler = handler;
        }

        public static Callback<T> Create(DispatchDelegate handler)
        {
            var callback = new Callback<T>(handler);
            Registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            Registered.Remove(this);
        }

        internal static void Dispatch(T data)
        {
            foreach (var callback in Registered.ToList())
            {
                callback.handler(data);
            }
        }
    }

    public static class SteamAPI
    {
        private static readonly Queue<Action> Pending = new Queue<Action>();

        internal static void Post<T>(T data)
        {
            Pending.Enqueue(() => Callback<T>.Dispatch(data));
        }

        /// <summary>Delivers every queued callback; one with no handler is dropped.</summary>
        public static void RunCallbacks()
        {
            while (Pending.Count > 0)
            {
                Pending.Dequeue()();
            }
        }

        internal static void Clear()
        {
            Pending.Clear();
        }
    }

    /// <summary>The users' avatars and the lobbies that the stand-in answers from.</summary>
    public static class SteamData
    {
        public static readonly List<ulong> InformationRequests = new List<ulong>();
        internal static readonly Dictionary<ulong, int> Avatars = new Dictionary<ulong, int>();
        internal static readonly Dictionary<int, byte[]> Images = new Dictionary<int, byte[]>();
        internal static readonly Dictionary<int, uint[]> Sizes = new Dictionary<int, uint[]>();
        internal static readonly HashSet<int> Loaded = new HashSet<int>();
        internal static readonly Dictionary<ulong, List<ulong>> Lobbies = new Dictionary<ulong, List<ulong>>();
        private static int lastHandle;

        /// <summary>Gives the user a new image handle, or none when rgba is null, and queues a
        /// persona change for that user.</summary>
        public static void SetAvatar(ulong user, int width, int height, byte[] rgba)
        {
            Avatars.Remove(user);
            if (rgba != null)
            {
                Avatars[user] = ++lastHandle;
                Images[lastHandle] = rgba;
                Sizes[lastHandle] = new[] { (uint)width, (uint)height };
            }
            SteamAPI.Post(new PersonaStateChange_t { m_ulSteamID = user });
        }

        /// <summary>Stores the lobby's owner first, then its members in order.</summary>
        public static void SetLobby(ulong lobby, ulong owner, IEnumerable<ulong> members)
        {
            Lobbies[lobby] = new[] { owner }.Concat(members).ToList();
        }

        public static void Reset()
        {
            InformationRequests.Clear();
            Avatars.Clear();
            Images.Clear();
            Sizes.Clear();
            Loaded.Clear();
            Lobbies.Clear();
            SteamAPI.Clear();
        }
    }

    public static class SteamFriends
    {
        /// <summary>Records the request; the data is always at hand, so no change follows.</summary>
        public static bool RequestUserInformation(CSteamID user, bool requireNameOnly)
        {
            SteamData.InformationRequests.Add(user.m_SteamID);
            return false;
        }

        /// <summary>0 without an avatar, -1 while an image loads (its callback is queued), else the handle.</summary>
        public static int GetLargeFriendAvatar(CSteamID user)
        {
            int handle;
            if (!SteamData.Avatars.TryGetValue(user.m_SteamID, out handle))
            {
                return 0;
            }
            if (SteamData.Loaded.Add(handle))
            {
                SteamAPI.Post(new AvatarImageLoaded_t { m_steamID = user, m_iImage = handle });
                return -1;
            }
            return handle;
        }
    }

    public static class SteamUtils
    {
        public static bool GetImageSize(int image, out uint width, out uint height)
        {
            uint[] size;
            var known = SteamData.Sizes.TryGetValue(image, out size);
            width = known ? size[0] : 0;
            height = known ? size[1] : 0;
            return known;
        }

        public static bool GetImageRGBA(int image, byte[] dest, int destBufferSize)
        {
            byte[] rgba;
            if (!SteamData.Images.TryGetValue(image, out rgba) || rgba.Length != destBufferSize)
            {
                return false;
            }
            Buffer.BlockCopy(rgba, 0, dest, 0, destBufferSize);
            return true;
        }
    }

    public static class SteamMatchmaking
    {
        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            List<ulong> members;
            return SteamData.Lobbies.TryGetValue(lobby.m_SteamID, out members) ? members.Count - 1 : 0;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
        {
            List<ulong> members;
            var known = SteamData.Lobbies.TryGetValue(lobby.m_SteamID, out members) && index >= 0 && index < members.Count - 1;
            return new CSteamID(known ? members[index + 1] : 0UL);
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby)
        {
            List<ulong> members;
            return new CSteamID(SteamData.Lobbies.TryGetValue(lobby.m_SteamID, out members) ? members[0] : 0UL);
        }
    }
}
