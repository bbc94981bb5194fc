/*
 * Holds one row read from a table's CDC change table, and can turn such a row into a compiled
 * class. FromReader sorts each column into the CDC metadata fields (start LSN, sequence value,
 * operation, update mask). Every other column goes into ModifiedValues, keyed by column name and
 * tagged with the reader's field type. FromTableChanges generates C# source from one row's column
 * names and types. The source is for a class implementing IModifiedTable with one nullable
 * property per captured column that reads back from ModifiedValues, and it is compiled in memory.
 * Start maps the row's start LSN to a time through the parent table's database.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using www.evneren.ro.CDC;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
namespace www.evneren.ro.CDC
{
    public class TableChanges
    {

        /// <summary>
        /// Both Start and the generated class name are reached through this reference.
        /// </summary>
        public TableCDC parent;
        public Operation SQLOperation;
        public byte[] update_mask;
        /// <summary>
        /// Keys are the raw column names, and the generated properties look values up with those
        /// same keys.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, ResultTable> ModifiedValues;
        private byte[] _start_lsn;
        public byte[] start_lsn {
            get { return _start_lsn; }
            internal set { _start_lsn = value; }
        }
        private byte[] _seqval;
        public byte[] seqval {
            get { return _seqval; }
            internal set { _seqval = value; }
        }
        public TableChanges(TableCDC cdc)
        {
            this.parent = cdc;
            ModifiedValues = new System.Collections.Generic.Dictionary<string, ResultTable>();
        }
        public DateTime Start {
            // Each read runs a query. Because .Value is used, an LSN the database cannot map to a
            // time throws InvalidOperationException.
            get { return SQLHelperLSN.LSN2Time(start_lsn,parent.parent.Parent.Name).Value; }
        }
        internal void FromReader(SqlDataReader sr)
        {
            for (int i = 0; i < sr.FieldCount; i++)
            {
                switch (sr.GetName(i))
                {
                    // Nothing is stored for this column.
                    case "__$end_lsn":
                        break;
                    case "__$start_lsn":
                        this.start_lsn = SqlUtilities<byte[]>.GetValueOrDefault(sr["__$start_lsn"]);
                        break;
                    case "__$seqval":
                        this.seqval = SqlUtilities<byte[]>.GetValueOrDefault(sr["__$seqval"]);
                        break;
                    case "__$operation":
                        // The value goes through int conversion and then a cast to Operation, so
                        // the stored codes must line up with that enum's values.
                        this.SQLOperation = (Operation) SqlUtilities<int>.GetValueOrDefault(sr["__$operation"]);
                        break;
                    case "__$update_mask":
                        this.update_mask =  SqlUtilities<byte[]>.GetValueOrDefault(sr["__$update_mask"]);
                        break;
                    default:
                        // The reader's field type is stored rather than the value's type, so a
                        // NULL value still carries its column type. Dictionary.Add throws on a
                        // repeated column name.
                        this.ModifiedValues.Add(sr.GetName(i),
                            new ResultTable()
                            {
                                columnType = sr.GetFieldType(i),
                                Value = sr[i]
                            }
                            );
                        break;
                }// end switch


            }
        }


        /// <summary>
        /// Builds an identifier by replacing every character that is not a letter or digit with an
        /// underscore, then prefixing A when the result does not start with a letter. Example: "2nd
        /// col" becomes "A2nd_col" and "_id" becomes "A_id". Different names can map to the same
        /// result, for example "a b" and "a-b" both give "a_b". An empty name throws, because index
        /// 0 does not exist.
        /// </summary>
        public static string NamePropertyOrClass(string name)  
        {
            char[] stArr = name.ToCharArray();
            name = "";
            foreach (char c in stArr)
            {
                if (Char.IsLetterOrDigit(c))
                    name += c;
                else
                    name += '_';
            }

            if (!Char.IsLetter(name, 0))
                name = "A" + name;

            return name;

        }
        /// <summary>
        /// Create dynamically a class / assembly from a table with changes
        /// </summary>
        /// <param name="tc"></param>
        /// <param name="NameClass"></param>
        /// <returns></returns>
        public static Assembly FromTableChanges(TableChanges tc, out string NameClass)
        {
            CSharpCodeProvider objCSharpCodeProvider = new CSharpCodeProvider();

            // The references are resolved by file name. The generated code names IModifiedTable,
            // TableChanges and ResultTable, so they must be found in CDCObjects.dll.
            string[] references = { "System.dll", "CDCObjects.dll" };
            CompilerParameters cp = new CompilerParameters(references);

            // Example: a parent named "Order Items" gives InheritTC_Order_Items.
            NameClass = "InheritTC_" + NamePropertyOrClass(tc.parent.Name);

            // The fixed part builds ModifiedDate from Start and SQLOperation from the enum name.
            // Their setters discard the value they are given.
            string s = " public class " + NameClass
                + " : www.evneren.ro.CDC.IModifiedTable\r\n                {\r\n                    private www.evneren.ro.CDC.TableChanges  m_TC;\r\n                    public " + NameClass + "(www.evneren.ro.CDC.TableChanges tc)                        \r\n                    {\r\n                        m_TC=tc;\r\n                    }\r\n            \r\n                    public System.DateTime ModifiedDate\r\n                    {\r\n                        get{return m_TC.Start;}\r\n                        set{string g=value.ToString();}//maybe later?\r\n                    }\r\n                    public string SQLOperation\r\n                    {\r\n                        get{return m_TC.SQLOperation.ToString();}\r\n                        set{string g=value.ToString();}//maybe later?\r\n                    }\r\n                    ";

            foreach (string ColumnName in tc.ModifiedValues.Keys)
            {
                ResultTable ObjectTableChanged = tc.ModifiedValues[ColumnName];
                s = s + System.Environment.NewLine;
                string ColumnType = ObjectTableChanged.columnType.FullName;
                // Value types get a ? so that a NULL column can come back as null. For example,
                // System.Int32 becomes System.Int32?, while System.String stays as it is.
                if (ObjectTableChanged.columnType.IsValueType)
                {
                    ColumnType = ColumnType + "?";
                }
                // The property takes the cleaned name, while the getter below looks up the raw
                // name, so the two must stay in step with the keys FromReader stored.
                s += "public " + ColumnType + " " + TableChanges.NamePropertyOrClass(ColumnName);
                s += System.Environment.NewLine;
                s += "{";
                s += System.Environment.NewLine;
                s += "get {";
                s = s + " www.evneren.ro.CDC.ResultTable o = m_TC.ModifiedValues[\"" + ColumnName + "\"] as www.evneren.ro.CDC.ResultTable; ";
                // The cast is to the non-nullable type, which then converts implicitly to the
                // nullable property type.
                s = s + " if (o.Value != null && o.Value != System.DBNull.Value) \r\n                        {\r\n                        return (" + ObjectTableChanged.columnType.FullName + ") o.Value ;\r\n                        } else \r\n                        {\r\n                            return null;\r\n                        }";
                s += "} //end get";
                s += System.Environment.NewLine;
                s += "}";
            }
            s = s + "    }";
            // Generate a class library.
            cp.GenerateExecutable = false;

           
            // Keep the assembly in memory.
            cp.GenerateInMemory = true;

            // Generate debug information.
            cp.IncludeDebugInformation = true;

            // Only the first compiler error's text goes into the exception.
            CompilerResults cr = objCSharpCodeProvider.CompileAssemblyFromSource(cp, s);
            if (cr.Errors.HasErrors)
                throw new System.Exception("error generate" + cr.Errors[0].ErrorText);
            // Every call compiles and loads a new in-memory assembly.
            return cr.CompiledAssembly;
        }
    }


}
