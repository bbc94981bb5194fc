/*
 * Extension methods on an SMO Database find a table by ID, list tables that are not system objects
 * (optionally leaving out one schema), and read or switch change data capture for the database.
 * Both CDC methods open their own SqlConnection from SQLHelperLSN.ConnectionString. IsCDCEnabled
 * returns false as soon as ServerHelper.IsCDCEnabled reports false for the parent server.
 * ModifyCDC calls IsCDCEnabled first, so it runs nothing when the database is already in the
 * requested state.
 */
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using System.ServiceProcess;
using System.Data;
using www.evneren.ro.CDC;

namespace test
{
    public static class Databasehelper
    {
        public static Table FromID(this Database obj, int ID)
        {
            // Returns null when no table has the ID, and throws if more than one table matches.
            return obj.Tables.Cast<Table>().SingleOrDefault(t => t.ID == ID);
        }
        /// <summary>
        /// Return all the Tables that are not considered as a system Tables
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static List<Table> NonSystemTables(this Database d)
        {
            List<Table> ret = new List<Table>();
            foreach (Table t in d.Tables)
                if (!t.IsSystemObject) ret.Add(t);
            return ret;
        }
        public static List<Table> NonSystemOrSchema(this Database d, string Schema)
        {
            var lst = NonSystemTables(d);
            List<Table> ret = new List<Table>();
            // The schema test is an exact, case-sensitive string comparison, so "DBO" does not
            // leave out tables in "dbo".
            lst.ForEach(t => { if (t.Schema != Schema) ret.Add(t); });
            return ret;
        }
        public static bool IsCDCEnabled(this Database d)
        {
            // The status value is not used here; a server-level false skips the database query
            // entirely.
            if (!ServerHelper.IsCDCEnabled(d.Parent, out eServerCDC status)) return false;

            using (SqlConnection _sqlConn = new SqlConnection())
            {
                _sqlConn.ConnectionString = SQLHelperLSN.ConnectionString;
                _sqlConn.Open();
                using (SqlCommand _sqlCmd = new SqlCommand())
                {
                    _sqlCmd.CommandType = CommandType.Text;
                    _sqlCmd.CommandText = @"
                select name,is_cdc_enabled from sys.databases
                where [name] = @name";
                    _sqlCmd.Parameters.Add("@name", SqlDbType.NVarChar, 128).Value = d.Name;
                    _sqlCmd.Connection = _sqlConn;
                    using (SqlDataReader reader = _sqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Returns on the first row; the bit column's text "True" or "False"
                            // parses to a bool. A name with no matching row falls through to
                            // false.
                            return bool.Parse(reader["is_cdc_enabled"].ToString());
                        }
                        return false;
                    }
                }
            }
        }
        //http://msdn.microsoft.com/en-us/library/cc627396.aspx
        public static void ModifyCDC(this Database d, bool Modif)
        {
            if (d.IsCDCEnabled() == Modif) return;
            string txt = "";
            // Brackets quote the name, and any ] inside it is doubled, so "a]b" becomes "[a]]b]"
            // and stays one identifier.
            string quotedName = "[" + d.Name.Replace("]", "]]") + "]";
            // The database-qualified procedure name runs it in the target database, whichever
            // database the connection string names.
            if (Modif)
                txt += "exec " + quotedName + ".sys.sp_cdc_enable_db;";
            else
                txt += "exec " + quotedName + ".sys.sp_cdc_disable_db";
            using (SqlConnection _sqlConn = new SqlConnection())
            {
                _sqlConn.ConnectionString = SQLHelperLSN.ConnectionString;
                _sqlConn.Open();
                using (SqlCommand _sqlCmd = new SqlCommand())
                {
                    _sqlCmd.CommandType = CommandType.Text;
                    _sqlCmd.CommandText = txt;
                    _sqlCmd.Connection = _sqlConn;
                    _sqlCmd.ExecuteNonQuery();
                }
            }
        }
    }
}
