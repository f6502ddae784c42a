// Does a COM client's part: signs in through KNmValpe, writes a few rows, reads them back.
// Usage: mono Example.exe HOST PORT USER
using System;
using System.Data;
using System.IO;
using KNmValpeBD;

class Example
{
    static void Main(string[] args)
    {
        // Host and port go in as the two strings Set_Appserver takes, from the first two
        // arguments.
        var component = new KNmValpe();
        component.Set_Appserver(args[0], args[1]);
        object login;
        string error;
        // The user goes first with an empty second element; an answer of 1 carries the refusal
        // text in error, and only 0 goes on to the table work below.
        int answer = component.ProgramLogin(new object[] { args[2], "" }, out login, out error);
        Console.WriteLine("ProgramLogin: " + answer + (answer == 1 ? " " + error : ""));
        if (answer == 0)
        {
            object output;
            component.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS Ejemplo (Id INTEGER PRIMARY KEY, Nombre TEXT)" }, out output, out error);
            foreach (var name in new[] { "uno", "dos", "tres" })
                component.EjecutarSQL(new object[] { "INSERT INTO Ejemplo (Nombre) VALUES (?)", name }, out output, out error);
            int count;
            object parameters = DBNull.Value, owner = null;
            var table = new DataTable();
            // Count -1 with empty command text asks for every row of Ejemplo; the answer is XML
            // text that ReadXml turns into rows.
            table.ReadXml(new StringReader((string)component.AS_GetRecords("Ejemplo", -1, out count, 0, "", ref parameters, ref owner)));
            foreach (DataRow row in table.Rows)
                Console.WriteLine(string.Join(" | ", row.ItemArray));
            Console.WriteLine("BuscarFechaServidor: " + component.BuscarFechaServidor());
        }
        component.Dispose();
    }
}
