using System;
using System.Data.SqlClient;

namespace test
{
    static class SqlUtilities<T>
    {
        // A nullable type converts to its underlying type.
        static readonly Type ConvertType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        /// <summary>
        /// Non-string values are written unquoted through ToString, so formatting and culture
        /// follow that type's ToString.
        /// </summary>
        public static string FormatSQL(T p)
        {
            if (typeof(T) == typeof(String))
                return "'" + p.ToString().Replace("'", "''") + "'";
            return p.ToString();
        }
        public static T GetValueOrDefault(SqlDataReader sr, string ColumnName)
        {
            return GetValueOrDefault(sr[ColumnName]);
        }
        public static T GetTfromString(string mystring)
        {
            // Uses the invariant culture, so "1.5" parses the same under any locale.
            return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(mystring);
        }
        public static T GetValueOrDefault(object o)
        {
            if (o == null)
                return default(T);
            if (o == DBNull.Value)
                return default(T);
            // Reference types are cast directly, so the stored object must already be a T.
            if (typeof(T).IsClass)
                return (T)o;
            // Convert has no route from a string to Guid.
            if (ConvertType == typeof(Guid))
                return (T)(object)new Guid(o.ToString());
            // The value goes through its string form, so a stored 42 read as int? becomes
            // ChangeType("42", int), which is 42.
            return (T)Convert.ChangeType(o.ToString(), ConvertType);
        }
    }
}
