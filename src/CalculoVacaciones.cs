/*
 * Recomputes one employee's vacation balance in the database during a single constructor run. It
 * loads the employee, the regime's work codes and parameter sets, contracts and holidays. It then
 * rebuilds the yearly vacation periods and regenerates automatic deductions for lateness,
 * incomplete time, absences and individual extra days. Next it recalculates each authorized
 * deduction and finally spends the deductions against the periods. The steps share the lists and
 * fields filled before them, so their order in the constructor matters, and all work goes through
 * ODBC commands on the two connections the constructor opens.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace procesalincevacaciones
{
    /// <summary>
    /// The whole calculation happens inside the constructor. Once it returns, the public lists hold
    /// what was loaded and the database holds the results.
    /// </summary>
    class CalculoVacaciones
    {
        /// <summary>
        /// Main connection. It carries every reader and nearly every write.
        /// </summary>
        private OdbcConnection conn;
        /// <summary>
        /// Second connection, used only by descuentos to update rows while its reader on conn is
        /// still open.
        /// </summary>
        private OdbcConnection conn1;
        /// <summary>
        /// Latest closing date from tblcontrol_cierre, or null when none is recorded. Null switches
        /// atrasos, faltas and tiempoIncompleto to their no-closing branches, and makes adicionales
        /// do nothing.
        /// </summary>
        private Control_cierre control_Cierre;

        /// <summary>
        /// Employee id. It is concatenated into most queries and is also the tblpersonal row
        /// updated with the final balance.
        /// </summary>
        public int mpcodigo { get; set; }
        /// <summary>
        /// Only passed on to calculaFeriadoFinDeSemana in descuentos.
        /// </summary>
        public int lucodigo { get; set; }
        /// <summary>
        /// Start of the first vacation period. salidas checks it against earlier exits, and the
        /// no-closing branches use it as a lower date bound.
        /// </summary>
        public DateTime fechaingreso { get; set; }
        public double diasVacacionDisponibles { get; private set; } = 0;
        /// <summary>
        /// Filters the work codes and parameter sets loaded by init, so it must be set before init
        /// runs.
        /// </summary>
        public string regimen { get; set; }
        /// <summary>
        /// Earlier exits of the employee. salidas fills it, and periodos sums their
        /// aniosTrabajados.
        /// </summary>
        public List<SalidaPersonal> ListadoSalidaPersonal { get; }
        /// <summary>
        /// Authorized deductions, filled and recalculated by descuentos and spent by calculo.
        /// </summary>
        public List<Permisos> ListadoPermisos { get; }
        /// <summary>
        /// Vacation periods as stored after periodos has rewritten them, including their database
        /// ids.
        /// </summary>
        public List<Periodo> ListadoPeriodos { get; }
        /// <summary>
        /// Work codes of the regime. Each carries a date range, and lookups take the first one
        /// covering a date.
        /// </summary>
        public List<tblvacaciones_codigotrabajo> ListadoCodigoTrabajo { get; }
        /// <summary>
        /// Parameter sets of the regime, each valid for a date range. They drive the deduction
        /// generators.
        /// </summary>
        public List<Parametros> ListadoParametros { get; }
        /// <summary>
        /// Employee contracts. descuentos prefers their daily hours over the parameter set's value.
        /// </summary>
        public List<Contratos> ListadoContratos { get; }
        /// <summary>
        /// Every row of tblfestivos, with no filter.
        /// </summary>
        public List<Feriado> ListadoFeriado { get; }

        /// <summary>
        /// Fills the regime-dependent lists and the closing date, reusing one command for five
        /// queries and closing each reader before the next ExecuteReader.
        /// </summary>
        public void init()
        {
            OdbcCommand cmd = new OdbcCommand();
            cmd.Connection = conn;
            // ODBC binds ? placeholders by position; the parameter name plays no part in matching.
            cmd.CommandText = "SELECT * FROM tblvacaciones_codigotrabajo where regimen=?";
            cmd.Parameters.AddWithValue("@regimen", regimen);
            OdbcDataReader read = cmd.ExecuteReader();
            Console.WriteLine("codigo trabajo");
            while (read.Read())
            {
                // Boolean.Parse, DateTime.Parse and int.Parse throw on text they cannot read, such
                // as the empty string a NULL column gives. That exception aborts the whole
                // calculation.
                ListadoCodigoTrabajo.Add(new tblvacaciones_codigotrabajo
                {
                    cargaferiados = Boolean.Parse(read["cargaferiados"].ToString()),
                    cargafinsemana = Boolean.Parse(read["cargafinsemana"].ToString()),
                    descuentoproporcional = Boolean.Parse(read["descuentoproporcional"].ToString()),
                    descripcion = read["descripcion"].ToString(),
                    fechafin = DateTime.Parse(read["fechafin"].ToString()),
                    fechainicio = DateTime.Parse(read["fechainicio"].ToString()),
                    maximoaniosadicionales = int.Parse(read["maximoaniosadicionales"].ToString()),
                    minimoaniosadicionales = int.Parse(read["minimoaniosadicionales"].ToString()),
                    numdiasadicionalesanio = int.Parse(read["numdiasadicionalesanio"].ToString()),
                    numdiasvacacionperiodo = int.Parse(read["numdiasvacacionperiodo"].ToString()),
                    periodocaducavacaciones = int.Parse(read["periodocaducavacaciones"].ToString()),
                    regimen = read["regimen"].ToString()
                });
                Console.WriteLine(read["fechafin"].ToString());
            }
            read.Close();

            // Dates and times are cast to text so Parametros receives strings. The regimen
            // parameter added above still binds to this query's single placeholder.
            cmd.CommandText = "SELECT id, descripcion, cast(fechainicio as VARCHAR) as fechainicio, cast(fechafin as VARCHAR) as fechafin, tiempominimoperiodo, cargaatrasos, numeroatrasos, periodoatrasos, cargatiempoincompleto, periodotiempoincompleto, cargafaltas, horaslaborablesdiaria, diasadicionalesindividuales, cast( tiempoatrasos as nvarchar) as tiempoatrasos, cast( tiempominimoincompleto as nvarchar) as tiempominimoincompleto, cast( tiempoincompleto as nvarchar) as tiempoincompleto, cast( tiempominimoatrasos as nvarchar) as tiempominimoatrasos, regimen  FROM tblvacaciones_parametros WHERE regimen=?";

            read = cmd.ExecuteReader();
            Console.WriteLine("Parametros vacaciones");
            while (read.Read())
            {
                ListadoParametros.Add(new Parametros(read));
            }
            read.Close();
            // The remaining queries have no placeholder, so the regimen parameter is removed
            // before them.
            cmd.Parameters.Clear();

            // MAX returns one row even for an empty table. Its NULL reads back as an empty string,
            // so control_Cierre then stays null.
            cmd.CommandText = "SELECT MAX(fechacierre) as fechacierre FROM tblcontrol_cierre";
            read = cmd.ExecuteReader();
            Console.WriteLine("Control cierre");
            if (read.HasRows)
            {
                read.Read();
                if (read["fechacierre"].ToString() != "")
                    control_Cierre = new Control_cierre
                    {
                        fechacierre = DateTime.Parse(read["fechacierre"].ToString())
                    };
            }
            read.Close();


            // Contract dates come back as text for the Contratos constructor.
            cmd.CommandText = "select cast(fechainicial as VARCHAR) as fechainicial, cast(fechafinal as VARCHAR) as fechafinal, horasjornadadiaria from tblpersonalcontratos where mpcodigo="+mpcodigo;

            read = cmd.ExecuteReader();
            Console.WriteLine("Contratos Personal");
            while (read.Read())
            {
                ListadoContratos.Add(new Contratos(read));
            }
            read.Close();

            // The whole holiday table is loaded; filtering happens later inside
            // calculaFeriadoFinDeSemana.
            cmd.CommandText = "SELECT * from tblfestivos";

            read = cmd.ExecuteReader();
            while (read.Read())
            {
                ListadoFeriado.Add(new Feriado(read));
            }
            read.Close();
        }

        public double tiempoAcumulado = 0;
        public double periodosVacaciones = 0;
        public double diasVacacionTotales = 0;

        /// <summary>
        /// Shared command used by the constructor, atrasos, faltas and tiempoIncompleto. Those
        /// methods rely on the Connection the constructor assigns to it before they run.
        /// </summary>
        OdbcCommand odbcCommand = new OdbcCommand();

        /// <summary>
        /// Hours charged for each absence day in faltas.
        /// </summary>
        int horasLaborablesDiarias = 8;
        /// <summary>
        /// Set by periodos when the stored first period does not start on the hire date. That
        /// triggers deleting all of the employee's stored periods.
        /// </summary>
        private bool registro = false;

        /// <summary>
        /// Runs the full calculation, so creating the object is the only entry point. No
        /// transaction wraps the steps, so writes made before a failing step remain in the
        /// database.
        /// </summary>
        public CalculoVacaciones(int mpcodigo)
        {
            // The culture matters beyond display. Decimals and doubles concatenated into SQL get a
            // dot separator, DateTime.Parse reads database text by US rules, and
            // DateTime.ToString() without a format gives month/day/year.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

            this.mpcodigo = mpcodigo;

            ListadoSalidaPersonal = new List<SalidaPersonal>();
            ListadoPermisos = new List<Permisos>();
            ListadoCodigoTrabajo = new List<tblvacaciones_codigotrabajo>();
            ListadoParametros = new List<Parametros>();
            ListadoPeriodos = new List<Periodo>();
            ListadoContratos = new List<Contratos>();
            ListadoFeriado = new List<Feriado>();

            conn = new OdbcConnection();
            conn.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["procesalince.Properties.Settings.linceConnectionString"].ConnectionString;
            conn.Open();

            conn1 = new OdbcConnection();
            conn1.ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["procesalince.Properties.Settings.linceConnectionString"].ConnectionString;
            conn1.Open();

            try
            {
                odbcCommand.Connection = conn;
                // If several rows came back, the last one's values would stand. With none,
                // fechaingreso, lucodigo and regimen keep their defaults and the remaining steps
                // still run.
                odbcCommand.CommandText = "SELECT * FROM tblpersonal WHERE id=" + this.mpcodigo;
                OdbcDataReader read = odbcCommand.ExecuteReader();
                if (read.HasRows)
                    while (read.Read())
                    {
                        this.fechaingreso = DateTime.Parse(read["fechaingreso"].ToString());
                        this.lucodigo = int.Parse(read["lucodigo"].ToString());
                        this.regimen = read["regimen"].ToString();
                        Console.WriteLine(read["apellidos"]?.ToString() + " " + read["nombres"]?.ToString());
                    }
                else {
                    Console.WriteLine("Empleado no encontrado");
                }
                read.Close();
                // init needs regimen and salidas needs fechaingreso. periodos writes the periods
                // that the query below reads back, so these three calls must come first and in
                // this order.
                init();
                salidas();
                periodos();


                // Reloads the rows periodos has just written, with their ids, for ubicapermiso and
                // calculo. The new command needs its Connection set again on the next line.
                odbcCommand = new OdbcCommand("SELECT * FROM tblvacaciones_personal WHERE mpcodigo=" + this.mpcodigo);
                odbcCommand.Connection = conn;
                read = odbcCommand.ExecuteReader();
                while (read.Read())
                {
                    ListadoPeriodos.Add(new Periodo(read));
                }
                read.Close();

                try
                {
                    // atrasos runs before faltas because faltas skips days that already hold a
                    // one-day Atrasos row. descuentos runs after the generators and fills
                    // ListadoPermisos, which calculo needs.
                    atrasos();
                    tiempoIncompleto();
                    faltas();
                    adicionales();
                    descuentos();
                    calculo();
                }
                catch (Exception ex)
                {
                    // The stack trace is printed here; only the message travels on in the new
                    // exception.
                    Console.WriteLine(ex.StackTrace);
                    throw new Exception(ex.Message);
                }
            }
            finally
            {
                // Both connections are closed however the calculation ends.
                conn.Close();
                conn1.Close();
            }
        }

        /// <summary>
        /// Loads the employee's earlier exits and rejects a hire date that is not later than every
        /// exit. For a hire on 2020-03-01, an exit dated 2020-03-01 or 2021-05-10 throws, while one
        /// on 2019-12-31 passes.
        /// </summary>
        private void salidas()
        {
            OdbcCommand cmd = new OdbcCommand("SELECT * FROM tblpersonalsalidas WHERE mpcodigo=" + mpcodigo);
            cmd.Connection = conn;
            OdbcDataReader read = cmd.ExecuteReader();
            while (read.Read())
            {
                ListadoSalidaPersonal.Add(new SalidaPersonal(read));
            }
            read.Close();

            var lista = ListadoSalidaPersonal.Where(x => x.fechasalida >= this.fechaingreso).ToList();
            if (lista.Count > 0)
            {
                throw new Exception("Fecha de ingreso se encuentra dentro de las fechas de entrada/salida de la empresa por parte del empleado");
            }
        }

        /// <summary>
        /// Regenerates 'Atrasos' rows from unjustified late days, grouped into windows sized by
        /// each parameter set's periodoatrasos. A window yields one row when it holds at least one
        /// late day and at least numeroatrasos of them. With a closing date only sets containing or
        /// following it are redone; without one, all sets are redone from tblresumen.
        /// </summary>
        private void atrasos()
        {
            List<Atraso> atrasos = new List<Atraso>();
            if (control_Cierre != null)
            {
                // Keeps sets whose range contains the closing date or starts on or after it. With
                // closing 2023-06-30, sets spanning 2023-01-01..2023-12-31 or starting 2024-01-01
                // qualify, but one ending 2022-12-31 does not.
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= control_Cierre.fechacierre && x.fechafin >= control_Cierre.fechacierre ||
                            x.fechainicio >= control_Cierre.fechacierre
                        ).ToList();

                foreach (var item in parametros)
                {
                    // Only unauthorized rows from this set's start onward are removed, so
                    // authorized ones survive and later block duplicates through the existing-row
                    // check. The delete runs even when the set does not charge lateness.
                    odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and autorizado=0 and fechainicial>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and tipodescuento='Atrasos'";
                    odbcCommand.ExecuteNonQuery();
                    if (!item.cargaatrasos)
                        continue;

                    // UNION merges both summary tables and drops rows identical in id, date and
                    // lateness. In this branch the rows append to one list shared by all sets; the
                    // window filter picks them by date.
                    odbcCommand.CommandText = "select id, fecha, tiempoatraso from tblhisresumen where hayatraso=1 and mpcodigo=" + mpcodigo + " and sejustificaatraso=0 and fecha>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "' and tiempoatraso>= '" + item.tiempominimoatrasos.ToString() + "' " +
                        "union " +
                        "select id, fecha, tiempoatraso from tblresumen where hayatraso = 1 and mpcodigo = " + mpcodigo + " and sejustificaatraso = 0 and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "'  and tiempoatraso>= '" + item.tiempominimoatrasos.ToString() + "'";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    while (read.Read())
                    {
                        atrasos.Add(new Atraso(read));
                    }
                    read.Close();

                    // Windows run from fechaActual to maximoFecha inclusive, and each next one
                    // starts the day after. For example, Semanal from Jan 1 gives Jan 1–Jan 7,
                    // then Jan 8–Jan 14. An unknown period string falls back to one-day windows.
                    DateTime fechaActual = item.fechainicio;
                    DateTime maximoFecha = item.fechainicio;
                    while (fechaActual <= item.fechafin)
                    {
                        switch (item.periodoatrasos)
                        {
                            case "Semanal": maximoFecha = fechaActual.AddDays(6); break;
                            case "Mensual": maximoFecha = fechaActual.AddMonths(1).AddDays(-1); break;
                            case "Trimestral": maximoFecha = fechaActual.AddMonths(3).AddDays(-1); break;
                            case "Semestral": maximoFecha = fechaActual.AddMonths(6).AddDays(-1); break;
                            default: maximoFecha = fechaActual; break;
                        }

                        var temp = atrasos.Where(x => x.fecha >= fechaActual && x.fecha <= maximoFecha).ToList();

                        decimal tiempodescuento = 0;
                        // With numeroatrasos 3 and Semanal windows, late days on Jan 2, 4 and 6
                        // fall in Jan 1–7 and produce a row. Two late days would not.
                        if (temp.Count > 0 && temp.Count >= item.numeroatrasos)
                        {
                            // If any Atrasos row already covers the window's first late day, such
                            // as an authorized one kept by the delete, the whole window is
                            // skipped. ToString() here yields en-US date-time text.
                            odbcCommand.CommandText = "SELECT * FROM tblvacaciones_descuentos WHERE fechainicial<='" + temp.FirstOrDefault().fecha.ToString() + "' and fechafinal>='" + temp.FirstOrDefault().fecha.ToString() + "' and tipodescuento='Atrasos' and mpcodigo=" + mpcodigo;
                            read = odbcCommand.ExecuteReader();
                            if (read.HasRows)
                            {
                                read.Close();
                                fechaActual = maximoFecha.AddDays(1);
                                continue;
                            }
                            read.Close();

                            // A zero tiempoatrasos charges the actual lateness: 15, 30 and 45
                            // minutes give 5400 s / 3600 = 1.5 hours. Otherwise the set's fixed
                            // time is charged once per window, so 02:00 gives 2 hours however many
                            // late days there were.
                            if (item.tiempoatrasos == TimeSpan.Zero)
                            {
                                temp.ForEach(x =>
                                {
                                    tiempodescuento += ((decimal)x.tiempoatraso.TotalSeconds) / 3600;
                                });
                            }
                            else
                            {
                                tiempodescuento = ((decimal)item.tiempoatrasos.TotalSeconds) / 3600;
                            }
                            // The row spans the whole window and links to the parameter set
                            // through vcparcodigo. The hours go in as an en-US decimal.
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + fechaActual.ToString("yyyy-MM-dd") + "','" + maximoFecha.ToString("yyyy-MM-dd") + "','Atrasos'," + tiempodescuento + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                        fechaActual = maximoFecha.AddDays(1);
                    }

                }

            }
            else
            {
                // Without a closing date, every unauthorized Atrasos row is removed once, before
                // any set is processed.
                odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and tipodescuento='Atrasos' and autorizado=0 ";
                odbcCommand.ExecuteNonQuery();
                // Any two dates satisfy this condition, so every loaded parameter set is
                // processed.
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= fechaingreso ||
                            x.fechainicio >= fechaingreso
                        ).ToList();

                foreach (var item in parametros)
                {
                    if (!item.cargaatrasos)
                        continue;

                    // Only tblresumen is read, limited to days on or after the hire date as well
                    // as within the set's range.
                    odbcCommand.CommandText = "select id, fecha, tiempoatraso from tblresumen where hayatraso = 1 and mpcodigo = " + mpcodigo + " and sejustificaatraso = 0 and fecha>= '" + fechaingreso.ToString("yyyy-MM-dd") + "' and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "'  and tiempoatraso>= '" + item.tiempominimoatrasos.ToString() + "' ";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    // A fresh list for each set, unlike the closing branch.
                    atrasos = new List<Atraso>();
                    while (read.Read())
                    {
                        atrasos.Add(new Atraso(read));
                    }
                    read.Close();

                    DateTime fechaActual = item.fechainicio;
                    DateTime maximoFecha = item.fechainicio;
                    while (fechaActual <= item.fechafin)
                    {
                        switch (item.periodoatrasos)
                        {
                            case "Semanal": maximoFecha = fechaActual.AddDays(6); break;
                            case "Mensual": maximoFecha = fechaActual.AddMonths(1).AddDays(-1); break;
                            case "Trimestral": maximoFecha = fechaActual.AddMonths(3).AddDays(-1); break;
                            case "Semestral": maximoFecha = fechaActual.AddMonths(6).AddDays(-1); break;
                            default: maximoFecha = fechaActual; break;
                        }

                        var temp = atrasos.Where(x => x.fecha >= fechaActual && x.fecha <= maximoFecha).ToList();

                        decimal tiempodescuento = 0;
                        // No existing-row check is needed here, since all unauthorized rows were
                        // deleted above. The count and time rules are the same as in the closing
                        // branch.
                        if (temp.Count > 0 && temp.Count >= item.numeroatrasos)
                        {
                            if (item.tiempoatrasos == TimeSpan.Zero)
                            {
                                temp.ForEach(x =>
                                {
                                    tiempodescuento += ((decimal)x.tiempoatraso.TotalSeconds) / 3600;
                                });
                            }
                            else
                            {
                                tiempodescuento = ((decimal)item.tiempoatrasos.TotalSeconds) / 3600;
                            }
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + fechaActual.ToString("yyyy-MM-dd") + "','" + maximoFecha.ToString("yyyy-MM-dd") + "','Atrasos'," + tiempodescuento + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                        fechaActual = maximoFecha.AddDays(1);
                    }
                }
            }
        }

        /// <summary>
        /// Regenerates 'Faltas' rows, one per absence day, each charging horasLaborablesDiarias
        /// hours against its parameter set. It branches on the closing date the same way atrasos
        /// does.
        /// </summary>
        private void faltas()
        {
            if (control_Cierre != null)
            {
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= control_Cierre.fechacierre && x.fechafin >= control_Cierre.fechacierre ||
                            x.fechainicio >= control_Cierre.fechacierre
                        ).ToList();

                foreach (var item in parametros)
                {
                    // Unauthorized Faltas rows from the set's start onward are removed, even when
                    // the set does not charge absences.
                    odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and autorizado=0 and fechainicial>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and tipodescuento='Faltas'";
                    odbcCommand.ExecuteNonQuery();
                    if (!item.cargafaltas)
                        continue;

                    // Absence days from both summary tables within the set's range.
                    odbcCommand.CommandText = "select id, fecha, tiempoatraso from tblhisresumen where esfalta=1 and mpcodigo=" + mpcodigo + " and fecha>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "' " +
                        "union " +
                        "select id, fecha, tiempoatraso from tblresumen where esfalta = 1 and mpcodigo = " + mpcodigo + " and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "'";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    List<Falta> ausencias = new List<Falta>();
                    while (read.Read())
                    {
                        ausencias.Add(new Falta(read));
                    }
                    read.Close();


                
                    foreach (var jtem in ausencias)
                    {
                        // Matches only an Atrasos row that starts and ends on this very day. A day
                        // holding one gets no Faltas row.
                        odbcCommand.CommandText = "SELECT * FROM tblvacaciones_descuentos WHERE fechainicial='" + jtem.fecha.ToString("yyyy-MM-dd") + "' and fechafinal='" + jtem.fecha.ToString("yyyy-MM-dd") + "' and tipodescuento='Atrasos' and mpcodigo=" + mpcodigo;
                        read = odbcCommand.ExecuteReader();
                        if (read.HasRows)
                        {
                            read.Close();
                        }
                        else {
                            read.Close();
                            // A single-day row: an absence on 2023-03-14 gives start and end
                            // 2023-03-14 with 8 hours.
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + jtem.fecha.ToString("yyyy-MM-dd") + "','" + jtem.fecha.ToString("yyyy-MM-dd") + "','Faltas'," + horasLaborablesDiarias + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                    }
                   
                }

            }
            else
            {
                // Without a closing date, all unauthorized Faltas rows are removed at once, and
                // every set then passes the filter below.
                odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and tipodescuento='Faltas' and autorizado=0 ";
                odbcCommand.ExecuteNonQuery();
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= fechaingreso ||
                            x.fechainicio >= fechaingreso
                        ).ToList();

                foreach (var item in parametros)
                {
                    if (!item.cargafaltas)
                        continue;

                    // Only tblresumen is read, bounded by the set's own range and not by the hire
                    // date.
                    odbcCommand.CommandText = "select id, fecha, tiempoatraso from tblresumen where esfalta = 1 and mpcodigo = " + mpcodigo + " and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "'";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    var ausencias = new List<Falta>();
                    while (read.Read())
                    {
                        ausencias.Add(new Falta(read));
                    }
                    read.Close();

                    foreach (var jtem in ausencias)
                    {
                        odbcCommand.CommandText = "SELECT * FROM tblvacaciones_descuentos WHERE fechainicial='" + jtem.fecha.ToString("yyyy-MM-dd") + "' and fechafinal='" + jtem.fecha.ToString("yyyy-MM-dd") + "' and tipodescuento='Atrasos' and mpcodigo=" + mpcodigo;
                        read = odbcCommand.ExecuteReader();
                        if (read.HasRows)
                        {
                            read.Close();
                        }
                        else
                        {
                            read.Close();
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + jtem.fecha.ToString("yyyy-MM-dd") + "','" + jtem.fecha.ToString("yyyy-MM-dd") + "','Faltas'," + horasLaborablesDiarias + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grants 'Adicional Individuales' rows worth two working days for every five days taken in
        /// short authorized requests. It acts only when a closing date exists. For each set it also
        /// needs a work code covering the set's start with cargafinsemana on, and
        /// diasadicionalesindividuales on in the set.
        /// </summary>
        private void adicionales()
        {
            if (control_Cierre != null)
            {
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= control_Cierre.fechacierre && x.fechafin >= control_Cierre.fechacierre ||
                            x.fechainicio >= control_Cierre.fechacierre
                        ).ToList();

                foreach (var parametro in parametros)
                {
                    // Removes authorized rows of this type starting in the set's range. The rows
                    // inserted below are authorized too, so a rerun replaces them rather than
                    // adding to them.
                    var cmd = new OdbcCommand("DELETE FROM tblvacaciones_descuentos WHERE mpcodigo=" + mpcodigo + " and fechainicial>='" + parametro.fechainicio.ToString("yyyy-MM-dd") + "' and fechainicial<='"+ parametro.fechafin.ToString("yyyy-MM-dd") + "' and tipodescuento='Adicional Individuales' and autorizado=1");
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();

                    var lista = new List<Permisos>();
                    var codigotrabajo = ListadoCodigoTrabajo.Where(x => x.fechainicio <= parametro.fechainicio && x.fechafin >= parametro.fechainicio).FirstOrDefault();

                    // The delete above has already run when a set is skipped here.
                    if (codigotrabajo == null || !codigotrabajo.cargafinsemana || !parametro.diasadicionalesindividuales)
                        continue;

                    // Requests are counted in the order the query returns them, since it has no
                    // ORDER BY.
                    cmd.CommandText = "select id, mpcodigo, cast(fechainicial as VARCHAR) as fechainicial,cast(fechafinal as VARCHAR) as fechafinal,cast(horainicial as VARCHAR) as horainicial,cast(horafinal as VARCHAR) as horafinal, diasferiados, diasfinsemana, numdiasferiados, tiempodescuentod, tipodescuento, vcparcodigo from tblvacaciones_descuentos WHERE mpcodigo=" + mpcodigo + " and fechainicial>='" + parametro.fechainicio.ToString("yyyy-MM-dd") + "' and fechainicial<='" + parametro.fechafin.ToString("yyyy-MM-dd") + "' and (tipodescuento='Solicitud' or tipodescuento='Solicitud Inicial') and autorizado=1";

                    var read = cmd.ExecuteReader();
                    while (read.Read())
                    {
                        lista.Add(new Permisos(read));
                    }
                    read.Close();

                   
                    DateTime fechainicial = DateTime.Now;
                    if (lista.Count > 0)
                    {
                        // Requests of five working days or more are left out; with 8-hour days,
                        // that means anything charging 40 hours or more.
                        var temporal = lista.Where(x => x.tiempodescuentod < 5 * parametro.horaslaborablesdiaria).ToList();
                        decimal dias = 0;
                        // With 8-hour days, requests of 16, 16 and 8 hours bring the count to 2, 4
                        // and 5. At 5 a 16-hour row is inserted from the first request's start to
                        // the third's end, and the count drops to 0.
                        foreach (var jtem in temporal)
                        {
                            // A zero count opens a new block, so its start is this request's
                            // start. This also replaces the DateTime.Now placeholder before it is
                            // used.
                            if (dias == 0)
                            {
                                fechainicial = jtem.fechainicial;
                            }

                            dias += jtem.tiempodescuentod / parametro.horaslaborablesdiaria;
                            if (dias >= 5)
                            {
                                DateTime fechafinal = jtem.fechafinal;
                                string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active,autorizado) VALUES(" + mpcodigo + ",'" + fechainicial.ToString("yyyy-MM-dd") + "','" + fechafinal.ToString("yyyy-MM-dd") + "','Adicional Individuales'," + 2 * parametro.horaslaborablesdiaria + ", " + parametro.id + ",1,1)";
                                cmd.CommandText = txtQry;
                                cmd.ExecuteNonQuery();
                                // Days beyond five carry over. After 24 and 24 hours the count is
                                // 6, a row is made, 1 day remains, and the next block starts at
                                // the second request's start.
                                dias -= 5;
                                if (dias > 0)
                                    fechainicial = jtem.fechainicial;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Regenerates 'Tiempo Incompleto' rows from days with missing hours, using the same
        /// windows and closing-date branches as atrasos. A window qualifies when its total missing
        /// time reaches tiempominimoincompleto, not by a count. It then charges the summed missing
        /// hours, or the set's fixed tiempoincompleto when that is not zero.
        /// </summary>
        private void tiempoIncompleto()
        {
            // In the closing branch, rows from all sets gather in this one list and the window
            // filter picks them by date.
            List<TiempoIncompleto> incompletos = new List<TiempoIncompleto>();
            var tipodescuento = "Tiempo Incompleto";

            if (control_Cierre != null)
            {
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= control_Cierre.fechacierre && x.fechafin >= control_Cierre.fechacierre ||
                            x.fechainicio >= control_Cierre.fechacierre
                        ).ToList();

                foreach (var item in parametros)
                {
                    odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and autorizado=0 and fechainicial>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and tipodescuento='"+tipodescuento+"'";
                    odbcCommand.ExecuteNonQuery();
                    if (!item.cargatiempoincompleto)
                        continue;

                    // Both summary tables, restricted to days flagged tienenovedad with more than
                    // zero missing time.
                    odbcCommand.CommandText = "select id, fecha, horasfalta from tblhisresumen where tienenovedad=1 and mpcodigo=" + mpcodigo + " and fecha>='" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "' and horasfalta> '00:00:00' " +
                        "union " +
                        "select id, fecha, horasfalta from tblresumen where tienenovedad=1 and mpcodigo = " + mpcodigo + " and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "' and horasfalta> '00:00:00'";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    while (read.Read())
                    {
                        incompletos.Add(new TiempoIncompleto(read));
                    }
                    read.Close();

                    DateTime fechaActual = item.fechainicio;
                    DateTime maximoFecha = item.fechainicio;
                    while (fechaActual <= item.fechafin)
                    {
                        switch (item.periodotiempoincompleto)
                        {
                            case "Semanal": maximoFecha = fechaActual.AddDays(6); break;
                            case "Mensual": maximoFecha = fechaActual.AddMonths(1).AddDays(-1); break;
                            case "Trimestral": maximoFecha = fechaActual.AddMonths(3).AddDays(-1); break;
                            case "Semestral": maximoFecha = fechaActual.AddMonths(6).AddDays(-1); break;
                            default: maximoFecha = fechaActual; break;
                        }
                        var temp = incompletos.Where(x => x.fecha >= fechaActual && x.fecha <= maximoFecha).ToList();

                        decimal tiempodescuento = 0;
                        // With Semanal windows and a 01:00 minimum, 20 and 50 missing minutes in
                        // one week sum to 4200 s, which reaches 3600 s. That makes a row charging
                        // 70/60 ≈ 1.17 hours when tiempoincompleto is zero.
                        if (temp.Count > 0 && temp.Sum(x=>x.horasfalta.TotalSeconds) >= item.tiempominimoincompleto.TotalSeconds)
                        {
                            // As in atrasos, an existing row of this type covering the window's
                            // first day skips the window.
                            odbcCommand.CommandText = "SELECT * FROM tblvacaciones_descuentos WHERE fechainicial<='" + temp.FirstOrDefault().fecha.ToString() + "' and fechafinal>='" + temp.FirstOrDefault().fecha.ToString() + "' and tipodescuento='"+tipodescuento+"' and mpcodigo=" + mpcodigo;
                            read = odbcCommand.ExecuteReader();
                            if (read.HasRows)
                            {
                                read.Close();
                                fechaActual = maximoFecha.AddDays(1);
                                continue;
                            }
                            read.Close();

                            if (item.tiempoincompleto == TimeSpan.Zero)
                            {
                                temp.ForEach(x =>
                                {
                                    tiempodescuento += ((decimal)x.horasfalta.TotalSeconds) / 3600;
                                });
                            }
                            else
                            {
                                tiempodescuento = ((decimal)item.tiempoincompleto.TotalSeconds) / 3600;
                            }
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + fechaActual.ToString("yyyy-MM-dd") + "','" + maximoFecha.ToString("yyyy-MM-dd") + "','" + tipodescuento + "'," + tiempodescuento + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                        fechaActual = maximoFecha.AddDays(1);
                        
                    }

                }
            }
            else
            {
                // Without a closing date, all unauthorized rows of this type are deleted once, and
                // every set passes the filter below.
                odbcCommand.CommandText = "delete from tblvacaciones_descuentos where mpcodigo= " + mpcodigo + " and tipodescuento='"+tipodescuento+"' and autorizado=0 ";
                odbcCommand.ExecuteNonQuery();
                var parametros = ListadoParametros.Where(x =>
                            x.fechainicio <= fechaingreso ||
                            x.fechainicio >= fechaingreso
                        ).ToList();

                foreach (var item in parametros)
                {
                    if (!item.cargatiempoincompleto)
                        continue;
                    // Only tblresumen is read, from the hire date on. This query also admits zero
                    // missing time, but the window total must still reach the minimum.
                    odbcCommand.CommandText = "select id, fecha, horasfalta from tblresumen where tienenovedad=1 and mpcodigo = " + mpcodigo + " and fecha>= '" + fechaingreso.ToString("yyyy-MM-dd") + "' and fecha>= '" + item.fechainicio.ToString("yyyy-MM-dd") + "' and fecha<= '" + item.fechafin.ToString("yyyy-MM-dd") + "' and horasfalta>= '00:00:00'";
                    OdbcDataReader read = odbcCommand.ExecuteReader();
                    incompletos = new List<TiempoIncompleto>();
                    while (read.Read())
                    {
                        incompletos.Add(new TiempoIncompleto(read));
                    }
                    read.Close();

                    DateTime fechaActual = item.fechainicio;
                    DateTime maximoFecha = item.fechainicio;
                    while (fechaActual <= item.fechafin)
                    {
                        switch (item.periodotiempoincompleto)
                        {
                            case "Semanal": maximoFecha = fechaActual.AddDays(6); break;
                            case "Mensual": maximoFecha = fechaActual.AddMonths(1).AddDays(-1); break;
                            case "Trimestral": maximoFecha = fechaActual.AddMonths(3).AddDays(-1); break;
                            case "Semestral": maximoFecha = fechaActual.AddMonths(6).AddDays(-1); break;
                            default: maximoFecha = fechaActual; break;
                        }
                        var temp = incompletos.Where(x => x.fecha >= fechaActual && x.fecha <= maximoFecha).ToList();

                        decimal tiempodescuento = 0;
                        if (temp.Count > 0 && temp.Sum(x => x.horasfalta.TotalSeconds) >= item.tiempominimoincompleto.TotalSeconds)
                        {
                            if (item.tiempoincompleto == TimeSpan.Zero)
                            {
                                temp.ForEach(x =>
                                {
                                    tiempodescuento += ((decimal)x.horasfalta.TotalSeconds) / 3600;
                                });
                            }
                            else
                            {
                                tiempodescuento = ((decimal)item.tiempoincompleto.TotalSeconds) / 3600;
                            }
                            string txtQry = "INSERT INTO tblvacaciones_descuentos (mpcodigo,fechainicial,fechafinal,tipodescuento,tiempodescuentod,vcparcodigo,is_active) VALUES(" + mpcodigo + ",'" + fechaActual.ToString("yyyy-MM-dd") + "','" + maximoFecha.ToString("yyyy-MM-dd") + "','" + tipodescuento + "'," + tiempodescuento + ", " + item.id + ",1)";
                            odbcCommand.CommandText = txtQry;
                            odbcCommand.ExecuteNonQuery();
                        }
                        fechaActual = maximoFecha.AddDays(1);
                    }
                }
            }
        }

        /// <summary>
        /// Recalculates each authorized deduction since the hire date and collects it in
        /// ListadoPermisos for calculo. Daily hours come from the first contract active on the
        /// start date, or the parameter set covering it, or stay as Permisos set them. Requests
        /// also get weekend and holiday handling before calcularTiempo, and results are written
        /// back to the same row.
        /// </summary>
        private void descuentos()
        {
            var cmd = new OdbcCommand("select id, mpcodigo, cast(fechainicial as VARCHAR) as fechainicial,cast(fechafinal as VARCHAR) as fechafinal,cast(horainicial as VARCHAR) as horainicial,cast(horafinal as VARCHAR) as horafinal, diasferiados, diasfinsemana, numdiasferiados, tiempodescuentod, tipodescuento, vcparcodigo from tblvacaciones_descuentos WHERE mpcodigo=" + mpcodigo + " and fechainicial>='" + fechaingreso.ToString("yyyy-MM-dd") + "' and autorizado=1");
            cmd.Connection = conn;
            OdbcDataReader read = cmd.ExecuteReader();
            while (read.Read())
            {
                Permisos permiso = new Permisos(read);
                // A contract with a null end date counts as still open.
                var contrato = ListadoContratos.Where(x => x.fechainicial <= permiso.fechainicial && (x.fechafinal >= permiso.fechainicial || x.fechafinal == null)).FirstOrDefault();
                if (contrato != null)
                {
                    permiso.horasLaborablesDiarias = contrato.horasjornadadiaria;
                }
                else
                {
                    var parametro = ListadoParametros.Where(x =>
                    x.fechainicio <= permiso.fechainicial && x.fechafin >= permiso.fechainicial).FirstOrDefault();

                    if (parametro != null)
                    {
                        permiso.horasLaborablesDiarias = parametro.horaslaborablesdiaria;
                    }
                }

                // The covering work code may be null and is passed on as it is.
                var codigotrabajo = ListadoCodigoTrabajo.Where(x => x.fechainicio <= permiso.fechainicial && x.fechafin >= permiso.fechainicial).FirstOrDefault();
                if (permiso.tipodescuento == "Solicitud" || permiso.tipodescuento == "Solicitud Inicial")
                {
                    permiso.calculaFeriadoFinDeSemana(lucodigo, codigotrabajo,ListadoFeriado);
                }
                permiso.calcularTiempo(codigotrabajo);
                ListadoPermisos.Add(permiso);
                // Weekend and holiday flags are stored as 1 or 0, and the hours as en-US decimals.
                var comand = new OdbcCommand("Update tblvacaciones_descuentos set horasLaborablesDiarias="+ permiso.horasLaborablesDiarias + ",diasferiados=" + (permiso.esferiado ? 1 : 0) + ",diasfinsemana=" + (permiso.esfinsemana ? 1 : 0) + ", numdiasferiados=" + permiso.diasferiado + ", tiempodescuentod=" + permiso.tiempodescuentod + "  where id=" + permiso.id);
                comand.Connection = conn1;
                comand.ExecuteNonQuery();
            }
            read.Close();
        }

        /// <summary>
        /// Rebuilds one row per service year in tblvacaciones_personal, from the hire date up to
        /// the current partial year. Full years earn the work code's numdiasvacacionperiodo and the
        /// partial year earns it pro rata by months, with seniority extra days on top. Existing
        /// rows are updated and reset, so calculo always starts from unspent periods.
        /// </summary>
        private void periodos()
        {
            var fechaactual = DateTime.Now;
            var tiempoanios = fechaactual - fechaingreso;
            // Service is measured in 365-day years: a hire on 2020-01-01 and today 2022-07-01 give
            // 912 days, or 2.4986 years.
            periodosVacaciones = tiempoanios.Days / 365.0;
            DateTime temporal;
            // Only the first row returned is checked, since there is no ORDER BY.
            var comand = new OdbcCommand("SELECT TOP(1) * FROM tblvacaciones_personal WHERE mpcodigo=" + mpcodigo);
            comand.Connection = conn;
            var read = comand.ExecuteReader();
            while (read.Read())
            {
                temporal = DateTime.Parse(read["fechainicio"].ToString());
                if (temporal != fechaingreso)
                {
                    registro = true;
                }
                    break;
                
            }
            read.Close();

            if (registro)
            {
                comand = new OdbcCommand("DELETE FROM tblvacaciones_personal WHERE mpcodigo=" + mpcodigo);
                comand.Connection = conn;
                comand.ExecuteNonQuery();
            }


            var fechaAvance = fechaingreso;
            var fechaproxima = fechaingreso.AddYears(1);

            // Rounds up: 2.4986 gives 3 periods, the last one partial, while exactly 2.0 gives 2.
            var TotalPeriodos = Math.Floor(periodosVacaciones) < periodosVacaciones ? Math.Floor(periodosVacaciones)+1 : Math.Floor(periodosVacaciones);
            double acumTotal = 0;
            for (int i = 0; i < TotalPeriodos; i++)
            {
                double acuDias = 0;
                // Without a work code covering the period start, the year earns nothing but its
                // row is still written.
                var codigotrabajo = ListadoCodigoTrabajo.Where(x => x.fechainicio <= fechaAvance && x.fechafin >= fechaAvance).FirstOrDefault();
                double MesesCompletados = -1;
                if (codigotrabajo != null)
                {
                    // More than a full year of service remains from this period on, so the period
                    // is complete.
                    if (periodosVacaciones - i > 1)
                    {
                        acuDias = codigotrabajo.numdiasvacacionperiodo;
                    }
                    else {
                        // Counts whole months from the period start to now. With start 2022-01-01
                        // and now 2022-07-01 at 10:00, the loop ends at 6 with i1 on 2022-08-01.
                        var i1 = fechaAvance;
                        while (i1 < fechaactual)
                        {
                            MesesCompletados++;
                            i1 = i1.AddMonths(1);
                        }

                        // Adds the fraction from the last month start to tomorrow: (2022-07-02
                        // 10:00 − 2022-07-01).Days = 1 gives 1/30, so 6.033 months. At 15 days a
                        // year that earns 15/12 × 6.033 ≈ 7.54 days.
                        double dd = (fechaactual.AddDays(1)-i1.AddMonths(-1)).Days / 30.0;
                        MesesCompletados += dd;
                        // In the first year, pro-rated days need a parameter set covering the hire
                        // date whose tiempominimoperiodo in months has been met. With a 6-month
                        // minimum, 0.4 years of service (4.8 months) earns nothing.
                        if (i == 0)
                        {
                            var parametros = ListadoParametros.Where(x => x.fechainicio <= fechaAvance && x.fechafin >= fechaAvance).FirstOrDefault();
                            if (parametros != null && parametros.tiempominimoperiodo <= periodosVacaciones * 12)
                            {
                                acuDias = codigotrabajo.numdiasvacacionperiodo / 12.0 * MesesCompletados;
                            }
                        }
                        else {
                            acuDias = codigotrabajo.numdiasvacacionperiodo / 12.0 * MesesCompletados;
                        }
                    }

                    // Years from earlier employment, summed from the exits loaded in salidas,
                    // count toward seniority.
                    double temp = ListadoSalidaPersonal.Sum(x => x.aniosTrabajados);
                    // With minimo 5, maximo 15, 1 extra day per year and no earlier years, the
                    // full period i=5 earns (5+1+0−5)×1 = 1 extra day and i=6 earns 2. From i=15
                    // on, the amount stays at (15−5)×1 = 10.
                    if (periodosVacaciones + temp > codigotrabajo.minimoaniosadicionales && i + temp - codigotrabajo.minimoaniosadicionales >= 0)
                    {
                        if (i < codigotrabajo.maximoaniosadicionales)
                        {
                            // Fractional earlier years add one more step and always grant the full
                            // amount, even in the partial last year.
                            if ((int)temp < temp)
                            {
                                acuDias += (i + (int)temp + 1 - codigotrabajo.minimoaniosadicionales) * codigotrabajo.numdiasadicionalesanio;
                            }
                            else {
                                if (periodosVacaciones - i > 1)
                                {
                                    acuDias += (i + 1 + (int)temp - codigotrabajo.minimoaniosadicionales) * codigotrabajo.numdiasadicionalesanio;
                                }
                                else {
                                    // In the partial year, the extra days are pro-rated by the
                                    // same months as the base days.
                                    acuDias += (i + 1 + (int)temp - codigotrabajo.minimoaniosadicionales) * codigotrabajo.numdiasadicionalesanio / 12.0 * MesesCompletados;
                                }
                            }
                        }
                        else {
                            acuDias += (codigotrabajo.maximoaniosadicionales - codigotrabajo.minimoaniosadicionales) * codigotrabajo.numdiasadicionalesanio;
                        }
                    }
                }
                // acumTotal is the running sum, stored as both tiempoacumulado and
                // diasvacaciondisponiblesacum.
                acumTotal += acuDias;

                // A period is matched by its exact start and end. The stored end is the next
                // anniversary, while the description shows the day before it.
                comand = new OdbcCommand("SELECT * FROM tblvacaciones_personal WHERE mpcodigo=" + mpcodigo + " and fechainicio='" + fechaAvance.ToString("yyyy-MM-dd") + "' and fechafin='" + fechaproxima.ToString("yyyy-MM-dd") + "'");
                comand.Connection = conn;
                read = comand.ExecuteReader();
                if (!read.HasRows)
                {
                    read.Close();
                    // A new row starts with all earned days available.
                    comand = new OdbcCommand("INSERT INTO tblvacaciones_personal (descripcion, mpcodigo, fechainicio, fechafin, diasvacacionperiodo, tiempoacumulado, diasvacaciondisponiblesacum,is_active, diasvacaciondisponibles) values ('Periodo " + fechaAvance.ToString("yyyy-MM-dd") + "/" + fechaproxima.AddDays(-1).ToString("yyyy-MM-dd")+ "',"+ mpcodigo + ",'" +fechaAvance.ToString("yyyy-MM-dd") + "','" + fechaproxima.ToString("yyyy-MM-dd") + "','" + acuDias+ "','" + acumTotal + "','" + (acumTotal) + "',1,'" + acuDias + "')");
                }
                else {
                    read.Read();
                    string id = read["id"].ToString();
                    read.Close();
                    // An existing row is reset, with nothing requested or expired and all earned
                    // days available, so calculo can apply every request again from scratch.
                    comand = new OdbcCommand("UPDATE tblvacaciones_personal SET  diasvacacionperiodo =" + acuDias + ", tiempoacumulado= " + acumTotal + ",diasvacaciondisponiblesacum=" + acumTotal + ", diasvacacionsolicitados=0, diasvacacioncaducadas=0, diasvacaciondisponibles=" + acuDias + "  WHERE id=" + id);
                }
                comand.Connection = conn;
                comand.ExecuteNonQuery();
                // Periods are consecutive anniversaries, each starting where the previous one
                // ended.
                fechaAvance = fechaproxima;
                fechaproxima = fechaproxima.AddYears(1);
            }

        }

        /// <summary>
        /// Spends the recalculated deductions against the periods and writes the per-period and
        /// employee balances. With no deductions it only expires old periods and sets the balance.
        /// Otherwise each deduction, oldest first, draws days from its periods, oldest first.
        /// </summary>
        private void calculo()
        {
            OdbcCommand command = new OdbcCommand();
            command.Connection = conn;
            decimal diffDias = ListadoPermisos.Sum(x => x.tiempoPermisodias);
            if (ListadoPermisos.Count == 0)
            {

                // Periods already started, newest first, so Skip and Take below separate the
                // newest periodocaducavacaciones from the rest.
                var listperio2 = ListadoPeriodos.Where(x => x.fechainicio <= DateTime.Now).OrderByDescending(x => x.fechainicio).ToList();
                var codigotrabajo = ListadoCodigoTrabajo.Where(x => x.fechainicio <= DateTime.Now && x.fechafin >= DateTime.Now).FirstOrDefault();
                // Periods are ordered newest first. Those after the newest periodocaducavacaciones
                // lose their remaining days. For example, with 4 periods and a value of 2, the two
                // oldest expire. Without a work code covering today, nothing expires.
                if (codigotrabajo != null && listperio2.Count > codigotrabajo.periodocaducavacaciones)
                {
                    var listperio1 = listperio2.Skip(codigotrabajo.periodocaducavacaciones).ToList();
                    foreach (var item in listperio1)
                    {
                        if (item.diasvacaciondisponibles > 0)
                        {
                            item.diasvacacioncaducadas = item.diasvacaciondisponibles;
                            item.diasvacaciondisponibles = 0;
                            item.diasvacaciondisponiblesacum = 0;

                            command = new OdbcCommand("Update tblvacaciones_personal set diasvacacioncaducadas=" + item.diasvacacioncaducadas + ", diasvacaciondisponibles=0,diasvacaciondisponiblesacum=0 where id=" + item.id);
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                    }

                    // The kept periods get a running total in id order, and any expired mark is
                    // cleared. Available 10 and 15 give accumulated values of 10 and 25.
                    var list2 = listperio2.Take(codigotrabajo.periodocaducavacaciones).OrderBy(x => x.id).ToList();
                    decimal dda = 0;
                    foreach (var item in list2)
                    {
                        dda += item.diasvacaciondisponibles;
                        item.diasvacaciondisponiblesacum = dda;
                        command = new OdbcCommand("Update tblvacaciones_personal set diasvacacioncaducadas=0,diasvacaciondisponiblesacum=" + item.diasvacaciondisponiblesacum + " where id=" + item.id);
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                }

                // The employee's balance is what the periods still have available, as the leave
                // loop below writes it.
                command = new OdbcCommand("UPDATE tblpersonal set numdiasvac=? where id=?");
                command.Connection = conn;
                command.Parameters.AddWithValue("@numdiasvac", listperio2.Sum(x => x.diasvacaciondisponibles));
                command.Parameters.AddWithValue("@id", mpcodigo);
                command.ExecuteNonQuery();
            }
            // Deductions apply in start-date order, so earlier requests use the oldest days first.
            var lista = ListadoPermisos.OrderBy(x => x.fechainicial).ToList();
            foreach (var permiso in lista)
            {
                decimal temp = permiso.tiempoPermisodias;
                // A request that no single work code covers has no eligible periods of its own.
                var listaordena = (ubicapermiso(permiso, permiso.fechainicial, permiso.fechafinal) ?? new List<Periodo>()).OrderBy(x => x.fechainicio).ToList();
                // Periods starting after the request are appended, so a request can draw on later
                // periods once the eligible ones run out.
                listaordena.AddRange(ListadoPeriodos.Where(x => x.fechainicio > permiso.fechainicial).ToList());
                decimal dd = 0;
                // A 20-day request against periods A and B with 15 available each takes 15 from A,
                // marked fully requested, and 5 from B, which keeps 10. The accumulated values
                // become 0 and 10.
                foreach (var item in listaordena.OrderBy(x => x.fechainicio).ToList())
                {
                    if (temp > 0)
                    {
                        if (temp > item.diasvacaciondisponibles)
                        {
                            temp -= item.diasvacaciondisponibles;
                            item.diasvacacionsolicitados = item.diasvacacionperiodo;
                            item.diasvacaciondisponibles = 0;
                        }
                        else {
                            item.diasvacacionsolicitados += temp;
                            item.diasvacaciondisponibles = item.diasvacacionperiodo - item.diasvacacionsolicitados;
                            temp = 0;
                        }
                    }
                    else {
                        // Once the request is covered, the remaining periods in this list are set
                        // back to their full earned days.
                        item.diasvacaciondisponibles = item.diasvacacionperiodo;
                    }
                    // dd restarts at zero for each request and runs only over that request's list.
                    dd += item.diasvacaciondisponibles;
                    item.diasvacaciondisponiblesacum = dd;
                    command.CommandText = "UPDATE tblvacaciones_personal set  diasvacacionsolicitados='" + item.diasvacacionsolicitados + "', diasvacaciondisponibles='" + item.diasvacaciondisponibles + "', diasvacaciondisponiblesacum='" + item.diasvacaciondisponiblesacum + "' where id = " + item.id;
                    command.ExecuteNonQuery();
                    // Written on every period, so the employee's balance ends as the accumulated
                    // value of the last period visited for the last request.
                    command.CommandText = "UPDATE tblpersonal set numdiasvac='" + item.diasvacaciondisponiblesacum + "' where id = " + mpcodigo;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the periods a request may draw from, or null when no single work code spans its
        /// whole range. With periodocaducavacaciones of zero, the preceding code's eligible periods
        /// are added too. Otherwise only the newest N periods started by the request's start are
        /// returned, and older ones with days left are marked expired in memory and in the
        /// database.
        /// </summary>
        private List<Periodo> ubicapermiso(Permisos permiso, DateTime fechainicial, DateTime fechafinal)
        {
            List<Periodo> res = new List<Periodo>();
            var codigotrabajo = ListadoCodigoTrabajo.Where(x => x.fechainicio <= fechainicial && x.fechafin >= fechafinal).FirstOrDefault();
            if(codigotrabajo != null)
            {
                if (codigotrabajo.periodocaducavacaciones == 0)
                {
                    // Recurses with the day before this code starts as both dates. Chains of
                    // non-expiring codes are walked back until no code covers the day, which
                    // returns null.
                    var anteriores = ubicapermiso(permiso, codigotrabajo.fechainicio.AddDays(-1), codigotrabajo.fechainicio.AddDays(-1));
                    if (anteriores != null)
                        res.AddRange(anteriores);
                    // Periods that started inside this code, up to the request's start.
                    res.AddRange(ListadoPeriodos.Where(x => x.fechainicio <= fechainicial && x.fechainicio >= codigotrabajo.fechainicio).ToList());
                }
                else
                {
                    // This is the same split as in calculo. With N=2 and periods started in 2019,
                    // 2020 and 2021, the 2019 leftover expires and 2021 and 2020 are returned; the
                    // caller re-sorts them by start.
                    var listperio2 = ListadoPeriodos.Where(x => x.fechainicio <= fechainicial).OrderByDescending(x => x.fechainicio).ToList();
                    if (listperio2.Count > codigotrabajo.periodocaducavacaciones)
                    {
                        var listperio1 = listperio2.Skip(codigotrabajo.periodocaducavacaciones).ToList();
                        foreach(var item in listperio1)
                        {
                            if (item.diasvacaciondisponibles > 0)
                            {
                                item.diasvacacioncaducadas = item.diasvacaciondisponibles;
                                item.diasvacaciondisponibles = 0;
                                item.diasvacaciondisponiblesacum = 0;

                                var cmd1 = new OdbcCommand("Update tblvacaciones_personal set diasvacacioncaducadas=" + item.diasvacacioncaducadas + ", diasvacaciondisponibles=0,diasvacaciondisponiblesacum=0 where id=" + item.id);
                                cmd1.Connection = conn;
                                cmd1.ExecuteNonQuery();
                            }
                        }
                    }
                    // With N or fewer periods, all of them are returned and none expire.
                    res.AddRange(listperio2.Take(codigotrabajo.periodocaducavacaciones).ToList());
                }
                return res;
            }
            return null;
        }
    }
}
