/*
 * Exposes a SQLite database file to COM clients and .NET callers through the IDB interface,
 * building each SQL statement by concatenating caller-supplied fragments. Init runs from a
 * constructor or from SetDB and stores the path, the read-only flag and a hashed password in an
 * SQLiteConnection that it does not open. Each public operation then opens that connection through
 * OpenDB, runs one command and closes it in a finally block. Query results are rendered by the
 * getColumnRow helpers as a brace-delimited string, a delimited string, nested arrays, lists or
 * XML. Failures are written to the optional shared Logger and then rethrown by LogException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValvoVex.DataBase.Properties;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Xml;
using System.Threading;

namespace ValvoVex.DataBase {

    public delegate void ErrorDelegate(String message);

    /// <summary>
    /// COM callers bind through IDispatch; the GUID identifies this interface and each DispId
    /// identifies one member to them.
    /// </summary>
    [Guid("052D7252-51C7-4D6E-B870-6363BB1E9C80"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDB {

        [DispId(1)]
        int CreateTable(string table, string values);

        [DispId(2)]
        int InsertValue(string table, string cols, string values);

        [DispId(3)]
        int InsertValue(string table, string values);

        [DispId(4)]
        int InsertValueGetPK(string table, string values);
        
        [DispId(5)]
        int ExecuteNonQuery(string stmt);
                
        [DispId(6)]
        string ExecuteScalarString(string select, string from);

        [DispId(7)]
        Int32 ExecuteScalarInt(string select, string from);
        
        [DispId(8)]
        String ExecuteReader(string select, string from);

        [DispId(9)]
        String ExecuteReaderDelim(string select, string from, string delim);

        [DispId(10)]
        int DropTableIFExists(string table);

        [DispId(11)]
        int SetDB(string dir, string fileName, bool breadonly, bool bnew, bool bLog, string password);

        [DispId(12)]
        Array ExecuteReaderArray(string select, string from);

        [DispId(13)]
        int ChangePwd(string database, string password);

        /// <summary>
        /// Members marked ComVisible(false) use ArrayList, generic dictionary or DataTable types
        /// and are hidden from COM, so only managed callers reach them.
        /// </summary>
        [ComVisible(false)]
        ArrayList ExecuteReaderCollection(string select, string from);

        [ComVisible(false)]
        IDictionary<string, string> getTableColumnNameAndType(string tableName);

        [ComVisible(false)]
        DataTable getDataTable (string tableName);

        [ComVisible(false)]
        String ExecuteReaderXML(string select, string from);
    }

    /// <summary>
    /// ClassInterfaceType.None means COM clients see only IDB and no generated class interface;
    /// late-bound clients create the object by this ProgId.
    /// </summary>
    [ComVisible(true), ProgId("ValvoVex.DataBase")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("4801A325-D988-467C-9293-8D8E17D6FF03")]
    public class DB : IDB {
        /// <summary>
        /// Created unopened by Init or replaced by ChangePwd, then opened and closed around every
        /// single operation; it is null until one of those two has run.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Copy of the thread culture with "." as decimal separator, swapped in while results are
        /// read so that a double such as 3.5 is formatted and parsed as "3.5" even under a culture
        /// that writes "3,5".
        /// </summary>
        private CultureInfo customCulture;
        private ILogger log;
        /// <summary>
        /// Thread culture captured when the object was constructed or last initialised; the finally
        /// blocks restore this value, not the culture the thread had when the call began.
        /// </summary>
        private CultureInfo oldCulture;
        /// <summary>
        /// 64-byte SHA-512 hash from getPassword, passed to SetPassword and ChangePassword in place
        /// of the plain text.
        /// </summary>
        private byte[] passwordBytes;
        private string passwordString;

        /// <summary>
        /// Sets up only the two cultures; connection stays null, so SetDB must be called before any
        /// query or statement.
        /// </summary>
        public DB() {
            oldCulture = Thread.CurrentThread.CurrentCulture;
            customCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
        }
               
        /// <summary>
        /// The chained overloads fill in defaults: read-only true, bnew false, logging off and an
        /// empty password.
        /// </summary>
        public DB(string dir, string fileName) : this(dir, fileName, true) {
        }

        public DB(string dir, string fileName, bool bReadOnly) 
            : this(dir, fileName, bReadOnly, false) {
        }
       
        public DB(string dir, string fileName, bool bReadOnly, bool bnew) 
            : this(dir, fileName, bReadOnly, bnew, false) {
        }

        public DB(string dir, string fileName, bool bReadOnly, bool bnew, bool bLog)
            : this(dir, fileName, bReadOnly, bnew, bLog, "") {
        }

        public DB(string dir, string fileName, bool bReadOnly, bool bnew, bool bLog, string password) {
            Init(dir, fileName, bReadOnly, bnew, bLog, password);
        }
        
        public string FileName { get;  set; }
        /// <summary>
        /// Assigning a password recomputes passwordBytes at once, using the FileName value current
        /// at that moment, so changing FileName later does not change the stored hash.
        /// </summary>
        public string Password {
            get { return passwordString; }
            set {
                passwordString = value;
                passwordBytes = getPassword();
            }
        }

        /// <summary>
        /// Reset to false at the start of each ExecuteScalar call and set to true when one fails,
        /// just before the exception is rethrown.
        /// </summary>
        public bool ScalarError { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Toggles encryption of the file at database, a full path used as given. It first opens
        /// the file without a key and, if password is non-empty, encrypts it with the hash,
        /// returning 1. If that throws, it reopens with the hashed key, removes encryption, clears
        /// Password and returns 2. The connection field stays pointed at this file, without the
        /// read-only option, for later calls. The hash also covers FileName, so FileName must match
        /// the value used when the file was encrypted.
        /// </summary>
        public int ChangePwd(string database, string password) {
            try {
                string connString = "Data Source=" + database + "; Version=3;";
                // password from inside to outside
                try {
                    Password = password;
                    passwordBytes = getPassword();
                    connection = new SQLiteConnection(connString, true);
                    connection.Open();
                    if (Password != "") {
                        connection.ChangePassword(passwordBytes);
                    }
                    connection.Close();
                    // no error
                    return 1;
                } catch (Exception) {
                    // password from outside to inside
                    connection.Close();
                    connection = new SQLiteConnection(connString, true);

                    if (Password != "") {
                        connection.SetPassword(passwordBytes);
                    }

                    connection.Open();
                    // An empty string removes the key, which leaves the file unencrypted.
                    connection.ChangePassword("");
                    connection.Close();
                    Password = "";
                    // no error
                    return 2;
                }
            } catch (Exception e) {
                connection.Close();
                LogException(e);
            }
            return -1;
        }

        /// <summary>
        /// Flattens a message to one line for the log: "a\r\nb" becomes "a; b".
        /// </summary>
        private string CleanMessage(string message) {
            var clean = message;
            clean = clean.Replace("\r", "");
            clean = clean.Replace("\n", "; ");

            return clean;
        }
        
        /// <summary>
        /// values is the raw column-definition list, such as "id INTEGER, name TEXT". Because of IF
        /// NOT EXISTS, a table that already exists is left as it is, whatever its columns.
        /// </summary>
        public int CreateTable(string table, string values) {
            String host;
            String statement;
            int result = -1;

            try {
                host = "CreateTable(string " + table + ", string " + values + ")";

                // CREATE TABLE foo(a,b,c,PRIMARY KEY(a,b))
                statement = "CREATE TABLE IF NOT EXISTS " + table + " (" + values + ");";
                LogStatement(host, statement);

                OpenDB();
                // Close runs in finally so the connection is closed even when the statement
                // throws; the exception then reaches the outer catch.
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        result = command.ExecuteNonQuery();
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                // LogException logs the failure and rethrows it, so the caller still receives the
                // exception.
                LogException(e);
            }

            return result;
        }

        /// <summary>
        /// tableName is spliced unquoted into DROP TABLE IF EXISTS, so a table that does not exist
        /// raises no error.
        /// </summary>
        public int DropTableIFExists(string tableName) {
            try {
                var host = "DropTableIFExists(" + tableName + ")";
                var statement = "DROP table if exists " + tableName;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement,
                                                          connection)) {
                    try {
                        return command.ExecuteNonQuery();
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return -1;
        }

        /// <summary>
        /// Runs any caller-built SQL text on a freshly opened connection and returns the count that
        /// SQLiteCommand.ExecuteNonQuery reports.
        /// </summary>
        public int ExecuteNonQuery(string statement) {
            try {
                String host = "ExecuteNonQuery(" + statement + ")";
                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return command.ExecuteNonQuery();
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return -1;
        }

        /// <summary>
        /// Builds "SELECT select FROM from", where from can also carry WHERE or ORDER BY text, and
        /// returns the rows in the brace format of getColumnRowStringValue. The dot-decimal culture
        /// is active while values are formatted. It is restored both in finally and in catch,
        /// because OpenDB can throw before the inner try is entered.
        /// </summary>
        public string ExecuteReader(string select, string from) {
            string host;
            string statement;

            try {
                Thread.CurrentThread.CurrentCulture = customCulture;
                host = "ExecuteReader( " + select + "," + from + ")";

                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return getColumnRowStringValue(command.ExecuteReader());
                    } finally {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                LogException(e);
            }
            return String.Empty;
        }

        /// <summary>
        /// Marshalled to COM as a SAFEARRAY; a query with no rows yields an empty array. Unlike the
        /// string readers, it leaves the thread culture as it is.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray)]
        public Array ExecuteReaderArray(string select, string from) {
            string host;
            string statement;

            try {
                host = "ExecuteReaderArray( " + select + "," + from + ")";
                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return getColumnRowObjectValue(command.ExecuteReader());
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return new Object[0];
        }

        /// <summary>
        /// Managed-only variant: each row becomes a List&lt;object&gt; of raw, unquoted values
        /// inside the returned ArrayList.
        /// </summary>
        public ArrayList ExecuteReaderCollection(string select, string from) {
            string host;
            string statement;

            try {
                host = "ExecuteReaderCollection( " + select + "," + from + ")";

                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return getColumnRowListValue(command.ExecuteReader());
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }

            return new ArrayList();
        }

        /// <summary>
        /// Same statement shape and culture handling as ExecuteReader, but the rows are flattened
        /// with delim by getColumnRowDelimStringValue.
        /// </summary>
        public string ExecuteReaderDelim(string select, string from, string delim) {
            string host;
            string statement;

            try {
                Thread.CurrentThread.CurrentCulture = customCulture;
                host = "ExecuteReader( " + select + "," + from + ")";

                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return getColumnRowDelimStringValue(command.ExecuteReader(), delim);
                    } finally {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                LogException(e);
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the rows as an XML document string built by getColumnRowXML, with numbers
        /// formatted under the dot-decimal culture.
        /// </summary>
        public string ExecuteReaderXML(string select, string from) {
            string host;
            string statement;

            try {
                Thread.CurrentThread.CurrentCulture = customCulture;
                host = "ExecuteReaderXML( " + select + "," + from + ")";

                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        return getColumnRowXML(command.ExecuteReader());
                    } finally {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                LogException(e);
            }
            return String.Empty;
        }

        /// <summary>
        /// Reads the first column of the first row. No row or NULL gives -1, which a caller cannot
        /// tell apart from a stored -1. A value of 42 passes through ToString as "42" and parses to
        /// 42, while text such as "2.5" makes Int32.Parse throw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        public Int32 ExecuteScalarInt(string select, string from) {
            try {
                string host;
                string statement;
                ScalarError = false;

                Thread.CurrentThread.CurrentCulture = customCulture;
                host = "ExecuteScalar( " + select + ", " + from + " )";
                statement = "SELECT " + select + " FROM " + from;
                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        var val = command.ExecuteScalar();
                        return val == null || val == DBNull.Value ? -1 : Int32.Parse(val.ToString());
                    } finally {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                ScalarError = true;
                LogException(e);
            }
            return -1;
        }

        /// <summary>
        /// No row gives an empty string, and a NULL value (DBNull) also prints as empty. Text
        /// values come back without the quotes that ExecuteReader adds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        public string ExecuteScalarString(string select, string from) {
            try {
                string host;
                string statement;
                ScalarError = false;

                Thread.CurrentThread.CurrentCulture = customCulture;

                host = "ExecuteScalar( " + select + ", " + from + " )";

                statement = "SELECT " + select + " FROM " + from;

                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        var val = command.ExecuteScalar();
                        return val == null ? String.Empty : val.ToString();
                    } finally {
                        Thread.CurrentThread.CurrentCulture = oldCulture;
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                ScalarError = true;
                LogException(e);
            }
            return "Error";
        }

        public DataTable getDataTable(string tableName) {
            string host = "getDataTable( " + tableName + ")";
            string statement = "PRAGMA table_info(" + tableName + ");";

            if (log != null)
                log.Log(host, "Start: " + DateTime.Now, statement);

            OpenDB();
            using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                var tableDataTable = new DataTable();
                try {
                    var adapter = new SQLiteDataAdapter(command);
                    adapter.Fill(tableDataTable);

                    return tableDataTable;
                } catch (Exception e) {
                    if (log != null)
                        log.LogState("ERROR", e.Message);
                    throw;
                } finally {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Maps each column name to its declared type, so "id INTEGER" gives id → INTEGER, and a
        /// column declared without a type maps to an empty string.
        /// </summary>
        public IDictionary<string, string> getTableColumnNameAndType(string tableName) {
            string host = "getTableColumnNameAndType( " + tableName + ")";

            if (log != null)
                log.Log(host, "Start: " + DateTime.Now, null);

            var columns = new Dictionary<string, string>();
            var dbDataTable = getDataTable(tableName);

            foreach (DataRow dbRow in dbDataTable.Rows) {
                // SQLite table_info: 0. ColumnPosition (0,1,2,...), 1. ColumnName, 2. ColumnType
                var name = dbRow[1].ToString();
                var type = dbRow[2].ToString();
                columns.Add(name, type);
            }
            return columns;
        }

        /// <summary>
        /// cols and values are spliced verbatim, so text literals must carry their own SQL quotes:
        /// InsertValue("t", "a, b", "1, 'x'") runs INSERT INTO t (a, b) VALUES (1, 'x').
        /// </summary>
        public int InsertValue(string table, string cols, string values) {
            string statement;
            int result = -1;

            try {
                statement = "INSERT INTO " + table + " (" + cols + ") VALUES (" + values + ")";
                LogStatement("InsertValue(string table, string cols, string values)", statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        result = command.ExecuteNonQuery();
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return result;
        }

        /// <summary>
        /// Without a column list, values must supply every column in the table's declared order.
        /// </summary>
        public int InsertValue(string table, string values) {
            string statement;
            int result = -1;

            try {
                statement = "INSERT INTO " + table + " VALUES (" + values + ")";
                LogStatement("InsertValue(string table, string values)", statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        result = command.ExecuteNonQuery();
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return result;
        }
        
        /// <summary>
        /// Prepends null as the first value so that a first column declared INTEGER PRIMARY KEY
        /// receives the next rowid; values "'x'" runs INSERT INTO t VALUES ( null, 'x').
        /// </summary>
        public Int32 InsertValueGetPK(string table, string values) {
            string host;
            string statement;
            int result = -1;

            try {
                host = "InsertValueGetPK(" + table + ", " + values + ")";

                statement = "INSERT INTO " + table + " VALUES ( null, " + values + ")";
                LogStatement(host, statement);

                OpenDB();
                using (SQLiteCommand command = new SQLiteCommand(statement, connection)) {
                    try {
                        command.ExecuteNonQuery();

                        // get PrimKey

                        using (SQLiteCommand cmd = new SQLiteCommand("SELECT last_insert_rowid()", connection)) {
                            // last_insert_rowid is tracked per connection, so it must be read on
                            // this same open connection before Close. A rowid above Int32.MaxValue
                            // makes Convert.ToInt32 throw OverflowException.
                            result = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    } finally {
                        connection.Close();
                    }
                }
            } catch (Exception e) {
                LogException(e);
            }
            return result;
        }

        /// <summary>
        /// Re-initialises this instance for a file, which is how COM clients set it up after
        /// creating the object with the default constructor.
        /// </summary>
        public int SetDB(string dir, string fileName, bool breadonly, bool bnew, bool bLog, string pwd) {
            return Init(dir, fileName, breadonly, bnew, bLog, pwd);
        }

        /// <summary>
        /// Overload without a password, the same as passing an empty string.
        /// </summary>
        public int SetDB(string dir, string fileName, bool breadonly, bool bnew, bool bLog) {
            return Init(dir, fileName, breadonly, bnew, bLog, "");
        }

        /// <summary>
        /// Rows and columns are separated by the same delim with no row marker and no quoting, so
        /// rows (1,'a') and (2,'b') with ";" give "1;a;2;b". The caller must know the column count
        /// to split them back.
        /// </summary>
        private string getColumnRowDelimStringValue(SQLiteDataReader reader, string delim) {
            bool first = true;
            var result = new StringBuilder();

            using (reader) {
                while (reader.Read()) {
                    if (!first) result.Append(delim); else first = false;

                    bool fRow = true;
                    // GetValues returns a NameValueCollection keyed by column name; enumerating it
                    // yields the names, and reader[c] then fetches the typed value by name.
                    var cols = reader.GetValues();
                    foreach (string c in cols) {
                        if (!fRow) result.Append(delim); else fRow = false;
                        result.Append(reader[c]);
                    }
                }
                if (log != null)
                    log.LogState("State", "End: " + DateTime.Now);
            }
            return result.ToString();
        }

        /// <summary>
        /// Unlike the string helpers, values are kept as their typed objects, so a NULL stays
        /// DBNull here.
        /// </summary>
        private ArrayList getColumnRowListValue(SQLiteDataReader reader) {
            var result = new ArrayList();

            using (reader) {
                while (reader.Read()) {
                    var cols = new List<object>();
                    foreach (string c in reader.GetValues()) {
                        cols.Add(reader[c]);
                    }
                    result.Add(cols);
                }
                if (log != null)
                    log.LogState("State", "End: " + DateTime.Now);
            }
            return result;
        }

        /// <summary>
        /// A single-column row is stored as one value and a wider row as an object[]. Each value is
        /// the text from getReturnValue, so a row (1,'a') becomes an array holding "1" and "\"a\""
        /// with the quotes included.
        /// </summary>
        private Array getColumnRowObjectValue(SQLiteDataReader reader) {
            var result = new ArrayList();

            using (reader) {
                while (reader.Read()) {
                    var cols = new ArrayList();
                    foreach (string c in reader.GetValues()) {
                        cols.Add(getReturnValue(reader[c]));
                    }
                    result.Add(cols.Count == 1 ? cols[0] : cols.ToArray());
                }

                if (log != null)
                    log.LogState("State", "End: " + DateTime.Now);
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Produces a brace literal: rows (1,'a') and (2,'b') give {{1,"a"},{2,"b"}}, one-column
        /// rows 1 and 2 give {1,2}, and no rows give {}.
        /// </summary>
        private string getColumnRowStringValue(SQLiteDataReader reader) {
            var result = new StringBuilder();
            bool first = true;

            using (reader) {
                result.Append ("{");
                while (reader.Read()) {
                    if (!first) result.Append (","); else first = false;

                    bool fRow = true;
                    var cols = reader.GetValues();
                    if (cols.Count > 1) result.Append ("{");
                    foreach (string c in cols) {
                        if (!fRow) result.Append (","); else fRow = false;
                        result.Append(getReturnValue(reader[c]));
                    }
                    if (cols.Count > 1) result.Append ("}");
                }
                result.Append ("}");
                if (log != null)
                    log.LogState("State", "End: " + DateTime.Now);
            }
            return result.ToString ();
        }

        /// <summary>
        /// Logs the exception type and message on one line when logging is on, then always rethrows
        /// it, so callers see the exception whether or not a logger exists.
        /// </summary>
        private void LogException(Exception exception) {
            if (log != null) {
                log.LogState("ERROR", CleanMessage(exception.GetType().Name + ": " + exception.Message));
            }
            throw exception;
        }

        /// <summary>
        /// Starts a new log entry; later LogState calls, for results or errors, attach to it.
        /// Nothing is written when logging is off.
        /// </summary>
        private void LogStatement(string host, string statement) {
            if (log != null) {
                log.Log (host, "Start: " + DateTime.Now, CleanMessage (statement));
            }
        }

        /// <summary>
        /// Writes the rows as nested elements: a ttSQLiteTable root, one ttSQLiteTableRow per row,
        /// and one element per column. Column names pass through XmlConvert.EncodeLocalName, so a
        /// column "my col" becomes element my_x0020_col, and NULL values become empty elements.
        /// </summary>
        private static string getColumnRowXML(SQLiteDataReader reader) {

            using (MemoryStream ms = new MemoryStream()) {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // UTF8Encoding(false) writes no byte-order mark, so the returned string starts
                // with the XML declaration instead of a BOM character.
                settings.Encoding = new UTF8Encoding(false);

                using (XmlWriter xmlWriter = XmlWriter.Create(ms, settings)) {
                    using (reader) {
                        xmlWriter.WriteStartDocument(true);
                        xmlWriter.WriteStartElement("ttSQLiteTable");
                        xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");

                        while (reader.Read()) {
                            xmlWriter.WriteStartElement("ttSQLiteTableRow");

                            foreach (string c in reader.GetValues()) {
                                xmlWriter.WriteStartElement(XmlConvert.EncodeLocalName(c));
                                xmlWriter.WriteString(reader[c].ToString());
                                xmlWriter.WriteEndElement();
                            }
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndDocument();
                    }
                }
                // The stream is read only after the XmlWriter is disposed, which flushes its
                // buffered output into it; reading earlier could miss the closing elements.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of FileName followed by the plain password with SHA-512, giving a
        /// 64-byte key. A null FileName adds nothing, so the hash then covers the password alone.
        /// </summary>
        private byte[] getPassword() {
            var sha = new SHA512Managed();
            var password = Encoding.UTF8.GetBytes(FileName + passwordString);
            var result = sha.ComputeHash(password);
            sha.Clear();
            return result;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        private static string getReturnValue(Object value) {
            if (value == null)
                return "";
            return value.GetType().FullName == "System.String" ? "\"" + value + "\"" : value.ToString();
        }

        /// <summary>
        /// Captures the cultures, hashes the password and builds the connection string, but does
        /// not open the connection; that happens per operation in OpenDB.
        /// </summary>
        private int Init(string dir, string fileName, bool breadonly, bool bnew, bool bLog, string pwd = "") {
            try {
                oldCulture = Thread.CurrentThread.CurrentCulture;
                customCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
                customCulture.NumberFormat.NumberDecimalSeparator = ".";

                Password = pwd;
                passwordBytes = getPassword();

                // The Logger is a process-wide singleton, so every DB instance with logging on
                // writes to the same file.
                if (bLog) {
                    log = Logger.GetInstance();
                    log.Log("Init", "Start: " + DateTime.Now, null);
                }
                IsReadOnly = breadonly;

                // Appends the backslash so that "C:\data" plus "x.db" gives "C:\data\x.db".
                if (!dir.EndsWith("\\", StringComparison.Ordinal))
                    dir += "\\";

                string path = dir + fileName;
                bool exists = File.Exists(path);

                // bnew deletes an existing file so SQLite creates a fresh empty one on the first
                // Open. Without bnew the file must already exist, or FileNotFoundException is
                // raised.
                if (bnew && exists)
                    File.Delete(path);
                else
                    if (!bnew && !exists)
                        throw new FileNotFoundException(path);

                string connString = "Data Source=" + path + "; Version=3;";
                if (IsReadOnly)
                    connString += "Read Only=True;";

                try {
                    connection = new SQLiteConnection(connString, true);

                    // The key has to be set before Open; OpenDB sets it again for every later
                    // open.
                    if (Password != "") {
                        connection.SetPassword(passwordBytes);
                    }
                    return 1;
                } catch (Exception exception) {
                    if (log != null) {
                        log.Log("DB Konstruktor", exception.Message, null);
                    }
                    throw;
                }
            } catch (Exception e) {
                LogException(e);
            }
            return -1;
        }

        /// <summary>
        /// Re-applies the hashed key before every Open because each operation opens the connection
        /// anew. It needs Init or ChangePwd to have created the connection first.
        /// </summary>
        private void OpenDB() {
            if (Password != "") {
                connection.SetPassword(passwordBytes);
            }
            connection.Open();
        }

        /// <summary>
        /// Records message as its own log entry when logging is on and returns 0 in every case.
        /// </summary>
        public int OnError(string message) {
            LogStatement("OnError", message);
            return 0;
        }

        /// <summary>
        /// Hands out OnError as a Func&lt;string, int&gt; so other code can report errors into this
        /// object's log.
        /// </summary>
        public Func<string, int> GetCallback() {
            return OnError;
        }
    }
}
