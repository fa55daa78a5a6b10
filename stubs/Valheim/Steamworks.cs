// Stand-in for Steamworks.NET (the Steam game-server networking API the game links): each connection's
// real-time status is the figures the host reports for it.
using System.Collections.Generic;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultNoConnection = 3 }

    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;
        public HSteamNetConnection(uint value) => m_HSteamNetConnection = value;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public float m_flConnectionQualityLocal;
        public float m_flConnectionQualityRemote;
        public float m_flOutBytesPerSec;
        public float m_flInBytesPerSec;
        public int m_cbPendingUnreliable;
        public int m_cbPendingReliable;
        public int m_cbSentUnackedReliable;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t { }

    public static class SteamGameServerNetworkingSockets
    {
        /// <summary>The status of each open connection, by its handle.</summary>
        public static readonly Dictionary<uint, SteamNetConnectionRealTimeStatus_t> Connections = new Dictionary<uint, SteamNetConnectionRealTimeStatus_t>();

        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            if (!Connections.TryGetValue(hConn.m_HSteamNetConnection, out SteamNetConnectionRealTimeStatus_t status)) return EResult.k_EResultNoConnection;
            pStatus = status;
            return EResult.k_EResultOK;
        }
    }
}
