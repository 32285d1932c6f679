// Stand-in for Valheim's platform layer (Splatform) and UserInfo: who the local user is.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public override string ToString() => m_platform + "_" + m_userID;
    }
}

public class UserInfo
{
    public string Name;
    public Splatform.PlatformUserID UserId;

    // The local player's name and id, from the game's player profile.
    public static UserInfo GetLocalUser()
    {
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : new PlayerProfile("Viking", 0L);
        return new UserInfo { Name = profile.GetName(), UserId = new Splatform.PlatformUserID("Steam", profile.GetPlayerID().ToString()) };
    }
}
