// Part of the stand-in for the Kactus application server: one session a connection, over one in-memory SQLite database a process.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using KNmDpaceBD.ServiceReference;

namespace KactusAppServer
{
    public class Sesion : IAppServerService
    {
        static readonly SqliteConnection Base = Abrir();
        readonly List<string> programas = new List<string>();
        string usuario;
        string empresa;

        public bool Iniciada
        {
            get { return usuario != null; }
        }

        static SqliteConnection Abrir()
        {
            var conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            return conexion;
        }

        static T Leer<T>(string sql, object[] argumentos, Func<SqliteDataReader, T> leer)
        {
            lock (Base)
            {
                using (var comando = Base.CreateCommand())
                {
                    comando.CommandText = sql;
                    for (int i = 0; i < argumentos.Length; i++)
                    {
                        comando.Parameters.AddWithValue("$" + (i + 1), argumentos[i] ?? DBNull.Value);
                    }
                    using (var lector = comando.ExecuteReader())
                    {
                        return leer(lector);
                    }
                }
            }
        }

        static object[] Consultar(string sql, object[] argumentos)
        {
            return Leer(sql, argumentos, lector =>
            {
                var filas = new List<object>();
                while (lector.Read())
                {
                    var fila = new object[lector.FieldCount];
                    for (int c = 0; c < fila.Length; c++)
                    {
                        fila[c] = lector.IsDBNull(c) ? null : lector.GetValue(c);
                    }
                    filas.Add(fila);
                }
                return filas.ToArray();
            });
        }

        static string Tabla(string nombre)
        {
            return "\"" + nombre.Replace("\"", "\"\"") + "\"";
        }

        static string Marcadores(int cantidad)
        {
            return string.Join(", ", Enumerable.Range(1, cantidad).Select(i => "$" + i));
        }

        static object[] Columnas(string proveedor)
        {
            return Leer("SELECT * FROM " + Tabla(proveedor) + " LIMIT 0", new object[0],
                lector => Enumerable.Range(0, lector.FieldCount).Select(c => (object)lector.GetName(c)).ToArray());
        }

        static object[] Filas(string proveedor, object[] valores)
        {
            string sql = "SELECT * FROM " + Tabla(proveedor);
            if (valores.Length > 0)
            {
                sql += " WHERE " + Tabla((string)Columnas(proveedor)[0]) + " IN (" + Marcadores(valores.Length) + ")";
            }
            return Consultar(sql, valores);
        }

        static int Responder(Func<object[]> consulta, out object[] filas, out string error)
        {
            try
            {
                filas = consulta();
                error = "";
                return 0;
            }
            catch (Exception ex)
            {
                filas = new object[0];
                error = ex.Message;
                return 1;
            }
        }

        /// <summary>
        /// MaxErrors is ignored and every row is tried as a plain insert, whereas DataSnap's
        /// AS_ApplyUpdates applies a delta packet of inserts, updates and deletes and stops after
        /// MaxErrors errors, with -1 meaning no limit.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Consultar("INSERT INTO " + Tabla(ProviderName) + " VALUES (" + Marcadores(fila.Length) + ")", fila);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        /// <summary>
        /// Options is ignored, and a Count of 0 returns no rows, whereas in DataSnap a Count of 0
        /// asks for a metadata-only packet.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var filas = string.IsNullOrEmpty(CommandText) ? Filas(ProviderName, new object[0]) : Consultar(CommandText, Params ?? new object[0]);
            if (Count >= 0)
            {
                filas = filas.Take(Count).ToArray();
            }
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Filas(ProviderName, Data);
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Consultar("SELECT name FROM sqlite_master WHERE type = 'table'", new object[0]).Select(f => ((object[])f)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columnas(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Filas(ProviderName, new[] { Row }).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Consultar(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string usuarioIn = Convert.ToString(pDataIN.ElementAtOrDefault(0));
            if (usuarioIn == "" || Convert.ToString(pDataIN.ElementAtOrDefault(1)) == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            usuario = usuarioIn;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { usuario, empresa, string.Join(",", programas) }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            programas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)(p + ".exe" + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            return Responder(() => Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray()), out pDataOUT, out pStError);
        }

        public int DiviPol(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            string codigo = Convert.ToString(pDataIn.ElementAtOrDefault(0));
            return Responder(() => Filas("DIVIPOL", codigo == "" ? new object[0] : new object[] { codigo }), out pDataOut, out pStError);
        }
    }
}
