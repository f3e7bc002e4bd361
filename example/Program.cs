/*
 * Command-line client that connects to the application server at host args[0] and port args[1] and
 * logs in as user args[2] with password args[3]. It then prints the server date and the provider
 * names, and runs each further argument as SQL, printing its rows or its error.
 */
using System;
using System.Linq;
using KNmDpaceBD;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            using (var kactus = new KNmDpace())
            {
                object salida;
                string error;
                kactus.Set_Appserver(args[0], args[1]);
                // A result of 1 means the login failed, and error holds the reason.
                if (kactus.ProgramLogin(new object[] { args[2], args[3] }, out salida, out error) == 1)
                {
                    Console.Error.WriteLine("Error de ingreso: " + error);
                    return 1;
                }
                Console.WriteLine("Fecha del servidor: " + kactus.BuscarFechaServidor());
                Console.WriteLine("Proveedores: " + kactus.AS_GetProviderNames());
                foreach (string sql in args.Skip(4))
                {
                    if (kactus.EjecutarSQL(new object[] { sql }, out salida, out error) == 1)
                    {
                        Console.WriteLine(sql + ": " + error);
                        continue;
                    }
                    // The casts expect an array of rows, each row an array of column values.
                    foreach (object[] fila in (object[])salida)
                    {
                        Console.WriteLine(string.Join(", ", fila));
                    }
                }
            }
            return 0;
        }
    }
}
