// Stand-in for the registration (licence) library, which can't be had here. It holds no licence:
// Version always answers Trial, and nothing registers or unlocks it.
namespace Register
{
    public class main
    {
        public enum versiontype { Trial, Standard, Professional, Realtime, Sync, Expired }

        public static versiontype Version(bool check, string productVersion)
        {
            return versiontype.Trial;
        }
    }
}
