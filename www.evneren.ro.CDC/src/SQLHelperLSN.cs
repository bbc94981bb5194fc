/*
 * Internal ADO.NET helpers that share one static connection string and open and dispose a new
 * connection on each call. Besides generic scalar and non-query execution, they translate between
 * CDC log sequence numbers and times through the mapping functions of a named database.
 * TableChangesCollection uses these to bound its query, and TableChanges uses them to timestamp
 * each change. Null2DBNull exists because SqlParameter does not send a null value as SQL NULL,
 * while it does send DBNull.Value.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
namespace www.evneren.ro.CDC
{
    internal static class SQLHelperLSN
    {
        /// <summary>
        /// the connection string needed to run all this
        /// </summary>
        public static string ConnectionString;
        /// <summary>
        /// don't ask, SQL server returns nulls and sql commands hate this
        /// </summary>
        /// <param name="o"></param>
        /// <returns>DBNull.Value if null is provided</returns>
        public static object Null2DBNull(object o)
        {
            // Any non-null value, DBNull included, passes through unchanged.
            if (o != null)
                return o;
            return DBNull.Value;
        }
        /// <summary>
        /// Returns a LSN corespondand to a date
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static byte[] LSN_END(DateTime dt,string DBName)
        {
            using(SqlConnection sqlConn = new SqlConnection()){
                sqlConn.ConnectionString=ConnectionString;
                sqlConn.Open();
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.CommandType = CommandType.Text;
                    // The date is formatted with the invariant culture and read back with style
                    // 120, so the host culture cannot change it. Fractional seconds are dropped.
                    // The 'largest less than or equal' mode picks the last LSN at or before the
                    // time, which makes this an inclusive upper bound.
                    sqlCmd.CommandText=@"select ["+DBName.Replace("]", "]]")+@"].sys.fn_cdc_map_time_to_lsn(
                'largest less than or equal', 
                 convert(datetime,'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "',120))";
                    sqlCmd.Connection = sqlConn;
                    // The as cast yields null when the function returns NULL, for example when no
                    // LSN lies at or before the date.
                    return sqlCmd.ExecuteScalar() as byte[];
                }
            }
            
        }
        /// <summary>
        /// Same but other direction
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="DBName">The name of the database in the server</param>
        /// <returns></returns>
        public static byte[] LSN_Start(DateTime dt,string DBName)
        {
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = ConnectionString;
                sqlConn.Open();
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.CommandType = CommandType.Text;
                    // The 'smallest greater than or equal' mode picks the first LSN at or after
                    // the time, an inclusive lower bound. Here too, a NULL result becomes a null
                    // array.
                    sqlCmd.CommandText = @"select ["+DBName.Replace("]", "]]")+@"].sys.fn_cdc_map_time_to_lsn(
                'smallest greater than or equal', 
                convert(datetime,'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "',120))";
                    sqlCmd.Connection = sqlConn;
                    return sqlCmd.ExecuteScalar() as byte[];
                }
            }
            
        }
        /// <summary>
        /// No parameters or transaction are used, so Text must be a complete statement.
        /// </summary>
        public static void ExecuteNonQuery(string Text)
        {
            using(SqlConnection sqlConn = new SqlConnection()){
                sqlConn.ConnectionString=ConnectionString;
                sqlConn.Open();
                using(SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandText=Text;
                    sqlCmd.Connection=sqlConn;
                    sqlCmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns whatever the first column of the first row holds, as an untyped object.
        /// </summary>
        public static object ExecuteScalar(string Text)
        {
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = ConnectionString;
                sqlConn.Open();
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandText = Text;
                    sqlCmd.Connection = sqlConn;
                    return sqlCmd.ExecuteScalar();
                }
            }
        }
       
        /// <summary>
        /// Returns the database timestamp associated with a LSN
        /// </summary>
        /// <param name="LSN">The LSN in the database</param>
        /// <returns></returns>
        /// 
        public static DateTime? LSN2Time(byte[] LSN, string DBName)
        {
            using (SqlConnection sqlConn = new SqlConnection())
            {
                sqlConn.ConnectionString = ConnectionString;
                sqlConn.Open();
                using (SqlCommand sqlCmd = new SqlCommand())
                {
                    sqlCmd.CommandType = CommandType.Text;
                    // The use statement switches to the named database so that the unqualified
                    // mapping function resolves there. The LSN itself goes in as a parameter.
                    sqlCmd.CommandText = "use ["+DBName.Replace("]", "]]")+ "]; select sys.fn_cdc_map_lsn_to_time(@lsn)";
                    sqlCmd.Connection = sqlConn;
                    sqlCmd.Parameters.AddWithValue("lsn", LSN);
                    object lsnObj = sqlCmd.ExecuteScalar();
                    // A NULL from the function becomes null here, not a default DateTime.
                    if (lsnObj == null || lsnObj == DBNull.Value)
                        return null;
                    // The conversion goes through the value's string form and Convert.ChangeType
                    // to DateTime.
                    return SqlUtilities<DateTime>.GetValueOrDefault(lsnObj);
                }
            }
        }
        
    }
}
