// Stand-in for Siemens NX's NXOpen.Session: only the members CallaZo calls.
namespace NXOpen
{
    public class Session
    {
        private static readonly Session Instance = new Session();

        public enum LibraryUnloadOption
        {
            Explicitly,
            Immediately,
            AtTermination
        }

        public static Session GetSession()
        {
            return Instance;
        }
    }
}
