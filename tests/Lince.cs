/*
 * Seeds and cleans the lince database for one test at a time over a single ODBC connection. The
 * constructor opens the connection and inserts a work code and a parameter range keyed by a fresh
 * regimen; WorkCode and Parameters update those rows, Employee and Closing insert rows and
 * remember their ids, and Periods and Deductions read results back. Exec, Scalar and Rows all go
 * through Command, which binds values by position. Dispose deletes the remembered rows, then the
 * regimen's rows, and closes the connection, while Run starts the built program under mono for the
 * batch tests.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace procesalincevacaciones.Tests
{
    /// <summary>
    /// Classes marked with the "lince" collection run one after another rather than in parallel,
    /// since their tests all write to the same database.
    /// </summary>
    [CollectionDefinition("lince")]
    public class LinceCollection { }

    /// <summary>
    /// One test's rows in the lince database, put in through the program's own connection
    /// string with values as parameters, and removed on Dispose. Each test has its own regimen:
    /// a work code of 15 days a year, no extra days and periods kept 3 years, and a parameter
    /// range with 8-hour days that charges nothing; a test changes what it needs.
    /// </summary>
    public sealed class Lince : IDisposable
    {
        /// <summary>
        /// Static, so every test in the run uses the same day even if the run passes midnight.
        /// </summary>
        public static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// T plus nine hex digits of a new GUID, made fresh for each instance, keeping each test's
        /// work code, parameters and employees apart.
        /// </summary>
        public readonly string Regimen = "T" + Guid.NewGuid().ToString("N").Substring(0, 9);
        /// <summary>
        /// The connection string the program itself reads from configuration, under its settings
        /// name.
        /// </summary>
        readonly OdbcConnection conn = new OdbcConnection(ConfigurationManager.ConnectionStrings["procesalince.Properties.Settings.linceConnectionString"].ConnectionString);
        /// <summary>
        /// Ids that Dispose deletes.
        /// </summary>
        readonly List<int> employees = new List<int>();
        readonly List<int> closings = new List<int>();

        public Lince()
        {
            conn.Open();
            // Default code: 15 days a period, no extra days, no weekend or holiday charging, not
            // proportional, periods kept 3 years, over a date range wide enough for every date the
            // tests use.
            Exec("INSERT INTO tblvacaciones_codigotrabajo (descripcion, numdiasvacacionperiodo, numdiasadicionalesanio, minimoaniosadicionales, maximoaniosadicionales, cargafinsemana, cargaferiados, descuentoproporcional, periodocaducavacaciones, fechainicio, fechafin, regimen) VALUES (?, 15, 0, 5, 30, false, false, false, 3, ?, ?, ?)",
                Regimen, new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), Regimen);
            // Default parameters: nothing charged, monthly windows, at most 30 days a request, no
            // minimum period and 8-hour days.
            Exec("INSERT INTO tblvacaciones_parametros (descripcion, cargaatrasos, numeroatrasos, periodoatrasos, tiempominimoatrasos, tiempoatrasos, cargafaltas, cargatiempoincompleto, tiempominimoincompleto, periodotiempoincompleto, tiempoincompleto, diasmaximosolicitud, diasadicionalesindividuales, tiempominimoperiodo, tiempomaximoanio, horaslaborablesdiaria, fechainicio, fechafin, regimen) VALUES (?, false, 1, 'Mensual', '00:00', '00:00', false, false, '00:00', 'Mensual', '00:00', 30, false, 0, 1, 8, ?, ?, ?)",
                Regimen, new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), Regimen);
        }

        /// <summary>
        /// The assignments text is spliced into the SQL and its ? markers are bound to values in
        /// order; Regimen goes last for the WHERE, so callers must pass exactly one value per
        /// marker.
        /// </summary>
        public void WorkCode(string assignments, params object[] values) =>
            Exec("UPDATE tblvacaciones_codigotrabajo SET " + assignments + " WHERE regimen = ?", values.Concat(new object[] { Regimen }).ToArray());

        public void Parameters(string assignments, params object[] values) =>
            Exec("UPDATE tblvacaciones_parametros SET " + assignments + " WHERE regimen = ?", values.Concat(new object[] { Regimen }).ToArray());

        /// <summary>
        /// apellidos is set to Regimen and lucodigo to 1, the balance starts at 0, and RETURNING
        /// gives the new id.
        /// </summary>
        public int Employee(DateTime hired, int situacion = 1)
        {
            int id = Convert.ToInt32(Scalar("INSERT INTO tblpersonal (nombres, apellidos, fechaingreso, lucodigo, regimen, situacion, numdiasvac) VALUES (?, ?, ?, 1, ?, ?, 0) RETURNING id",
                "N" + employees.Count, Regimen, hired, Regimen, situacion));
            employees.Add(id);
            return id;
        }

        /// <summary>
        /// Remembers the id so Dispose removes this closing date.
        /// </summary>
        public void Closing(DateTime date) =>
            closings.Add(Convert.ToInt32(Scalar("INSERT INTO tblcontrol_cierre (fechacierre) VALUES (?) RETURNING id", date)));

        /// <summary>Adds an approved deduction and returns its id.</summary>
        public int Deduction(int employee, string type, DateTime from, DateTime to, string fromHour, string toHour, decimal hours) =>
            Convert.ToInt32(Scalar("INSERT INTO tblvacaciones_descuentos (mpcodigo, fechainicial, fechafinal, horainicial, horafinal, tiempodescuentod, tipodescuento, is_active, autorizado) VALUES (?, ?, ?, cast(? as time), cast(? as time), ?, ?, 1, 1) RETURNING id",
                employee, from, to, fromHour, toHour, hours, type));

        /// <summary>
        /// Oldest first, so tests can read periods by their order.
        /// </summary>
        public List<Dictionary<string, object>> Periods(int employee) =>
            Rows("SELECT * FROM tblvacaciones_personal WHERE mpcodigo = ? ORDER BY fechainicio", employee);

        /// <summary>
        /// Ordered by type, start date and id, the order the tests' expected summaries follow.
        /// </summary>
        public List<Dictionary<string, object>> Deductions(int employee) =>
            Rows("SELECT * FROM tblvacaciones_descuentos WHERE mpcodigo = ? ORDER BY tipodescuento, fechainicial, id", employee);

        /// <summary>The server's clock, as text, to count the connections opened after it.</summary>
        public string Clock() => (string)Scalar("SELECT cast(clock_timestamp() as varchar)");

        /// <summary>The connections to lince opened after a clock reading and still open.</summary>
        public int ConnectionsOpenedAfter(string clock) =>
            Convert.ToInt32(Scalar("SELECT count(*) FROM pg_stat_activity WHERE datname = 'lince' AND backend_type = 'client backend' AND backend_start > cast(? as timestamptz)", clock));

        /// <summary>
        /// Returns the number of rows affected.
        /// </summary>
        public int Exec(string sql, params object[] values)
        {
            using (var cmd = Command(sql, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The first column of the first row, such as an id from RETURNING.
        /// </summary>
        public object Scalar(string sql, params object[] values)
        {
            using (var cmd = Command(sql, values))
                return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Each row becomes a map from column name to value; a result with two columns of one name
        /// would make ToDictionary throw.
        /// </summary>
        public List<Dictionary<string, object>> Rows(string sql, params object[] values)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var cmd = Command(sql, values))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            return rows;
        }

        /// <summary>
        /// ODBC binds ? markers by position, so the parameter name goes unused and the values must
        /// come in the markers' order.
        /// </summary>
        OdbcCommand Command(string sql, object[] values)
        {
            var cmd = new OdbcCommand(sql, conn);
            foreach (var value in values)
                cmd.Parameters.AddWithValue("?", value);
            return cmd;
        }

        /// <summary>Runs the built program with the given arguments and returns what it printed.</summary>
        public static string Run(params string[] args)
        {
            // Runs mono on the assembly holding CalculoVacaciones, with each argument wrapped in
            // quotes so one with spaces stays a single argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(CalculoVacaciones).Assembly.Location }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Reading all output before waiting keeps the child from blocking on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            // Rows keyed by the employee go first, then the employee rows, then the closings, then
            // the regimen's code and parameter rows.
            foreach (var table in new[] { "tblvacaciones_personal", "tblvacaciones_descuentos", "tblpersonalsalidas", "tblpersonalcontratos", "tblresumen", "tblhisresumen" })
                foreach (var id in employees)
                    Exec("DELETE FROM " + table + " WHERE mpcodigo = ?", id);
            foreach (var id in employees)
                Exec("DELETE FROM tblpersonal WHERE id = ?", id);
            foreach (var id in closings)
                Exec("DELETE FROM tblcontrol_cierre WHERE id = ?", id);
            Exec("DELETE FROM tblvacaciones_codigotrabajo WHERE regimen = ?", Regimen);
            Exec("DELETE FROM tblvacaciones_parametros WHERE regimen = ?", Regimen);
            conn.Close();
        }
    }
}
