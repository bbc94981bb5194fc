using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace www.evneren.ro.CDC
{
    public static class TableHelper
    {
        /// <summary>
        /// The table's database, quoted for three-part names
        /// </summary>
        private static string DatabaseSQL(Table t)
        {
            return "[" + t.Parent.Name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Checks whether change data capture tracks a table
        /// </summary>
        public static bool IsCDCEnabled(this Table t)
        {
            using (SqlConnection sc = new SqlConnection())
            {
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();
                using (SqlCommand command = new SqlCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = "select is_tracked_by_cdc from " + DatabaseSQL(t) + ".sys.tables where object_id = @id";
                    command.Parameters.AddWithValue("id", t.ID);
                    command.Connection = sc;
                    return bool.Parse(command.ExecuteScalar().ToString());
                }
            }
        }

        /// <summary>
        /// Enables change data capture on the table's database, then on the table
        /// </summary>
        public static void EnableCDCRecursive(this Table t)
        {
            t.Parent.ModifyCDC(true);
            if (t.IsCDCEnabled()) return;
            using (SqlConnection sc = new SqlConnection())
            {
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();
                using (SqlCommand command = new SqlCommand())
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = DatabaseSQL(t) + ".sys.sp_cdc_enable_table";
                    command.Parameters.AddWithValue("source_schema", t.Schema);
                    command.Parameters.AddWithValue("source_name", t.Name);
                    command.Parameters.AddWithValue("role_name", DBNull.Value);
                    command.Connection = sc;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The capture instance of a table _OR_ null if the table is not captured
        /// </summary>
        public static TableCDC TableCDC(this Table t)
        {
            using (SqlConnection sc = new SqlConnection())
            {
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();
                using (SqlCommand command = new SqlCommand())
                {
                    command.CommandType = CommandType.Text;
                    command.CommandText = "select capture_instance, create_date from " + DatabaseSQL(t) + ".cdc.change_tables where source_object_id = @id";
                    command.Parameters.AddWithValue("id", t.ID);
                    command.Connection = sc;
                    using (SqlDataReader sdr = command.ExecuteReader())
                    {
                        while (sdr.Read())
                            return new TableCDC { parent = t, Name = sdr.GetString(0), FirstCapture = sdr[1] as DateTime? };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The primary key index _OR_ null if the table has none
        /// </summary>
        public static Index PrimaryKey(this Table t)
        {
            return t.Indexes.Cast<Index>().SingleOrDefault(i => i.IndexKeyType == IndexKeyType.DriPrimaryKey);
        }

        /// <summary>
        /// Checks whether the first column of the primary key is an identity
        /// </summary>
        public static bool HasPrimaryKeyIdentity(this Table t)
        {
            Index pk = t.PrimaryKey();
            return pk != null && t.Columns.Cast<Column>().Any(c => c.Identity && c.Name == pk.IndexedColumns[0].Name);
        }
    }
}
