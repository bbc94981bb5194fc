using System;
using System.Globalization;
using www.evneren.ro.CDC;

namespace Example
{
    /// <summary>
    /// Turns on capture for a table, prints its changes and copies the table as it stood at a date.
    /// Usage: mono Example.exe SERVER DATABASE TABLE "yyyy-MM-dd HH:mm:ss" NEW_TABLE
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            FacadeCDC facade = new FacadeCDC { ServerName = args[0], DatabaseName = args[1], TableName = args[2] };
            facade.EnableCDC();
            TableChangesCollection changes = facade.Changes();
            foreach (object change in changes.InheritedData() ?? new System.Collections.Generic.List<object>())
            {
                IModifiedTable modified = (IModifiedTable)change;
                Console.Write(modified.ModifiedDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + modified.SQLOperation);
                foreach (var property in change.GetType().GetProperties())
                    if (property.Name != "ModifiedDate" && property.Name != "SQLOperation")
                        Console.Write(" " + property.Name + "=" + property.GetValue(change, null));
                Console.WriteLine();
            }
            changes.RestoreTableToDate(DateTime.Parse(args[3], CultureInfo.InvariantCulture), args[4]);
            Console.WriteLine("restored " + args[2] + " as it stood at " + args[3] + " into " + args[4]);
        }
    }
}
