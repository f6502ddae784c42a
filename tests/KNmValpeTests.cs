/*
 * Each test gets its own temporary SQLite file and a free loopback port, hosts KNmValpeService
 * there, then drives a KNmValpe component through sign-in and its calls and checks what comes
 * back. Answers arrive as XML strings, which Rows parses into DataTables; Sql, Table and WithTable
 * build on it to run a statement, read a whole table and seed table T with three rows. Restart
 * aborts the host and reopens it on the same port and file, so the data stays but every server
 * session is lost, which the reconnect tests rely on. Dispose aborts the host and deletes the
 * file.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmValpeBD;
using KNmValpeWCF;
using Xunit;

// Drives KNmValpe as a COM client would, against the stand-in server hosted in-process.
public class KNmValpeTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file, which SQLite opens as an empty database; Open then
    /// creates Salidas and Programas in it.
    /// </summary>
    readonly string database = Path.GetTempFileName();
    readonly int port;
    ServiceHost host;
    /// <summary>
    /// Left null and passed by ref as OwnerData to every AS_ call in one test.
    /// </summary>
    object owner;

    public KNmValpeTests()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped so the
        // service host can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        host = KNmValpeService.Open(port, database);
    }

    public void Dispose()
    {
        host.Abort();
        File.Delete(database);
    }

    /// <summary>
    /// Same port and file keep the rows, but the per-session service instance, with its signed-in
    /// user, is gone, so the component's next call meets a fresh session.
    /// </summary>
    void Restart()
    {
        host.Abort();
        host = KNmValpeService.Open(port, database);
    }

    KNmValpe Connect()
    {
        var component = new KNmValpe();
        component.Set_Appserver("localhost", port.ToString());
        return component;
    }

    KNmValpe SignIn()
    {
        var component = Connect();
        object data;
        string error;
        // The server lets in any non-empty user, so "ana" with an empty password answers 0.
        Assert.Equal(0, component.ProgramLogin(new object[] { "ana", "" }, out data, out error));
        return component;
    }

    /// <summary>
    /// The server writes the XML with its schema inline, so ReadXml restores the columns and their
    /// types.
    /// </summary>
    static DataTable Rows(object recordSet)
    {
        var table = new DataTable();
        table.ReadXml(new StringReader((string)recordSet));
        return table;
    }

    static DataTable Sql(KNmValpe component, params object[] input)
    {
        object output;
        string error;
        // The server runs every statement through a query, so even CREATE and INSERT answer 0 with
        // an XML table, empty for them, in output[0].
        Assert.Equal(0, component.EjecutarSQL(input, out output, out error));
        return Rows(((object[])output)[0]);
    }

    DataTable Table(KNmValpe component, string name)
    {
        int count;
        object parameters = DBNull.Value;
        // Count -1 skips the server's row cut and empty command text selects the whole named
        // table.
        return Rows(component.AS_GetRecords(name, -1, out count, 0, "", ref parameters, ref owner));
    }

    static KNmValpe WithTable(KNmValpe component)
    {
        Sql(component, "CREATE TABLE T (Id INTEGER PRIMARY KEY, Nombre TEXT)");
        // Ids 1 to 3 are also the rowids, since Id is INTEGER PRIMARY KEY.
        Sql(component, "INSERT INTO T VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
        return component;
    }

    [Fact]
    public void ProgramLogin_AnswersTheServersDataOrItsRefusal()
    {
        var component = Connect();
        object data;
        string error;
        // A login answers the user name and the session id.
        Assert.Equal(0, component.ProgramLogin(new object[] { "ana", "" }, out data, out error));
        Assert.Equal("ana", ((object[])data)[0]);
        Assert.NotEmpty((string)((object[])data)[1]);
        // An empty user answers 1 with the server's refusal text.
        Assert.Equal(1, component.ProgramLogin(new object[] { "", "" }, out data, out error));
        Assert.Equal("Usuario no informado", error);
    }

    [Fact]
    public void CallBeforeSignIn_GivesComExceptionWithServerMessage()
    {
        // The server throws a FaultException from its sign-in check; the test expects the
        // component to give a COMException with the same message.
        var ex = Assert.Throws<COMException>(() => Connect().BuscarFechaServidor());
        Assert.Equal("La sesion no ha ingresado: llame ProgramLogin primero", ex.Message);
    }

    [Fact]
    public void AS_GetRecords_ReadsRowsLimitedByCount_AndClearsParams()
    {
        var component = WithTable(SignIn());
        int recsOut;
        object parameters = new object[] { "x" };
        // Count 2 cuts the three rows of T to two; the test expects a null CommandText still to
        // read table T, and Params given as an array to come back as an empty string.
        var rows = Rows(component.AS_GetRecords("T", 2, out recsOut, 0, null, ref parameters, ref owner));
        Assert.Equal(2, rows.Rows.Count);
        Assert.Equal(2, recsOut);
        Assert.Equal("", parameters);
        parameters = DBNull.Value;
        // The test expects Params of DBNull.Value to reach the query as one empty-string argument,
        // so the ? comes back as "".
        rows = Rows(component.AS_GetRecords("", -1, out recsOut, 0, "SELECT ? AS P", ref parameters, ref owner));
        Assert.Equal("", rows.Rows[0]["P"]);
    }

    [Fact]
    public void AS_ApplyUpdates_WritesTheDelta_AndCountsFailedRows()
    {
        var component = WithTable(SignIn());
        var delta = new DataTable("T");
        delta.Columns.Add("Id", typeof(long));
        delta.Columns.Add("Nombre", typeof(string));
        delta.Rows.Add(1L, "uno");
        // AcceptChanges marks row 1 unchanged, so the edit below makes it a modified row with its
        // original, and row 4 is added; the server's adapter then updates one row and inserts the
        // other.
        delta.AcceptChanges();
        delta.Rows[0]["Nombre"] = "UNO";
        delta.Rows.Add(4L, "cuatro");
        int errors;
        // MaxErrors -1 means the server commits whatever fails; with no failed rows it returns
        // null, which the test expects as DBNull.Value.
        Assert.Equal(DBNull.Value, component.AS_ApplyUpdates("T", DiffGram(delta), -1, out errors, ref owner));
        Assert.Equal(0, errors);
        Assert.Equal("UNO", Sql(component, "SELECT Nombre FROM T WHERE Id = 1").Rows[0][0]);
        Assert.Equal("cuatro", Sql(component, "SELECT Nombre FROM T WHERE Id = 4").Rows[0][0]);

        // Only the newly added row 2 is in this delta; Id 2 already exists, so its insert fails,
        // the server collects it and answers one error with the failed row as XML.
        delta.AcceptChanges();
        delta.Rows.Add(2L, "otro");
        var failed = Rows(component.AS_ApplyUpdates("T", DiffGram(delta), -1, out errors, ref owner));
        Assert.Equal(1, errors);
        Assert.Equal("otro", failed.Rows[0]["Nombre"]);
    }

    static string DiffGram(DataTable table)
    {
        var writer = new StringWriter();
        // DiffGram keeps each row's state and original values, which the server reads into a table
        // filled with T's schema.
        table.WriteXml(writer, XmlWriteMode.DiffGram);
        return writer.ToString();
    }

    [Fact]
    public void AS_GetProviderNames_ListsTheTables()
    {
        var names = Rows(WithTable(SignIn()).AS_GetProviderNames());
        // sqlite_master also lists Salidas and Programas, hence Contains rather than an exact
        // list.
        Assert.Contains(names.Select(), r => (string)r["name"] == "T");
    }

    [Fact]
    public void AS_GetParams_ListsTheColumns()
    {
        var columns = Rows(WithTable(SignIn()).AS_GetParams("T", ref owner));
        Assert.Equal(new object[] { "Id", "Nombre" }, Array.ConvertAll(columns.Select(), r => r["name"]));
    }

    [Fact]
    public void AS_RowRequest_ReadsTheRow()
    {
        // 2L is matched against rowid, which equals Id here.
        Assert.Equal("dos", Rows(WithTable(SignIn()).AS_RowRequest("T", 2L, 0, ref owner)).Rows[0]["Nombre"]);
    }

    [Fact]
    public void AS_DataRequest_ReadsTheWholeTableForDBNull_OrRunsTheGivenSql()
    {
        var component = WithTable(SignIn());
        // The test expects DBNull.Value to read all three rows, and an array to be taken as SQL
        // followed by its arguments.
        Assert.Equal(3, Rows(component.AS_DataRequest("T", DBNull.Value)).Rows.Count);
        var rows = Rows(component.AS_DataRequest("T", new object[] { "SELECT Nombre FROM T WHERE Id = ?", 3 }));
        Assert.Equal("tres", rows.Rows[0][0]);
    }

    [Fact]
    public void AS_Execute_RunsTheCommandWithItsParameter()
    {
        var component = WithTable(SignIn());
        object parameter = 1;
        // The one parameter 1 deletes Id 1, leaving two of three rows.
        component.AS_Execute("T", "DELETE FROM T WHERE Id = ?", ref parameter, ref owner);
        Assert.Equal(2, Sql(component, "SELECT * FROM T").Rows.Count);
    }

    [Fact]
    public void EjecutarSQL_AnswersRowsOrTheDatabasesMessage()
    {
        var component = WithTable(SignIn());
        Assert.Equal("dos", Sql(component, "SELECT Nombre FROM T WHERE Id = ?", 2).Rows[0][0]);
        object output;
        string error;
        // SQLite rejects "SELEC"; the server catches the SqliteException and answers 1 with its
        // message.
        Assert.Equal(1, component.EjecutarSQL(new object[] { "SELEC 1" }, out output, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void SessionOperations_ReachTheServer()
    {
        var component = SignIn();
        // The company is held per session on the server and used by Generic and ActualizarSalidas.
        component.AsignaEmpresa(new object[] { "E1" });
        object output;
        // The server answers the input's length and puts user and company before it; the test
        // expects DBNull.Value to go out as one empty string, so 1 and "ana", "E1", "".
        Assert.Equal(1, component.Generic(DBNull.Value, out output));
        Assert.Equal(new object[] { "ana", "E1", "" }, output);
        component.ActualizarSalidas("P1");
        Assert.Equal(new object[] { "P1", "ana", "E1" }, Sql(component, "SELECT Programa, Usuario, Empresa FROM Salidas").Rows[0].ItemArray);
        Sql(component, "INSERT INTO Programas VALUES ('P1', '/opt/p1')");
        // P2 has no row in Programas, so its path comes back null.
        component.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "", "", "", out output);
        Assert.Equal(new object[] { "/opt/p1", null }, output);
        // GenerarRMT answers the number of elements sent.
        Assert.Equal(2, component.GenerarRMT(new object[] { 1, 2 }));
        // The date comes from the server's clock, here the same machine, so a minute either way is
        // allowed.
        Assert.InRange(component.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void AfterADroppedSession_RetryingCallsReconnectAndReplayTheLogin()
    {
        var component = WithTable(SignIn());
        Restart();
        // The test expects this read to reconnect and replay the login, so all three rows still
        // come back.
        Assert.Equal(3, Table(component, "T").Rows.Count);
        Restart();
        var delta = new DataTable("T");
        delta.Columns.Add("Id", typeof(long));
        delta.Rows.Add(5L);
        int errors;
        // Under Mono the first call after a restart times out: an update or a statement that timed
        // out is reported, not sent again, and the restored session takes the next call.
        var ex = Assert.Throws<COMException>(() => component.AS_ApplyUpdates("T", DiffGram(delta), -1, out errors, ref owner));
        Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
        // The retry goes through on the restored session and answers no errors.
        Assert.Equal(DBNull.Value, component.AS_ApplyUpdates("T", DiffGram(delta), -1, out errors, ref owner));
        Restart();
        ex = Assert.Throws<COMException>(() => Sql(component, "INSERT INTO T VALUES (6)"));
        Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
        // Rows 1 to 3 plus 5 make four; row 6 was not sent again after the timeout.
        Assert.Equal(4, Sql(component, "SELECT * FROM T").Rows.Count);
        Restart();
        // A read right after a restart times out too.
        ex = Assert.Throws<COMException>(() => component.AS_GetProviderNames());
        Assert.Contains("El tiempo de inactividad ha sido superado", ex.Message);
    }

    [Fact]
    public void AfterADroppedSession_ARefusedReplayGivesTheServersText_AndAFailedLoginAnswersOne()
    {
        var component = SignIn();
        object data;
        string error;
        // A refused login after a good one; the restart below shows this refused input is what
        // gets replayed.
        Assert.Equal(1, component.ProgramLogin(new object[] { "" }, out data, out error));
        Restart();
        var ex = Assert.Throws<COMException>(() => Table(component, "Salidas"));
        // The replay is refused, and the test expects the server's text as the COMException
        // message.
        Assert.Equal("Usuario no informado", ex.Message);
        Restart();
        // The test expects a login call right after a restart to answer 1, with data the integer 0
        // and a non-empty error.
        Assert.Equal(1, component.ProgramLogin(new object[] { "ana" }, out data, out error));
        Assert.Equal(0, data);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void Dispose_ClosesTheChannel()
    {
        var component = SignIn();
        component.Dispose();
        var ex = Assert.Throws<COMException>(() => component.BuscarFechaServidor());
        // The test expects the message of a call after Dispose to name ObjectDisposedException.
        Assert.Contains("ObjectDisposedException", ex.Message);
    }

    [Fact]
    public void APayloadThatIsNotAnArray_IsACastErrorOrACOMError()
    {
        var component = SignIn();
        object output;
        string error;
        // Generic and AS_DataRequest let the InvalidCastException through as it is, while
        // ProgramLogin and EjecutarSQL report a COMException.
        Assert.Throws<InvalidCastException>(() => component.Generic("x", out output));
        Assert.Throws<InvalidCastException>(() => component.AS_DataRequest("T", "x"));
        Assert.Throws<COMException>(() => component.ProgramLogin("x", out output, out error));
        Assert.Throws<COMException>(() => component.EjecutarSQL("x", out output, out error));
    }
}
