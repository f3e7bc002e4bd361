/*
 * Runs xUnit tests of KNmDpace against a server started once on a free loopback port, with every
 * connection sharing one in-memory database. Each test connects and logs in through Conectar,
 * usually creates its own uniquely named table with CrearTabla, and then checks one operation's
 * return value and output arguments. Server faults are expected on the client as COMException. Two
 * tests shorten the call timeout through a private field to show that a client-side timeout throws
 * while the server still finishes the statement.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusAppServer;
using KNmDpaceBD;
using Xunit;

namespace KNmDpaceBD.Tests
{
    public class KNmDpaceTests
    {
        /// <summary>
        /// Static initializers run in textual order before the static constructor, so Puerto is
        /// chosen before Servidor.Iniciar uses it, and the one server serves every test.
        /// </summary>
        static readonly int Puerto = PuertoLibre();
        static readonly Servidor Servidor = new Servidor();
        /// <summary>
        /// Recursive query that counts to 3,000,000; the timeout tests rely on it taking longer
        /// than the 200 ms set by AcortarPlazo.
        /// </summary>
        const string Lento = "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 3000000) SELECT count(*) FROM c";
        /// <summary>
        /// Ref argument for the AS_ calls; xUnit creates a new instance for each test, so it starts
        /// null every time.
        /// </summary>
        object owner;

        static KNmDpaceTests()
        {
            Servidor.Iniciar(Puerto);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read and then released so the
        /// server can bind it.
        /// </summary>
        static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        static KNmDpace Conectar()
        {
            var kactus = new KNmDpace();
            kactus.Set_Appserver("localhost", Puerto.ToString());
            // Fixed, non-empty credentials; the server refuses most calls on a connection until
            // ProgramLogin succeeds.
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out _, out _));
            return kactus;
        }

        static object[] Sql(KNmDpace kactus, params object[] datos)
        {
            // The statement goes first and its positional values after it; success is asserted and
            // the error text is dropped.
            Assert.Equal(0, kactus.EjecutarSQL(datos, out object filas, out string error));
            return (object[])filas;
        }

        static string CrearTabla(KNmDpace kactus)
        {
            // A GUID in N format is 32 hex digits with no hyphens, so the name is a valid unquoted
            // identifier and does not clash with other tests' tables in the shared database.
            string tabla = "T" + Guid.NewGuid().ToString("N");
            // The columns are untyped, so SQLite returns integers as long, which is why later
            // assertions compare with 2L and 3L.
            Sql(kactus, "CREATE TABLE " + tabla + " (ID, NOMBRE)");
            Sql(kactus, "INSERT INTO " + tabla + " VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
            return tabla;
        }

        static void AcortarPlazo(KNmDpace kactus)
        {
            // Reads the client's channel from the private field com, so renaming that field breaks
            // these tests; with 200 ms, a call gives up before Lento finishes.
            var canal = (IContextChannel)typeof(KNmDpace).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kactus);
            canal.OperationTimeout = TimeSpan.FromMilliseconds(200);
        }

        object[] Registros(KNmDpace kactus, string tabla, int cantidad, out int recsOut, string sql = "", object parametros = null)
        {
            // An empty sql makes the server read the whole table, a null parametros is sent as no
            // parameters, and a cantidad of -1 means no row limit.
            return (object[])kactus.AS_GetRecords(tabla, cantidad, out recsOut, 0, sql, ref parametros, ref owner);
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuarioOElError()
        {
            using var kactus = new KNmDpace();
            kactus.Set_Appserver("localhost", Puerto.ToString());
            // An empty user is rejected with code 1 and a message; the same object can then log in
            // and gets the user name back.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "", "clave" }, out object salida, out string error));
            Assert.NotEmpty(error);
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "ana", "clave" }, out salida, out error));
            Assert.Equal(new object[] { "ana" }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            using var kactus = Conectar();
            // Client and server share a machine, so the server clock must fall within a minute of
            // the local one.
            Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void EjecutarSQL_LigaArgumentosYDevuelveFilasOElError()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            // $1 and $2 are bound in order from the values after the SQL, here 4 and 'cuatro'.
            Sql(kactus, "INSERT INTO " + tabla + " VALUES ($1, $2)", 4, "cuatro");
            var filas = Sql(kactus, "SELECT NOMBRE FROM " + tabla + " WHERE ID >= $1", 3);
            Assert.Equal(new object[] { new object[] { "tres" }, new object[] { "cuatro" } }, filas);
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELEC 1" }, out _, out string error));
            Assert.Contains("syntax error", error);
            AcortarPlazo(kactus);
            // The insert outlasts the 200 ms timeout, so the client throws, but the server keeps
            // running it; the next query waits on the server's database lock until the insert is
            // done, so it must find row 5.
            Assert.Throws<COMException>(() => kactus.EjecutarSQL(new object[] { "INSERT INTO " + tabla + " SELECT 5, 'cinco' FROM (" + Lento + ")" }, out _, out _));
            Assert.Single(Sql(kactus, "SELECT ID FROM " + tabla + " WHERE ID = 5"));
        }

        [Fact]
        public void AS_GetProviderNames_ListaLasTablas()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            Assert.Contains(tabla, (string)kactus.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetRecords_LimitaLaCantidadYLigaParametros()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            // A Count of 2 trims the three rows to two, and RecsOut reports the trimmed count.
            Assert.Equal(2, Registros(kactus, tabla, 2, out int recsOut).Length);
            Assert.Equal(2, recsOut);
            var filas = Registros(kactus, tabla, -1, out recsOut, "SELECT ID FROM " + tabla + " WHERE NOMBRE = $1", new object[] { "dos" });
            Assert.Equal(new object[] { new object[] { 2L } }, filas);
        }

        [Fact]
        public void AS_ApplyUpdates_InsertaFilasYCuentaLosErrores()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            // The second row has one value for a two-column table, so its insert fails: one error
            // is reported and only row 4 is added, leaving four rows.
            object delta = new object[] { new object[] { 4, "cuatro" }, new object[] { 5 } };
            var errores = kactus.AS_ApplyUpdates(tabla, delta, -1, out int errorCount, ref owner);
            Assert.Equal(1, errorCount);
            Assert.Single((object[])errores);
            Assert.Equal(4, Registros(kactus, tabla, -1, out _).Length);
            // With no errors the server returns null, which must reach the client as DBNull.Value.
            Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates(tabla, new object[] { new object[] { 6, "seis" } }, -1, out errorCount, ref owner));
            // The trigger runs Lento after every insert into the table, so the next row both hits
            // the shortened timeout and is still stored.
            Sql(kactus, "CREATE TRIGGER " + tabla + "_lento AFTER INSERT ON " + tabla + " BEGIN SELECT * FROM (" + Lento + "); END");
            AcortarPlazo(kactus);
            Assert.Throws<COMException>(() => kactus.AS_ApplyUpdates(tabla, new object[] { new object[] { 7, "siete" } }, -1, out errorCount, ref owner));
            Assert.Single(Sql(kactus, "SELECT ID FROM " + tabla + " WHERE ID = 7"));
        }

        [Fact]
        public void AS_Execute_ActualizaConParametros()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            object parametros = new object[] { "DOS", 2 };
            // The values in parametros bind to $1 and $2, setting row 2's name to 'DOS'.
            kactus.AS_Execute(tabla, "UPDATE " + tabla + " SET NOMBRE = $1 WHERE ID = $2", ref parametros, ref owner);
            Assert.Equal(new object[] { new object[] { "DOS" } }, Sql(kactus, "SELECT NOMBRE FROM " + tabla + " WHERE ID = 2"));
        }

        [Fact]
        public void AS_GetParams_DevuelveLasColumnas()
        {
            using var kactus = Conectar();
            Assert.Equal(new object[] { "ID", "NOMBRE" }, kactus.AS_GetParams(CrearTabla(kactus), ref owner));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFilaPedida()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            // The row value is matched against the first column, ID; 9 matches nothing and gives
            // null.
            Assert.Equal(new object[] { 3L, "tres" }, kactus.AS_RowRequest(tabla, 3, 0, ref owner));
            Assert.Null(kactus.AS_RowRequest(tabla, 9, 0, ref owner));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLasFilasPedidas()
        {
            using var kactus = Conectar();
            // Each value is matched against ID, so 1 and 3 return those two whole rows.
            var filas = (object[])kactus.AS_DataRequest(CrearTabla(kactus), new object[] { 1, 3 });
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 3L, "tres" } }, filas);
        }

        [Fact]
        public void Generic_MuestraEmpresaYSalidasDeLaSesion()
        {
            using var kactus = Conectar();
            kactus.AsignaEmpresa(new object[] { "EMP01" });
            kactus.ActualizarSalidas("NM001");
            kactus.ActualizarSalidas("NM002");
            // Generic returns the number of input values, 1 here, and echoes them after the user,
            // the company and the comma-joined program codes kept by this connection's session.
            Assert.Equal(1, kactus.Generic(new object[] { "dato" }, out object salida));
            Assert.Equal(new object[] { "ana", "EMP01", "NM001,NM002", "dato" }, salida);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
        {
            using var kactus = Conectar();
            kactus.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "-e 1", "A", "ana", out object rutas);
            // Each program code gets .exe and, when parameters are given, a space followed by
            // them.
            Assert.Equal(new object[] { "NM001.exe -e 1", "NM002.exe -e 1" }, rutas);
        }

        [Fact]
        public void GenerarRMT_CuentaLosDatos()
        {
            using var kactus = Conectar();
            Assert.Equal(3, kactus.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void DiviPol_FiltraPorCodigo()
        {
            using var kactus = Conectar();
            // DIVIPOL has a fixed name in the shared database, so it is created only if absent,
            // and the checks look for single rows rather than the whole result.
            Sql(kactus, "CREATE TABLE IF NOT EXISTS DIVIPOL (CODIGO, NOMBRE)");
            Sql(kactus, "INSERT INTO DIVIPOL VALUES ('05001', 'MEDELLIN'), ('11001', 'BOGOTA')");
            Assert.Equal(0, kactus.DiviPol(new object[] { "11001" }, out object filas, out _));
            Assert.Contains(new object[] { "11001", "BOGOTA" }, (object[])filas);
            Assert.DoesNotContain(new object[] { "05001", "MEDELLIN" }, (object[])filas);
        }

        [Fact]
        public void Errores_DelServidorLleganComoCOMException()
        {
            using var sinIngreso = new KNmDpace();
            sinIngreso.Set_Appserver("localhost", Puerto.ToString());
            // A connection that never logged in is refused by the server, and the fault text
            // reaches the client inside a COMException.
            Assert.Contains("Sesión no iniciada", Assert.Throws<COMException>(() => sinIngreso.Generic(new object[0], out _)).Message);
            using var kactus = Conectar();
            // SQLite's missing-table error reaches the client by the same path.
            Assert.Contains("no such table", Assert.Throws<COMException>(() => Registros(kactus, "NOEXISTE", -1, out _)).Message);
        }

        [Fact]
        public void AS_GetRecords_SeReconectaTrasReiniciarElServidor()
        {
            using var kactus = Conectar();
            string tabla = CrearTabla(kactus);
            // Stopping closes the listener and every open connection. A session on a new
            // connection starts without a login, so this passes only if the client reconnects and
            // logs in again; the table survives because the database lasts as long as the process.
            Servidor.Detener();
            Servidor.Iniciar(Puerto);
            Assert.Equal(3, Registros(kactus, tabla, -1, out _).Length);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            var kactus = Conectar();
            kactus.Dispose();
            // After Dispose, a call fails with a COMException whose message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => kactus.BuscarFechaServidor()).Message);
        }
    }
}
