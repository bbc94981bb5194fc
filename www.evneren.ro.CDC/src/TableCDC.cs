using System;
using Microsoft.SqlServer.Management.Smo;

namespace www.evneren.ro.CDC
{
    /// <summary>
    /// A captured table: its SMO table and its capture instance, whose changes stand in cdc.[Name_CT].
    /// </summary>
    public class TableCDC
    {
        public Table parent;
        /// <summary>
        /// The capture instance, e.g. dbo_Orders
        /// </summary>
        public string Name;
        /// <summary>
        /// When capture began for the table
        /// </summary>
        public DateTime? FirstCapture;

        /// <summary>
        /// Every change since capture began
        /// </summary>
        public TableChangesCollection AllChanges()
        {
            TableChangesCollection changes = new TableChangesCollection(this);
            changes.Initialize();
            return changes;
        }
    }
}
