/*
 * Builds a small table in a database file in the given folder (current folder by default), adds
 * three rows, and prints them in several forms. It then puts a password on the file and reopens it
 * with that password.
 */
using System;
using ValvoVex.DataBase;

// Does what a COM client does: new DB(), then SetDB, all through IDB.
class Program {
    static void Main(string[] args) {
        string dir = args.Length > 0 ? args[0] : ".";
        // The full path is built with a backslash, the same way the library joins folder and file,
        // because ChangePwd takes a whole path rather than a folder and a name.
        string path = dir + "\\" + "example.db";
        IDB db = new DB();

        db.SetDB(dir, "example.db", false, true, true, "");
        db.CreateTable("item", "id INTEGER PRIMARY KEY, name TEXT, price REAL");
        db.InsertValue("item", "id, name, price", "1, 'apple', 0.5");
        db.InsertValue("item", "2, 'pear', 0.75");
        // The key column is left out, so the new row gets the next key after the largest one: 3
        // here, after rows 1 and 2.
        int pk = db.InsertValueGetPK("item", "'plum', 1.25");
        Console.WriteLine("new key: " + pk);

        Console.WriteLine("rows: " + db.ExecuteReader("*", "item"));
        Console.WriteLine("names: " + db.ExecuteReaderDelim("name", "item", ";"));
        Console.WriteLine("count: " + db.ExecuteScalarInt("count(*)", "item"));
        Console.WriteLine(db.ExecuteReaderXML("id, name", "item WHERE id = 1"));
        foreach (var column in db.getTableColumnNameAndType("item"))
            Console.WriteLine("column " + column.Key + " " + column.Value);

        Console.WriteLine("ChangePwd: " + db.ChangePwd(path, "secret"));
        // The fourth argument is now false, so the existing encrypted file is kept and opened with
        // "secret".
        db.SetDB(dir, "example.db", false, false, true, "secret");
        Console.WriteLine("rows after encrypting: " + db.ExecuteReader("*", "item"));
    }
}
