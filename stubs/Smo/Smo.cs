// Stand-in for SQL Server Management Objects (SMO), which cannot work without a real SQL Server:
// only the members the library calls. Every object reads the server's catalog (sys.databases,
// sys.tables, sys.columns, sys.indexes, ...) through System.Data.SqlClient when asked.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        /// <summary>A connection to the data source with a SQL login; never opened here.</summary>
        public SqlConnection SqlConnectionObject { get; }

        internal ServerConnection(string dataSource)
        {
            SqlConnectionObject = new SqlConnection(new SqlConnectionStringBuilder { DataSource = dataSource, UserID = "sa" }.ConnectionString);
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo.Agent
{
    public class JobServer
    {
        public Server Parent { get; }
        internal JobServer(Server parent) { Parent = parent; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum Edition { PersonalOrDesktopEngine = 1, Standard = 2, EnterpriseOrDeveloper = 3, Express = 4 }

    public enum IndexKeyType { None, DriPrimaryKey, DriUniqueKey }

    public class NamedSmoObject
    {
        public string Name { get; internal set; }
    }

    public class Server : NamedSmoObject
    {
        public ServerConnection ConnectionContext { get; }
        public JobServer JobServer { get; }

        public Server(string name)
        {
            Name = name;
            ConnectionContext = new ServerConnection(name);
            JobServer = new JobServer(this);
        }

        /// <summary>Runs a query whose values are @p0, @p1 ... and returns its rows.</summary>
        internal List<object[]> Query(string sql, params object[] values)
        {
            using (SqlConnection sc = new SqlConnection(ConnectionContext.SqlConnectionObject.ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, sc))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                sc.Open();
                List<object[]> rows = new List<object[]>();
                using (SqlDataReader sdr = command.ExecuteReader())
                    while (sdr.Read())
                    {
                        object[] row = new object[sdr.FieldCount];
                        sdr.GetValues(row);
                        rows.Add(row);
                    }
                return rows;
            }
        }

        private object Property(string name) => Query("select serverproperty(@p0)", name)[0][0];

        /// <summary>Empty for the default instance.</summary>
        public string InstanceName => Property("InstanceName") as string ?? "";
        public string NetName => (string)Property("MachineName");
        public int VersionMajor => int.Parse(((string)Property("ProductVersion")).Split('.')[0]);
        public Edition EngineEdition => (Edition)Convert.ToInt32(Property("EngineEdition"));
        public DatabaseCollection Databases => new DatabaseCollection(this);
    }

    public class DatabaseCollection
    {
        private readonly Server server;
        internal DatabaseCollection(Server s) { server = s; }

        /// <summary>null if the server has no such database</summary>
        public Database this[string name] =>
            server.Query("select name from sys.databases where name = @p0", name).Select(r => new Database(server, (string)r[0])).FirstOrDefault();
    }

    public class Database : NamedSmoObject
    {
        public Server Parent { get; }
        internal Database(Server parent, string name) { Parent = parent; Name = name; }

        /// <summary>The name quoted for three-part names</summary>
        internal string SQL => "[" + Name.Replace("]", "]]") + "]";

        public TableCollection Tables => new TableCollection(Parent.Query(
            "select t.object_id, t.name, s.name, t.is_ms_shipped from " + SQL + ".sys.tables t join " + SQL + ".sys.schemas s on s.schema_id = t.schema_id")
            .Select(r => new Table(this, Convert.ToInt32(r[0]), (string)r[1], (string)r[2], Convert.ToBoolean(r[3]))));
    }

    public class TableCollection : List<Table>
    {
        internal TableCollection(IEnumerable<Table> tables) : base(tables) { }

        /// <summary>The table of that name in dbo, null if none</summary>
        public Table this[string name] => Find(t => t.Schema == "dbo" && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class Table : NamedSmoObject
    {
        public Database Parent { get; }
        public int ID { get; }
        public string Schema { get; }
        public bool IsSystemObject { get; }

        internal Table(Database parent, int id, string name, string schema, bool isSystemObject)
        {
            Parent = parent; ID = id; Name = name; Schema = schema; IsSystemObject = isSystemObject;
        }

        public List<Column> Columns => Parent.Parent.Query(
            "select name, is_identity from " + Parent.SQL + ".sys.columns where object_id = @p0 order by column_id", ID)
            .Select(r => new Column { Name = (string)r[0], Identity = Convert.ToBoolean(r[1]) }).ToList();

        public List<Index> Indexes
        {
            get
            {
                List<object[]> columns = Parent.Parent.Query("select ic.index_id, c.name from " + Parent.SQL + ".sys.index_columns ic join " + Parent.SQL
                    + ".sys.columns c on c.object_id = ic.object_id and c.column_id = ic.column_id where ic.object_id = @p0 order by ic.index_column_id", ID);
                return Parent.Parent.Query("select index_id, is_primary_key from " + Parent.SQL + ".sys.indexes where object_id = @p0", ID)
                    .Select(r => new Index
                    {
                        IndexKeyType = Convert.ToBoolean(r[1]) ? IndexKeyType.DriPrimaryKey : IndexKeyType.None,
                        IndexedColumns = columns.Where(c => Equals(c[0], r[0])).Select(c => new IndexedColumn { Name = (string)c[1] }).ToList()
                    }).ToList();
            }
        }
    }

    public class Column : NamedSmoObject
    {
        public bool Identity { get; internal set; }
    }

    public class Index
    {
        public IndexKeyType IndexKeyType { get; internal set; }
        public List<IndexedColumn> IndexedColumns { get; internal set; }
    }

    public class IndexedColumn : NamedSmoObject { }
}
