// Stand-in for Steam (Steamworks.NET and the game's SteamManager). It answers as a machine where
// Steam is not running and nothing is owned; only a test's own call may change that.
namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) => m_AppId = value;
    }

    public static class SteamApps
    {
        private static readonly System.Collections.Generic.HashSet<uint> Owned = new System.Collections.Generic.HashSet<uint>();

        public static bool BIsSubscribedApp(AppId_t appId) => Owned.Contains(appId.m_AppId);

        /// <summary>For tests only: marks an app as owned or not.</summary>
        public static void SetOwnedForTest(AppId_t appId, bool owned)
        {
            if (owned) Owned.Add(appId.m_AppId); else Owned.Remove(appId.m_AppId);
        }
    }
}

public static class SteamManager
{
    public static bool Initialized { get; private set; }

    /// <summary>For tests only: reports Steam as running or not.</summary>
    public static void SetInitializedForTest(bool initialized) => Initialized = initialized;
}

public static class SteamAchievementHandler
{
    public static readonly System.Collections.Generic.List<string> Queue = new System.Collections.Generic.List<string>();
    public static void AddAchievementToQueue(string achievementName) => Queue.Add(achievementName);
}
