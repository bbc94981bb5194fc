/*
 * Registers a PowerShell snap-in and defines a Get-CDCData cmdlet that takes server, database and
 * table names, asks FacadeCDC for that table's captured changes, and reduces each change to its
 * start time and SQL operation name.
 */
using System.ComponentModel;
using System.Management.Automation;
using www.evneren.ro.CDC;
using System.Collections.Generic;

namespace www.evneren.ro.CDCPS
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find and register this snap-in class.
    /// </summary>
    [RunInstaller(true)]
    public class CDCSnapIn : PSSnapIn
    {
        public override string Name { get { return "ChangeDataCapture"; } }
        public override string Vendor { get { return "Jordan Miles"; } }
        public override string Description { get { return "Registers the CmdLets and Providers in this assembly"; } }
    }

    public class DataToShow
    {
        public System.DateTime DateModified;
        public string Operation;
    }

    [Cmdlet(VerbsCommon.Get, "CDCData", SupportsShouldProcess = true)]
    public class GetCaptures : Cmdlet
    {
        private string _server;
        private string _db;
        private string _table;

        [Parameter(Position = 0, Mandatory = true)]
        public string ServerName
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(Position = 1, Mandatory = true)]
        public string DatabaseName
        {
            get { return _db; }
            set { _db = value; }
        }

        [Parameter(Position = 2, Mandatory = true)]
        public string TableName
        {
            get { return _table; }
            set { _table = value; }
        }

        protected override void ProcessRecord()
        {
            // The three mandatory parameters are copied onto the facade before Changes() is
            // called, which then reads them.
            FacadeCDC Fac = new FacadeCDC();
            Fac.ServerName = ServerName;
            Fac.DatabaseName = DatabaseName;
            Fac.TableName = TableName;

            List<DataToShow> Rezultat = new List<DataToShow>();

            foreach (TableChanges item in Fac.Changes())
            {
                // Start becomes DateModified, and the operation value is turned into its string
                // name.
                Rezultat.Add(new DataToShow { DateModified = item.Start, Operation = item.SQLOperation.ToString() });
            }
            // Passing the list without enumeration emits it as one pipeline object rather than one
            // object per change.
            WriteObject(Rezultat);
        }
    }
}
