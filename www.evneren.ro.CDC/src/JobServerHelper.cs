/*
 * Extension methods for an SMO server and its SQL Server Agent. They store the server's connection
 * string in SQLHelperLSN for every later helper call, check whether the Agent is running, and
 * start its service. StartAgent first asks the server through a query and only then goes to the
 * Windows service control manager on the server's network name, using ServiceName to pick the
 * default or named-instance service.
 */
using System;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Linq;
namespace www.evneren.ro.CDC
{
    public static class JobServerHelper
    {
        /// <summary>
        /// Stores the server connection string, to be used by helpers
        /// </summary>
        /// <param name="s"></param>
        public static void InitializeConnection(this Server s)
        {
            // This is shared static state, and the last server initialized wins for all helpers,
            // since SQLHelperLSN keeps a single string.
            SQLHelperLSN.ConnectionString = s.ConnectionContext.SqlConnectionObject.ConnectionString;
        }


        /// <summary>
        /// Returns the name of the SQL Server Agent service
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public static string ServiceName(this JobServer js)
        {
            Server s = js.Parent;
            string serviceName = "SQLSERVERAGENT";
            // Example: instance name SQL2 gives SQLAgent$SQL2. An empty instance name means the
            // default instance and keeps SQLSERVERAGENT.
            if (!string.IsNullOrEmpty(s.InstanceName))
            {
                serviceName = @"SQLAgent$" + s.InstanceName;
            }
            return serviceName;
        }

        public static bool IsRunning(this JobServer js)
        {
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = SQLHelperLSN.ConnectionString;
                sqlConn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    // The Agent counts as running only when exactly one session of this program
                    // name is connected. A count of 0, or of 2 or more, gives false.
                    cmd.CommandText = @"
                        SELECT coalesce(count(*),0) as numarprocese
                        FROM sys.dm_exec_sessions
                        WHERE LTRIM(RTRIM(program_name)) = 'SQLAgent - Generic Refresher'";
                    cmd.Connection = sqlConn;
                    using (SqlDataReader sqlDr = cmd.ExecuteReader())
                    {
                        // The count query yields a single row, so the result is decided on the
                        // first pass.
                        while (sqlDr.Read())
                        {
                            if (int.Parse(sqlDr[0].ToString()) != 1)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        public static bool StartAgent(this JobServer js)
        {
            if (js.IsRunning()) return true;
            // Both sides are lowercased, so the service name match ignores case.
            string servicename = js.ServiceName().ToLower();

            var sco = from ServiceController sc in ServiceController.GetServices(js.Parent.NetName)
                      where sc.ServiceName.ToLower() == servicename
                      select sc;

            using (ServiceController svc = sco.SingleOrDefault())
            {
                svc.Start();
                try
                {
                    // Waits up to one minute. A timeout is swallowed and the status check below
                    // decides the result, so a slow start returns false instead of throwing.
                    svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 00));

                }
                catch (System.ServiceProcess.TimeoutException)
                {
                }
                return (svc.Status == ServiceControllerStatus.Running);

            }

        }

    }
}
