// Stand-in for the application server that KNmValpe calls, which can't be had here: it hosts
// IKNmValpeWCF over net.tcp, one service instance per session, with its data in a SQLite file.
// Sign-in is not rebuilt: any non-empty user is let in and passwords are not checked.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KNmValpeBD.ServiceReference;
using Mono.Data.Sqlite;

namespace KNmValpeWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class KNmValpeService : IKNmValpeWCF
    {
        public static string Database;
        string user;
        string company;

        public static void Main(string[] args)
        {
            Open(int.Parse(args[0]), args[1]);
            Console.WriteLine("KNmValpeWCF listening on port " + args[0] + ", database " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(int port, string database)
        {
            Database = database;
            Execute("CREATE TABLE IF NOT EXISTS Salidas (Programa TEXT, Usuario TEXT, Empresa TEXT, Fecha TEXT)");
            Execute("CREATE TABLE IF NOT EXISTS Programas (Codigo TEXT PRIMARY KEY, Path TEXT)");
            var host = new ServiceHost(typeof(KNmValpeService), new Uri("net.tcp://localhost:" + port + "/KNmValpeWCF"));
            host.AddServiceEndpoint(typeof(IKNmValpeWCF), new NetTcpBinding(SecurityMode.None), "");
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            return host;
        }

        static SqliteConnection Connect()
        {
            var connection = new SqliteConnection("Data Source=" + Database + ";Enlist=false");
            connection.Open();
            return connection;
        }

        static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            var command = new SqliteCommand(sql, connection);
            foreach (var arg in args ?? new object[0])
                command.Parameters.Add(new SqliteParameter { Value = arg ?? DBNull.Value });
            return command;
        }

        static int Execute(string sql, params object[] args)
        {
            using (var connection = Connect())
                return Command(connection, sql, args).ExecuteNonQuery();
        }

        static DataTable Query(string sql, params object[] args)
        {
            using (var connection = Connect())
            {
                var table = new DataTable("Datos");
                new SqliteDataAdapter(Command(connection, sql, args)).Fill(table);
                return table;
            }
        }

        static string Xml(DataTable table)
        {
            var writer = new StringWriter();
            table.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static string Table(string name)
        {
            return "SELECT * FROM " + Quote(name);
        }

        void SignedIn()
        {
            if (user == null)
                throw new FaultException("La sesion no ha ingresado: llame ProgramLogin primero");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            var name = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            if (string.IsNullOrEmpty(name))
            {
                pDataOUT = new object[0];
                pStError = "Usuario no informado";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user, OperationContext.Current.SessionId };
            pStError = "";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            SignedIn();
            return Xml(Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            SignedIn();
            var table = Query(CommandText == "" ? Table(ProviderName) : CommandText, Params);
            while (Count >= 0 && table.Rows.Count > Count)
                table.Rows.RemoveAt(Count);
            RecsOut = table.Rows.Count;
            return Xml(table);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            SignedIn();
            using (var connection = Connect())
            using (var transaction = connection.BeginTransaction())
            {
                var adapter = new SqliteDataAdapter(Table(ProviderName), connection) { ContinueUpdateOnError = true };
                new SqliteCommandBuilder(adapter);
                var table = new DataTable(ProviderName);
                adapter.FillSchema(table, SchemaType.Source);
                table.ReadXml(new StringReader((string)Delta));
                adapter.Update(table);
                var failed = table.Clone();
                foreach (var row in table.GetErrors())
                {
                    var version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
                    failed.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => row[c, version]).ToArray());
                }
                ErrorCount = failed.Rows.Count;
                if (MaxErrors >= 0 && ErrorCount > MaxErrors)
                    transaction.Rollback();
                else
                    transaction.Commit();
                return ErrorCount == 0 ? null : Xml(failed);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            SignedIn();
            return Xml(Query("PRAGMA table_info(" + Quote(ProviderName) + ")"));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            SignedIn();
            return Xml(Query(Table(ProviderName) + " WHERE rowid = ?", Row));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            SignedIn();
            var sql = Data[0] as string;
            return Xml(Query(string.IsNullOrEmpty(sql) ? Table(ProviderName) : sql, Data.Skip(1).ToArray()));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            SignedIn();
            Execute(CommandText, Params);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            SignedIn();
            try
            {
                pDataOUT = new object[] { Xml(Query((string)pDataIN[0], pDataIN.Skip(1).ToArray())) };
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public DateTime BuscarFechaServidor()
        {
            SignedIn();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            SignedIn();
            company = Convert.ToString(pDataIN[0]);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            SignedIn();
            Execute("INSERT INTO Salidas (Programa, Usuario, Empresa, Fecha) VALUES (?, ?, ?, ?)", pStCodProg, user, company, DateTime.Now.ToString("s"));
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            SignedIn();
            using (var connection = Connect())
                pDataOUT = pArrPrograma.Select(code => Command(connection, "SELECT Path FROM Programas WHERE Codigo = ?", new[] { code }).ExecuteScalar())
                    .Select(path => path is DBNull ? null : path).ToArray();
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            SignedIn();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            SignedIn();
            return pDataIN.Length;
        }
    }
}
