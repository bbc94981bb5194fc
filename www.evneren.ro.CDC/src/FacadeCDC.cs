/*
 * Names a server, database and table through public fields, then enables capture on that table or
 * reads all of its captured changes. Each read of ServerToConnect creates a new SMO server and
 * stores its connection string for the helpers. It also tries to enable server-side capture and
 * throws when capture is still off.
 */
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Common;
using System.ServiceProcess;
namespace www.evneren.ro.CDC
{
    public class FacadeCDC
    {
        public string ServerName;
        public string DatabaseName;
        private Server ServerToConnect {
            get {
                Server srv = new Server(this.ServerName);
                srv.InitializeConnection();
                if (!ServerHelper.EnableCDC(srv))
                {
                    eServerCDC status;
                    if (!ServerHelper.IsCDCEnabled(srv, out status))
                        throw new ExceptionServer(status);
                }
                return srv;
            }
        }
        public string TableName;
        public void  EnableCDC()
        {
            TableHelper.EnableCDCRecursive(this.ServerToConnect.Databases[this.DatabaseName].Tables[this.TableName]);
        }

        public TableChangesCollection Changes()
        {
            Table t = ServerToConnect.Databases[this.DatabaseName].Tables[this.TableName];
            // Returns null, not an empty collection, when the table is not capture-enabled.
            if (!TableHelper.IsCDCEnabled(t)) return null;
            return TableHelper.TableCDC(t).AllChanges();
        }
    }
}
