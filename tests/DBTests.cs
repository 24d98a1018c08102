/*
 * Tests the database wrapper against a real file in a fresh temporary folder, covering opening
 * modes, table creation, inserts, scalar and multi-row reads in each output form, passwords and
 * the XML log. Most tests build their starting data with NewDbWithRows, then check exact return
 * values and text formats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ValvoVex.DataBase;
using Xunit;

namespace ValvoVex.DataBase.Tests {

    // Each test works on a new database file; the library joins folder and file with a backslash.
    public class DBTests : IDisposable {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vvdb" + Guid.NewGuid().ToString("N"));
        private const string File1 = "test.db";

        private string DbPath => dir + "\\" + File1;

        public DBTests() {
            Directory.CreateDirectory(dir);
        }

        public void Dispose() {
            File.Delete(DbPath);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Creates the file from scratch, with table t holding the rows (1,'a') and (2,'b').
        /// </summary>
        private DB NewDbWithRows() {
            var db = new DB(dir, File1, false, true);
            db.CreateTable("t", "id INTEGER PRIMARY KEY, name TEXT");
            db.InsertValue("t", "1, 'a'");
            db.InsertValue("t", "2, 'b'");
            return db;
        }

        [Fact]
        public void OpenOrCreate() {
            NewDbWithRows();
            var db = new DB();
            // Passing true as the fourth argument on an existing file gives an empty database:
            // table t from NewDbWithRows is gone, so sqlite_master counts 0.
            Assert.Equal(1, db.SetDB(dir, File1, false, true, false, ""));
            Assert.Equal(0, db.ExecuteScalarInt("count(*)", "sqlite_master"));

            // With the fourth argument false, a missing file throws instead of being created.
            Assert.Throws<FileNotFoundException>(() => new DB(dir, "missing.db", false, false));

            new DB(dir, File1, false, false).CreateTable("t", "id INTEGER");
            // The two-argument constructor opens the file read-only, so the insert throws and the
            // table stays empty.
            var readOnly = new DB(dir, File1);
            Assert.ThrowsAny<Exception>(() => readOnly.InsertValue("t", "1"));
            Assert.Equal(0, readOnly.ExecuteScalarInt("count(*)", "t"));
        }

        [Fact]
        public void Tables() {
            var db = new DB(dir, File1, false, true);
            db.CreateTable("t", "id INTEGER PRIMARY KEY, name TEXT, price REAL");
            var columns = db.getTableColumnNameAndType("t");
            Assert.Equal(new[] { "id", "name", "price" }, columns.Keys);
            Assert.Equal(new[] { "INTEGER", "TEXT", "REAL" }, columns.Values);

            db.DropTableIFExists("t");
            Assert.Equal(0, db.ExecuteScalarInt("count(*)", "sqlite_master WHERE name = 't'"));
        }

        [Fact]
        public void WriteRows() {
            var db = new DB(dir, File1, false, true);
            db.CreateTable("t", "id INTEGER PRIMARY KEY, name TEXT");
            // With id left out, the first row gets 1. After an explicit 5, InsertValueGetPK
            // returns 6. The UPDATE on id > 1 then changes rows 5 and 6, so it returns 2.
            Assert.Equal(1, db.InsertValue("t", "name", "'a'"));
            Assert.Equal(1, db.InsertValue("t", "5, 'b'"));
            Assert.Equal(6, db.InsertValueGetPK("t", "'c'"));
            Assert.Equal(2, db.ExecuteNonQuery("UPDATE t SET name = 'x' WHERE id > 1"));
            // Rows are nested in braces, with text in quotes and numbers bare.
            Assert.Equal("{{1,\"a\"},{5,\"x\"},{6,\"x\"}}", db.ExecuteReader("*", "t"));
        }

        [Fact]
        public void SingleValues() {
            var db = NewDbWithRows();
            Assert.Equal("b", db.ExecuteScalarString("name", "t WHERE id = 2"));
            Assert.Equal(2, db.ExecuteScalarInt("id", "t WHERE name = 'b'"));
            // A query with no row gives "" or -1. max() over no rows yields NULL, which also gives
            // -1. None of these set ScalarError; only the failing SQL below does, and that call
            // still throws.
            Assert.Equal("", db.ExecuteScalarString("name", "t WHERE id = 9"));
            Assert.Equal(-1, db.ExecuteScalarInt("id", "t WHERE id = 9"));
            Assert.Equal(-1, db.ExecuteScalarInt("max(id)", "t WHERE id = 9"));
            Assert.False(db.ScalarError);

            Assert.ThrowsAny<Exception>(() => db.ExecuteScalarInt("nope", "t"));
            Assert.True(db.ScalarError);
        }

        [Fact]
        public void RowsInEachForm() {
            var db = NewDbWithRows();
            Assert.Equal("{{1,\"a\"},{2,\"b\"}}", db.ExecuteReader("id, name", "t"));
            // A single column gives a flat list instead of nested rows.
            Assert.Equal("{\"a\",\"b\"}", db.ExecuteReader("name", "t"));
            // Every cell is joined row by row with the delimiter, and text is not quoted.
            Assert.Equal("1;a;2;b", db.ExecuteReaderDelim("id, name", "t", ";"));

            var array = db.ExecuteReaderArray("id, name", "t");
            // Cells come back as strings, and text keeps its quotes.
            Assert.Equal(new object[] { "1", "\"a\"" }, (object[])array.GetValue(0));
            Assert.Equal(new object[] { "\"a\"", "\"b\"" }, db.ExecuteReaderArray("name", "t"));

            ArrayList rows = db.ExecuteReaderCollection("id, name", "t");
            // Here values keep their stored types, so the INTEGER id comes back as a long.
            Assert.Equal(new object[] { 2L, "b" }, (List<object>)rows[1]);

            string xml = db.ExecuteReaderXML("id, name", "t WHERE id = 2");
            Assert.Contains("<ttSQLiteTable ", xml);
            Assert.Contains("<ttSQLiteTableRow>", xml);
            Assert.Contains("<id>2</id>", xml);
            Assert.Contains("<name>b</name>", xml);
        }

        [Fact]
        public void Password() {
            var db = NewDbWithRows();
            // Setting a password on a plain file returns 1. After that, opening without the
            // password or with a wrong one fails.
            Assert.Equal(1, db.ChangePwd(DbPath, "secret"));

            Assert.ThrowsAny<Exception>(() => new DB(dir, File1, false, false).ExecuteReader("name", "t"));
            Assert.Equal("{\"a\",\"b\"}", new DB(dir, File1, false, false, false, "secret").ExecuteReader("name", "t"));
            Assert.ThrowsAny<Exception>(() => new DB(dir, File1, false, false, false, "wrong").ExecuteReader("name", "t"));

            // Calling again with the same password returns 2 and removes it, so the file opens
            // without a password again.
            Assert.Equal(2, db.ChangePwd(DbPath, "secret"));
            Assert.Equal("{\"a\",\"b\"}", db.ExecuteReader("name", "t"));
            Assert.Equal("{\"a\",\"b\"}", new DB(dir, File1, false, false).ExecuteReader("name", "t"));
        }

        [Fact]
        public void Logging() {
            // The log path is fixed and shared by every run, so a unique table name keeps the
            // asserts matched to this run's entries.
            string log = @"C:\TEMP\moveITDB.log.xml";
            string table = "t" + Guid.NewGuid().ToString("N");
            var db = new DB(dir, File1, false, true, true);
            db.CreateTable(table, "id INTEGER");
            // Two values for a one-column table fail. The log then holds both the statement and an
            // ERROR entry naming the exception type.
            Assert.ThrowsAny<Exception>(() => db.InsertValue(table, "1, 2"));
            db.OnError("error " + table);
            // GetCallback returns a delegate that writes to the same log as OnError.
            db.GetCallback()("callback " + table);

            string text = File.ReadAllText(log);
            Assert.Contains("CREATE TABLE IF NOT EXISTS " + table + " (id INTEGER);", text);
            Assert.Contains("INSERT INTO " + table + " VALUES (1, 2)", text);
            Assert.Contains("<ERROR>SQLiteException: ", text);
            Assert.Contains("error " + table, text);
            Assert.Contains("callback " + table, text);
        }
    }
}
