// Stand-in for the loaders that create Redemption and ProfMan COM objects without registering the
// COM DLLs. Here they simply create the stand-in objects; there is no DLL to unload, so Cleanup
// logs off every session the loader handed out that is still logged on.
using System.Collections.Generic;

namespace OutlookAgentLib
{
    public static class RedemptionLoader
    {
        private static readonly List<Redemption.RDOSession> sessions = new List<Redemption.RDOSession>();

        public static Redemption.RDOSession new_RDOSession()
        {
            var session = new Redemption.RDOSession();
            lock (sessions)
                sessions.Add(session);
            return session;
        }

        public static void Cleanup()
        {
            lock (sessions)
            {
                foreach (var session in sessions)
                    if (session.LoggedOn)
                        session.Logoff();
                sessions.Clear();
            }
        }
    }

    public static class ProfManLoader
    {
        public static ProfMan.IProfiles new_Profiles() => new ProfMan.Profiles();
    }
}
