using Microsoft.SqlServer.Management.Smo;

namespace www.evneren.ro.CDC
{
    public static class ServerHelper
    {
        /// <summary>
        /// Checks whether the server can capture changes: SQL Server 2008 or later, not Express,
        /// with its Agent running
        /// </summary>
        /// <param name="s"></param>
        /// <param name="status">OK, or why the server cannot capture changes</param>
        /// <returns>true if status is OK</returns>
        public static bool IsCDCEnabled(this Server s, out eServerCDC status)
        {
            if (s.VersionMajor < 10)
                status = eServerCDC.WrongVersion;
            else if (s.EngineEdition == Edition.Express)
                status = eServerCDC.Express;
            else if (!s.JobServer.IsRunning())
                status = eServerCDC.AgentNotRunning;
            else
                status = eServerCDC.OK;
            return status == eServerCDC.OK;
        }

        /// <summary>
        /// Makes the server ready to capture changes, starting its Agent when only that is missing
        /// </summary>
        /// <param name="s"></param>
        /// <returns>true when the server is ready</returns>
        public static bool EnableCDC(this Server s)
        {
            eServerCDC status;
            if (s.IsCDCEnabled(out status)) return true;
            if (status != eServerCDC.AgentNotRunning) return false;
            s.JobServer.StartAgent();
            return s.IsCDCEnabled(out status);
        }
    }
}
