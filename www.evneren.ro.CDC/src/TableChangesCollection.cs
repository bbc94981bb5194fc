/*
 * A list of change rows for one captured table between two dates. It can be loaded from the CDC
 * change table, projected into generated objects, and replayed backwards into a copy of the table.
 * Initialize maps the date range to LSN bounds, reads every matching row of the change table in
 * LSN order, and builds a TableChanges for each. InheritedData compiles one class from the first
 * row's columns and wraps every row in it. RestoreTableToDate copies the live table into a new
 * table. It then undoes, newest first, each change at or after the target date through generated
 * insert, delete and update statements, all in one transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
namespace www.evneren.ro.CDC
{
    public class TableChangesCollection : System.Collections.Generic.List<TableChanges>
    {
        private DateTime _dateBegin;
        public DateTime dateBegin {
            get { return _dateBegin; }
            set { _dateBegin = value; }
        }
        private DateTime _dateEnd;
        public DateTime dateEnd {
            get { return _dateEnd; }
            set { _dateEnd = value; }
        }


        /// <summary>
        /// Its parent is the SMO table, and that table's Parent supplies the database name used in
        /// every query here.
        /// </summary>
        private TableCDC _tCDC;
        public TableCDC tCDC {
            get { return _tCDC; }
            internal set { _tCDC = value; }
        }

        public TableChangesCollection(DateTime Begin, DateTime End, TableCDC cdc)
        {
            this.dateBegin = Begin;
            this.dateEnd = End;
            this.tCDC = cdc;
        }
        /// <summary>
        /// An open end is stored as DateTime.MaxValue, and Initialize later replaces it with a real
        /// date.
        /// </summary>
        public TableChangesCollection(DateTime Begin, TableCDC cdc)
            : this(Begin, DateTime.MaxValue, cdc)
        {
        }
        /// <summary>
        /// Starts the range at the table's first capture time, with no upper bound.
        /// </summary>
        public TableChangesCollection(TableCDC cdc)
            : this(cdc.FirstCapture.Value, cdc)
        {
        }
        /// <summary>
        /// Filling collection with changes in the database 
        /// </summary>

        public void Initialize()
        {
            // MaxValue means no upper bound, so it is swapped for now plus one day. That gives the
            // time-to-LSN mapping a real date that lies after every change made so far.
            DateTime _DateEnd = dateEnd == DateTime.MaxValue ? DateTime.Now.AddDays(1) : dateEnd;
            // Each bound is fetched over its own connection before the change table is read.
            byte[] frm = SQLHelperLSN.LSN_Start(dateBegin, this.tCDC.parent.Parent.Name);
            byte[] to = SQLHelperLSN.LSN_END(_DateEnd, this.tCDC.parent.Parent.Name);
            using  (SqlConnection sc = new SqlConnection())
            {
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();

                using(SqlCommand scm = new SqlCommand()) {
                    // The change table is named from tCDC.Name plus _CT in the cdc schema of the
                    // table's database, with ] doubled in both names.
                    scm.CommandType = CommandType.Text;
                    // Rows come in ascending LSN order, which RestoreTableToDate walks backwards.
                    scm.CommandText = "SELECT * FROM [" + tCDC.parent.Parent.Name.Replace("]", "]]") + "].cdc.[" + tCDC.Name.Replace("]", "]]") + "_CT] t\r\n                where \r\n                (t.__$start_lsn <= @to_lsn)\r\n\t\t                and (t.__$start_lsn >= @from_lsn)\r\n                order by t.__$start_lsn, t.__$seqval, t.__$operation";
                    // No LSN inside the range comes back as null, which is sent as NULL and matches no row.
                    scm.Parameters.AddWithValue("from_lsn", SQLHelperLSN.Null2DBNull(frm));
                    scm.Parameters.AddWithValue("to_lsn", SQLHelperLSN.Null2DBNull(to));

                    scm.Connection = sc;
                    using (SqlDataReader sRead = scm.ExecuteReader())
                    {
                        while (sRead.Read())
                        {
                            TableChanges t = new TableChanges(this.tCDC);
                            t.FromReader(sRead);
                            // Rows are appended, so calling Initialize a second time adds every
                            // row again.
                            this.Add(t);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Generates the object given a changes collection; it will appear as an interface IModifiedTable containing ModifiedValues
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<object> InheritedData()
        {
            string className;
            // Returns null, not an empty list, when there are no rows.
            if (this.Count == 0) return null;
            // The class shape comes from the first row only. Rows loaded by one Initialize all
            // share the same columns, since they come from one SELECT *.
            Assembly AssemblyFile = TableChanges.FromTableChanges(this[0], out className);
            List<object> ts = new List<object>();
            this.ForEach(
                delegate(TableChanges t)
                {
                    // The generated source declares exactly one class, so index 0 is that class.
                    // Its constructor takes the row.
                    ts.Add(Activator.CreateInstance(AssemblyFile.GetExportedTypes()[0], t));
                });
            return ts;
        }
        /// <summary>
        /// TableCDC.AllChanges().RestoreTableToDate(dateToRestore,"new_table_name")
        /// </summary>
        /// <param name="DateToRestore"></param>
        /// <param name="NewNameTable"></param>
        public void RestoreTableToDate(DateTime DateToRestore,string NewNameTable)
        {
            // An identity primary key is required because deleted rows are re-inserted with
            // identity_insert on, and rows are matched by that key. This check runs even when the
            // list is empty.
            if (!TableHelper.HasPrimaryKeyIdentity(this.tCDC.parent))
                throw new ArgumentException(" no primary key identity for table " + this.tCDC.parent.Name);
            // Every command starts with use of the table's database, so the new table name
            // resolves there.
            string command = "use [" + this.tCDC.parent.Parent.Name.Replace("]", "]]") + "];";
            // With no changes the method returns at once, and not even the copy is made.
            if (this.Count == 0) return;
            // ts[i] and this[i] refer to the same change because InheritedData wraps the rows in
            // list order.
            System.Collections.Generic.List<object> ts = InheritedData();
            Type t = ts[0].GetType();
            // Only the first key column is used, so the key is treated as a single column.
            string PKName = TableHelper.PrimaryKey(this.tCDC.parent).IndexedColumns[0].Name;
            string PKNameClass = TableChanges.NamePropertyOrClass(PKName);
            string PKNameSQL = "[" + PKName.Replace("]", "]]") + "]";
            string NewNameTableSQL = "[" + NewNameTable.Replace("]", "]]") + "]";
            string SQLInsert;
            string SQLUpdate;
            string SQLDelete;
            SQLInsert = "set identity_insert " + NewNameTableSQL + " on;";
            SQLInsert += " insert into " + NewNameTableSQL + @"(";
            string sqlValues = @" values(";
            string sqlUpdate = "update " + NewNameTableSQL + " set ";
            // Parameter names are the cleaned property names, the same keys as the getters
            // collected below.
            SQLDelete = "delete from " + NewNameTableSQL + " where " + PKNameSQL + "= @" + PKNameClass;
            System.Collections.Generic.Dictionary<string, MethodInfo> dynamicGetMethods;
            dynamicGetMethods = new Dictionary<string, MethodInfo>();
            // One pass over the live table's columns builds the insert column list, the values
            // list and the update SET list. It also maps each cleaned name to its generated
            // getter. Every live column must have a generated property, so every column must be
            // among the captured ones.
            foreach (Column c in this.tCDC.parent.Columns)
            {
                string columnSQL = "[" + c.Name.Replace("]", "]]") + "]";
                SQLInsert += columnSQL + ",";
                sqlValues += "@"+TableChanges.NamePropertyOrClass(c.Name) + ",";
                // The key column is left out of the SET list, so an undo never changes a row's
                // key.
                if (c.Name != PKName)
                {
                    sqlUpdate += columnSQL + "=@" + TableChanges.NamePropertyOrClass(c.Name) + ",";
                }
                dynamicGetMethods.Add(TableChanges.NamePropertyOrClass(c.Name), t.GetProperty(TableChanges.NamePropertyOrClass(c.Name)).GetGetMethod());
            }
            // Each list ends in a trailing comma that is cut here. Example for columns Id and
            // Name: insert into [new]([Id],[Name]) values(@Id,@Name), and update [new] set
            // [Name]=@Name where [Id] = @Id.
            sqlUpdate = sqlUpdate.Substring(0, sqlUpdate.Length - 1);
            sqlValues = sqlValues.Substring(0, sqlValues.Length - 1);
            SQLInsert = SQLInsert.Substring(0, SQLInsert.Length - 1);
            SQLInsert += ")" + sqlValues + ")";
            SQLUpdate = sqlUpdate + " where " + PKNameSQL + " = @" + PKNameClass;
            using (SqlConnection sc = new SqlConnection())
            {
                sc.ConnectionString = SQLHelperLSN.ConnectionString;
                sc.Open();
                using (SqlTransaction sct = sc.BeginTransaction())
                {
                    using (SqlCommand createTable = new SqlCommand())
                    {
                        createTable.CommandType = CommandType.Text;
                        // SELECT INTO creates the new table from the live table's current rows
                        // inside the transaction. It fails if a table with that name already
                        // exists.
                        createTable.CommandText = command + @"select * into " + NewNameTableSQL + " from  [" + this.tCDC.parent.Name.Replace("]", "]]") + "]";
                        createTable.Connection = sc;
                        createTable.Transaction = sct;
                        createTable.ExecuteNonQuery();
                    }
                    // Walks from the newest change back to the oldest, so each undo applies to the
                    // state that the later changes left behind. Start runs a mapping query for
                    // every row visited.
                    for (int i = ts.Count - 1; i >= 0; i--)
                    {
                        // Stops at the first change older than the date; Initialize reads the
                        // list in ascending LSN order.
                        if (this[i].Start < DateToRestore)
                            break;
                        using (SqlCommand scm = new SqlCommand())
                        {
                            scm.CommandType = CommandType.Text;
                            // Each change is reversed: a delete is re-inserted, an insert deleted,
                            // and the before-image of an update (ModifiedValue) rewrites the row.
                            // Update here skips the after-image row.
                            switch (this[i].SQLOperation)
                            {
                                case Operation.Delete:
                                    scm.CommandText = command + SQLInsert;
                                    foreach (string p in dynamicGetMethods.Keys)
                                    {
                                        // Every captured column value is bound, with null sent as
                                        // DBNull so that NULL columns go back in as NULL.
                                        scm.Parameters.AddWithValue(p, SQLHelperLSN.Null2DBNull(dynamicGetMethods[p].Invoke(ts[i], null)));
                                    }
                                    break;
                                case Operation.Insert:
                                    scm.CommandText = command + SQLDelete;
                                    // Removing the row that the insert added needs only its key.
                                    scm.Parameters.AddWithValue(PKNameClass, SQLHelperLSN.Null2DBNull(dynamicGetMethods[PKNameClass].Invoke(ts[i], null)));
                                    break;
                                case Operation.Update: continue;
                                case Operation.ModifiedValue:
                                    scm.CommandText = command + SQLUpdate;
                                    foreach (string p in dynamicGetMethods.Keys)
                                    {
                                        scm.Parameters.AddWithValue(
                                            p, SQLHelperLSN.Null2DBNull(dynamicGetMethods[p].Invoke(ts[i], null)));
                                    }
                                    break;
                                // For any other operation value the command has no text, and
                                // ExecuteNonQuery throws.
                                default: break;
                            }
                            scm.Connection = sc;
                            scm.Transaction = sct;
                            // Each undo must touch exactly one row. Any other count throws, and
                            // the transaction is disposed without a commit, which rolls back the
                            // new table and every earlier undo.
                            int setCount = scm.ExecuteNonQuery();
                            if (setCount != 1)
                                throw new ArgumentException(" not 1 row, but " + setCount + " modified");
                        }
                    }
                    // Reached only after every undo in the range has succeeded.
                    sct.Commit();
                }
            }


        }
    }
}
