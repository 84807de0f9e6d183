/*
 * Batch entry point. It opens an ODBC connection from the configured connection string and reads a
 * filter and a row limit from the command line. It then selects the ids of active employees
 * (situacion = 1), ordered by surname and name. Each id is handed to a new CalculoVacaciones, and
 * these run in parallel. The connection is used only for the employee query.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Threading.Tasks;

namespace procesalincevacaciones
{
    class Program
    {
        static void Main(string[] args)
        {
            OdbcConnection conn;
            try { 
                conn = new OdbcConnection();
                conn.ConnectionString = ConfigurationManager.ConnectionStrings["procesalince.Properties.Settings.linceConnectionString"].ConnectionString;
                conn.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // If the connection fails, the program prints the message and exits before reading
                // any arguments.
                return;
            }

            #region ARGUMENTOS
            // With fewer than two arguments it only prints usage, but it still reaches conn.Close.
            if (args.Length < 2)
            {
                Console.WriteLine("Ingrese los parámetros de procesamiento, o no están todos");
                Console.WriteLine("Uso: procesalince <string> <string> <string>");
            }
            else
            {
                Console.WriteLine("Inicia Calculo");

                //obtiene el listado de los que son parte del regimen actual
                var comando = new OdbcCommand();
                comando.Connection = conn;
                var filtro = args[0];
                // A non-numeric limit makes int.Parse throw, and nothing here catches it.
                var cantidad = int.Parse(args[1]);
                
                // Any '*' in the filter drops it entirely. Otherwise "regimen = 'A'" becomes "...
                // situacion = 1  AND regimen = 'A' order by ...".
                if (filtro.Contains('*'))
                {
                    filtro = "";
                }
                else
                {
                    filtro = " AND " + filtro;
                }
                comando.CommandText = "select top "+cantidad+" id, nombres, apellidos from tblpersonal where situacion = 1 "+filtro+" order by apellidos, nombres";
                Console.WriteLine(comando.CommandText);

                var reader = comando.ExecuteReader();
                List<int> empleados = new List<int>();
                if(reader.HasRows)
                    while (reader.Read())
                    {
                        empleados.Add(int.Parse(reader["id"].ToString()));
                    }
                reader.Close();

                List<Action> actions = new List<Action>();
                foreach(var mpcodigo in empleados)
                {
                    // A foreach variable is fresh on each iteration, so every action captures its
                    // own employee id.
                    actions.Add(new Action(() =>
                    {
                        new CalculoVacaciones(mpcodigo);
                    }));
                }

                // Math.Max keeps the degree at least 1. Parallel.Invoke blocks until all actions
                // finish and wraps any exceptions in an AggregateException.
                ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(Environment.ProcessorCount, 1) };
                Parallel.Invoke(options, actions.ToArray());

                Console.WriteLine("Procesamiento Terminado");

            }
            #endregion
            conn.Close();
        }
    }
}
