/*
 * Integration tests that drive the change-capture library against live SQL Server instances named
 * by the CDC_SERVER and CDC_EXPRESS_SERVER environment variables. The static constructor creates
 * the Jobs, Catalog and Toggle databases once per process, and every test builds its own uniquely
 * named table or schema inside them. Connect opens an SMO server, and Sql calls it before running
 * text through SQLHelperLSN. The test reading SQLHelperLSN.ConnectionString calls Connect first in
 * the same way. Most tests make a table, change it with plain SQL, then check what the library
 * reads back.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;
using www.evneren.ro.CDC;
using Xunit;

namespace test
{
    /// <summary>
    /// Each job of the library as a caller runs it, against the SQL Server stand-ins named by
    /// CDC_SERVER and CDC_EXPRESS_SERVER (see test.sh).
    /// </summary>
    public class JobsTests
    {
        /// <summary>
        /// Null when the variable is unset; Connect then passes that null straight to the Server
        /// constructor.
        /// </summary>
        static readonly string ServerName = Environment.GetEnvironmentVariable("CDC_SERVER");
        static readonly string ExpressName = Environment.GetEnvironmentVariable("CDC_EXPRESS_SERVER");

        /// <summary>
        /// Runs before the first test touches the class, so the three databases exist before any
        /// table is made in them.
        /// </summary>
        static JobsTests()
        {
            Sql("create database Jobs; create database Catalog; create database Toggle");
        }

        static Server Connect()
        {
            Server s = new Server(ServerName);
            s.InitializeConnection();
            return s;
        }

        static void Sql(string text)
        {
            // The returned server is discarded; the call is kept only so Connect runs before
            // SQLHelperLSN executes the text.
            Connect();
            SQLHelperLSN.ExecuteNonQuery(text);
        }

        /// <summary>A table Id int identity primary key, Name, Qty in Jobs, captured when asked.</summary>
        static FacadeCDC NewTable(string name, bool capture = true)
        {
            // Qty has no not null, so it is a nullable column, which InheritedData_TypedObjects
            // relies on when it expects int?.
            Sql("use Jobs; create table " + name + "(Id int identity(1,1) primary key, Name nvarchar(50), Qty int)");
            FacadeCDC f = new FacadeCDC { ServerName = ServerName, DatabaseName = "Jobs", TableName = name };
            if (capture) f.EnableCDC();
            return f;
        }

        /// <summary>Two inserts, an update of the first row and a delete of the second.</summary>
        static FacadeCDC Changed(string name)
        {
            FacadeCDC f = NewTable(name);
            // Row 1 is ('a', 1) and row 2 is ('b', 2); row 1's Qty then goes from 1 to 5, and row
            // 2 is deleted.
            Sql("use Jobs; insert into " + name + "(Name, Qty) values('a', 1), ('b', 2); update " + name + " set Qty = 5 where Id = 1; delete from " + name + " where Id = 2");
            return f;
        }

        /// <summary>
        /// Opens a new connection on each call, so the SMO table reflects the current catalog.
        /// </summary>
        static Table Table(string name) => Connect().Databases["Jobs"].Tables[name];

        [Fact]
        public void EnableCDC_CapturesTableAndDatabase()
        {
            NewTable("Enabled");
            Assert.True(TableHelper.IsCDCEnabled(Table("Enabled")));
            Assert.True(www.evneren.ro.CDC.Databasehelper.IsCDCEnabled(Table("Enabled").Parent));
        }

        [Fact]
        public void Changes_InOrderWithValues()
        {
            TableChangesCollection changes = Changed("Orders").Changes();
            // The update yields two entries, its before image (ModifiedValue) and its after image
            // (Update), so three statements give five changes.
            Assert.Equal(new[] { Operation.Insert, Operation.Insert, Operation.ModifiedValue, Operation.Update, Operation.Delete }, changes.Select(c => c.SQLOperation).ToArray());
            // Traced from Changed: insert a gives 1, insert b gives 2, the before image gives 1,
            // the after image gives 5, and the delete of b gives 2.
            Assert.Equal(new object[] { 1, 2, 1, 5, 2 }, changes.Select(c => c.ModifiedValues["Qty"].Value));
            Assert.Equal("b", changes[4].ModifiedValues["Name"].Value);
        }

        [Fact]
        public void Changes_NullWhenNotCaptured()
        {
            // Passing false skips EnableCDC, and the test expects Changes to return null rather
            // than an empty collection.
            Assert.Null(NewTable("Plain", false).Changes());
        }

        [Fact]
        public void Initialize_OnlyChangesBetweenDates()
        {
            NewTable("Dated");
            Sql("use Jobs; insert into Dated(Name) values('before')");
            // Each sleep of just over a second puts the three inserts in different seconds, so
            // begin and end fall strictly between them.
            Thread.Sleep(1100);
            DateTime begin = DateTime.Now;
            Sql("use Jobs; insert into Dated(Name) values('inside')");
            Thread.Sleep(1100);
            DateTime end = DateTime.Now;
            Sql("use Jobs; insert into Dated(Name) values('after')");
            TableChangesCollection between = new TableChangesCollection(begin, end, TableHelper.TableCDC(Table("Dated")));
            between.Initialize();
            Assert.Equal(new object[] { "inside" }, between.Select(c => c.ModifiedValues["Name"].Value));
            TableChangesCollection since = new TableChangesCollection(begin, TableHelper.TableCDC(Table("Dated")));
            since.Initialize();
            Assert.Equal(new object[] { "inside", "after" }, since.Select(c => c.ModifiedValues["Name"].Value));
            // A start two seconds in the future comes after every insert, so the test expects an
            // empty collection.
            TableChangesCollection later = new TableChangesCollection(DateTime.Now.AddSeconds(2), TableHelper.TableCDC(Table("Dated")));
            later.Initialize();
            Assert.Empty(later);
        }

        [Fact]
        public void InheritedData_TypedObjects()
        {
            var data = Changed("Typed").Changes().InheritedData();
            IModifiedTable first = Assert.IsAssignableFrom<IModifiedTable>(data[0]);
            Assert.Equal("Insert", first.SQLOperation);
            // The window allows for the time spent between the inserts and the assertion.
            Assert.InRange(first.ModifiedDate, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // The generated type carries the column as int? because the Qty column allows nulls.
            Assert.Equal(typeof(int?), data[0].GetType().GetProperty("Qty").PropertyType);
            Assert.Equal(new object[] { 1, 2, 1, 5, 2 }, data.Select(o => o.GetType().GetProperty("Qty").GetValue(o, null)));
        }

        [Fact]
        public void RestoreTableToDate_RowsAsTheyStood()
        {
            FacadeCDC f = NewTable("Stock");
            Sql("use Jobs; insert into Stock(Name, Qty) values('a', 1), ('b', 2), ('c', 3)");
            // A change's Start comes back to the second, so the date is a whole second after the inserts.
            Thread.Sleep(1100);
            // Drops the fraction of a second: 10:00:05.730 less 0.730 s gives 10:00:05.000, which
            // still falls after the inserts because of the sleep.
            DateTime date = DateTime.Now.AddTicks(-(DateTime.Now.Ticks % TimeSpan.TicksPerSecond));
            Sql("use Jobs; update Stock set Qty = 10 where Id = 1; delete from Stock where Id = 2; insert into Stock(Name, Qty) values('d', 4)");
            // The restored table should hold the three rows as they stood before the update, the
            // delete and the insert of 'd'.
            f.Changes().RestoreTableToDate(date, "StockThen");
            Connect();
            using (SqlConnection c = new SqlConnection(SQLHelperLSN.ConnectionString))
            using (SqlCommand command = new SqlCommand("select Id, Name, Qty from Jobs.dbo.StockThen order by Id", c))
            {
                c.Open();
                using (SqlDataReader r = command.ExecuteReader())
                    foreach (string row in new[] { "1:a:1", "2:b:2", "3:c:3" })
                    {
                        Assert.True(r.Read());
                        Assert.Equal(row, r[0] + ":" + r[1] + ":" + r[2]);
                    }
            }
        }

        [Fact]
        public void RestoreTableToDate_RefusesTableWithoutIdentityKey()
        {
            Sql("use Jobs; create table NoIdentity(Id int primary key, Name nvarchar(50))");
            FacadeCDC f = new FacadeCDC { ServerName = ServerName, DatabaseName = "Jobs", TableName = "NoIdentity" };
            f.EnableCDC();
            Sql("use Jobs; insert into NoIdentity values(1, 'a')");
            // Id is a primary key without identity, so HasPrimaryKeyIdentity is false, and the
            // test expects RestoreTableToDate to throw ArgumentException.
            Assert.Throws<ArgumentException>(() => f.Changes().RestoreTableToDate(DateTime.Now, "NoIdentityThen"));
        }

        [Fact]
        public void ModifyCDC_TurnsDatabaseCaptureOnAndOff()
        {
            Database d = Connect().Databases["Toggle"];
            // Capture is turned on and off twice, so each ModifyCDC call is checked against a
            // state that the previous call changed.
            www.evneren.ro.CDC.Databasehelper.ModifyCDC(d, true);
            Assert.True(www.evneren.ro.CDC.Databasehelper.IsCDCEnabled(d));
            www.evneren.ro.CDC.Databasehelper.ModifyCDC(d, false);
            Assert.False(www.evneren.ro.CDC.Databasehelper.IsCDCEnabled(d));
            Databasehelper.ModifyCDC(d, true);
            Assert.True(Databasehelper.IsCDCEnabled(d));
            Databasehelper.ModifyCDC(d, false);
            Assert.False(Databasehelper.IsCDCEnabled(d));
        }

        [Fact]
        public void GetValueOrDefault_NullableAndGuid()
        {
            Guid g = Guid.NewGuid();
            Assert.Equal(5, www.evneren.ro.CDC.SqlUtilities<int?>.GetValueOrDefault(5));
            Assert.Equal(g, www.evneren.ro.CDC.SqlUtilities<Guid>.GetValueOrDefault(g));
            Assert.Equal(5, SqlUtilities<int?>.GetValueOrDefault(5));
            Assert.Equal(g, SqlUtilities<Guid?>.GetValueOrDefault(g));
        }

        [Fact]
        public void Tables_NonSystemNonSchemaAndFromID()
        {
            // Items lives in dbo and Things in schema other; enabling capture also adds the
            // database's cdc tables, which NonSystemTables is expected to leave out.
            Sql("use Catalog; create table Items(Id int identity(1,1) primary key); create schema other; create table other.Things(Id int); exec Catalog.sys.sp_cdc_enable_db");
            Database d = Connect().Databases["Catalog"];
            Assert.Equal(new[] { "Items", "Things" }, www.evneren.ro.CDC.Databasehelper.NonSystemTables(d).Select(t => t.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Items" }, www.evneren.ro.CDC.Databasehelper.NonSystemOrSchema(d, "other").Select(t => t.Name));
            Assert.Equal("Items", www.evneren.ro.CDC.Databasehelper.FromID(d, d.Tables["Items"].ID).Name);
            // No table has object ID -1, so FromID is expected to return null.
            Assert.Null(www.evneren.ro.CDC.Databasehelper.FromID(d, -1));
        }

        [Fact]
        public void ServerHelper_ReadyServer()
        {
            Server s = Connect();
            // IsCDCEnabled checks the version first, then the edition, then whether Agent runs, so
            // OK means all three checks passed.
            Assert.True(ServerHelper.IsCDCEnabled(s, out eServerCDC status));
            Assert.Equal(eServerCDC.OK, status);
            // The server is already ready, so EnableCDC returns true at its first check without
            // starting Agent.
            Assert.True(ServerHelper.EnableCDC(s));
        }

        [Fact]
        public void JobServer_AgentRunning()
        {
            Server s = Connect();
            // The expected service name is the default instance's Agent service name.
            Assert.Equal("SQLSERVERAGENT", s.JobServer.ServiceName());
            Assert.True(s.JobServer.IsRunning());
            Assert.True(s.JobServer.StartAgent());
        }

        [Fact]
        public void ExpressServer_CannotCapture()
        {
            FacadeCDC f = new FacadeCDC { ServerName = ExpressName, DatabaseName = "master", TableName = "t" };
            // IsCDCEnabled checks the edition before Agent, so this server is expected to report
            // the Express case rather than a stopped Agent.
            Assert.Contains("Express", Assert.Throws<ExceptionServer>(() => f.Changes()).Message);
            Server s = new Server(ExpressName);
            s.InitializeConnection();
            Assert.False(s.JobServer.IsRunning());
            // The expected name is the Agent service name for the instance named SQLEXPRESS.
            Assert.Equal("SQLAgent$SQLEXPRESS", s.JobServer.ServiceName());
        }

        [Fact]
        public void NamePropertyOrClass_Identifiers()
        {
            // A leading digit gets an A prefix and a space becomes an underscore; the dot in
            // "Order.Id" likewise becomes an underscore.
            Assert.Equal("A1st_col", TableChanges.NamePropertyOrClass("1st col"));
            Assert.Equal("Order_Id", TableChanges.NamePropertyOrClass("Order.Id"));
            Assert.ThrowsAny<ArgumentException>(() => TableChanges.NamePropertyOrClass(""));
        }

        [Fact]
        public void GetCDCData_InPowerShell()
        {
            Changed("Shell");
            string module = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CDCPS.dll");
            // Get-CDCData is called once with positional arguments and once with named ones; both
            // should see the same five changes.
            ProcessStartInfo start = new ProcessStartInfo("pwsh", "-NoProfile -Command \"Import-Module '" + module + "'; "
                + "(Get-CDCData '" + ServerName + "' Jobs Shell).Operation -join ','; (Get-CDCData -TableName Shell -DatabaseName Jobs -ServerName '" + ServerName + "').Count\"")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using (Process pwsh = Process.Start(start))
            {
                // Reading standard output to its end before WaitForExit keeps the child process
                // from blocking on a full output pipe.
                string output = pwsh.StandardOutput.ReadToEnd();
                pwsh.WaitForExit();
                // Carriage returns are removed so the comparison passes whether PowerShell ends
                // its lines with \r\n or \n.
                Assert.Equal("Insert,Insert,ModifiedValue,Update,Delete\n5\n", output.Replace("\r", ""));
            }
        }
    }
}
