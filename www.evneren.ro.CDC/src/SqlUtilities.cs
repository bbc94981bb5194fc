using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.ComponentModel;
namespace www.evneren.ro.CDC
{
    static class SqlUtilities<T>
    {
        // A nullable type converts to its underlying type.
        static readonly Type ConvertType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        public static string FormatSQL(T p)
        {
            // Strings are quoted with single quotes doubled; every other type is inlined via
            // ToString.
            if (typeof(T) == typeof(string))
                return "'" + p.ToString().Replace("'", "''") + "'";
            else 
                return p.ToString();
        }

        /// <summary>
        /// Generic safe get instead of try catch
        /// </summary>
        public static T GetValueOrDefault(SqlDataReader sr,string ColumnName)
        {
            return SqlUtilities<T>.GetValueOrDefault(sr[ColumnName]);
        }
        public static T GetTfromString(string mystring)
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(mystring);
        }

        /// <summary>
        /// breaks LSP because this is a static class, said the axiom,
        /// But's much easier to implement this way
        /// </summary>
        /// <param name="o"></param>
        /// <returns>default value if null or DBNull</returns>
        public static T GetValueOrDefault(object o)
        {
            if (o == null)
                return default(T);
            else if (o == DBNull.Value)
                return  default(T);
            else if (typeof(T).IsClass)
                return (T)o;
            // Convert has no route from a string to Guid.
            else if (ConvertType == typeof(Guid))
                return (T)(object)new Guid(o.ToString());
            else  
                return (T)Convert.ChangeType(o.ToString(), ConvertType);
        }
    }
}
