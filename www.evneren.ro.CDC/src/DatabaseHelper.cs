/*
 * SMO extension methods for one database: finding a table by its object ID, listing user tables
 * with or without one schema, and reading or switching the database-level change data capture
 * flag. The CDC methods bypass SMO and run T-SQL on new connections built from
 * SQLHelperLSN.ConnectionString, so that string must be set first, as
 * JobServerHelper.InitializeConnection does. ModifyCDC reads the current flag through IsCDCEnabled
 * and runs the enable or disable procedure only when the flag differs from the one requested.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;
namespace www.evneren.ro.CDC
{
    public static class Databasehelper
    {
        /// <summary>
        /// Returns a SMO object identified by ID _OR_ null if not fouund
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static Table FromID(this Database obj, int ID)
        {
            // SingleOrDefault gives null when no table has the ID and throws if more than one
            // does. The Cast is needed because the SMO table collection is not generic.
            return obj.Tables.Cast<Table>().SingleOrDefault(t => t.ID == ID);
        }

        public static  System.Collections.Generic.List<Table> NonSystemTables(this Database d)
        {
            System.Collections.Generic.List<Table> ret = new List<Table>();
            foreach (Table t in d.Tables) {
                if (!t.IsSystemObject)
                    ret.Add(t);
            }
            return ret;
        }

        public static System.Collections.Generic.List<Table> NonSystemOrSchema(this Database d,string Schema)
        {
            // Builds on NonSystemTables, so system tables are already gone before the schema
            // filter runs.
            var lt=d.NonSystemTables();
            var ret = new System.Collections.Generic.List<Table>();
            lt.ForEach(t =>
            {
                // Tables whose schema equals Schema are dropped. The comparison is ordinal and
                // case-sensitive, so "cdc" and "CDC" count as different schemas.
                if (t.Schema != Schema)
                    ret.Add(t);
            });
            return ret;
        }
        /// <summary>
        /// Checks whether change data capture is enabled on a database
        /// </summary>
        /// <param name="d">The database to check</param>
        /// <returns>true if change data capture is enabled, false otherwise</returns>
        public static bool IsCDCEnabled(this Database d)
        {
           
            eServerCDC status;
            // The server-level check runs first. When it fails, the database query is skipped and
            // false is returned, and the status out value is not used.
            if (ServerHelper.IsCDCEnabled(d.Parent, out status))
                using (SqlConnection sc = new SqlConnection())
                {
                    sc.ConnectionString = SQLHelperLSN.ConnectionString;
                    sc.Open();                   
                    using (SqlCommand command = new SqlCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // The database name goes in as a quoted literal, with any embedded single
                        // quotes doubled by FormatSQL.
                        command.CommandText = @"
                select name,is_cdc_enabled from sys.databases
                where [name] = " + SqlUtilities<string>.FormatSQL(d.Name);
                        command.Connection = sc;
                        using (SqlDataReader sdr = command.ExecuteReader())
                        {
                            // The loop returns on its first row. When no row matches (an unknown
                            // name), control falls through to false.
                            while (sdr.Read())
                                return bool.Parse(sdr["is_cdc_enabled"].ToString());
                        }
                    }
                }
            return false;
        }
        /// <summary>
        /// Enables or disables a database CDC
        /// </summary>
        /// <param name="d"></param>
        /// <param name="Modif">True to enable</param>
       public static void ModifyCDC(this Database d, bool Modif)
        {
            // Does nothing when the database is already in the requested state, so repeated calls
            // never re-run the system procedure.
            if (IsCDCEnabled(d) == Modif) return;
            string cmd = "";
            if (Modif){
                // The procedure is called with a three-part name through the target database, so
                // the connection's own database may be any other one. Any ] is doubled so the name
                // stays inside the brackets.
                cmd += "exec [" + d.Name.Replace("]", "]]") + "].sys.sp_cdc_enable_db ";
            }else{
                cmd += "exec [" + d.Name.Replace("]", "]]") + "].sys.sp_cdc_disable_db ";
            }
            
            
            using(SqlConnection sc = new SqlConnection()){
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();
                using(SqlCommand command=new SqlCommand()){
                    command.CommandType=CommandType.Text;
                    command.CommandText=cmd;
                    command.Connection=sc;
                    command.ExecuteNonQuery();
                }
            }
            return;
        }
    }
}
