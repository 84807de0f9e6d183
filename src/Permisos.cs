using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
namespace procesalincevacaciones
{
    /// <summary>
    /// A leave record. calcularTiempo puts its hours in tiempodescuentod and the matching days in
    /// tiempoPermisodias.
    /// </summary>
    class Permisos
    {
        public int id { get; set; }
        public int mpcodigo { get; set; }
        public DateTime fechainicial { get; set; }
        public DateTime fechafinal { get; set; }
        public TimeSpan horainicial { get; set; }
        public TimeSpan horafinal { get; set; }
        public decimal tiempoPermisodias { get; set; }
        public bool esfinsemana { get; set; }
        public bool esferiado { get; set; }
        public int diasferiado { get; set; }
        public string tipodescuento { get; set; }
        public decimal tiempodescuentod { get; set; }
        public int vcparcodigo { get; set; }
        /// <summary>
        /// Not read from the row. It must be non-zero before calcularTiempo, which divides by it at
        /// the end.
        /// </summary>
        public int horasLaborablesDiarias { get; set; }
        /// <summary>
        /// Fixed start of the working day. The last day of a multi-day partial request is counted
        /// from here to horafinal.
        /// </summary>
        TimeSpan horaInicioLabores = TimeSpan.Parse("8:00");
        TimeSpan horaFinLabores = TimeSpan.Parse("17:00");

        public Permisos()
        {
        }
        private OdbcConnection conn;
        public Permisos(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            mpcodigo = int.Parse(reader["mpcodigo"].ToString());
            fechainicial = DateTime.Parse(reader["fechainicial"].ToString());
            fechafinal = DateTime.Parse(reader["fechafinal"].ToString());
            horainicial = TimeSpan.Parse(reader["horainicial"].ToString());
            horafinal = TimeSpan.Parse(reader["horafinal"].ToString());
            // Column names differ from the properties: diasferiados, diasfinsemana and
            // numdiasferiados feed esferiado, esfinsemana and diasferiado.
            // calculaFeriadoFinDeSemana overwrites all three.
            esferiado = bool.Parse(reader["diasferiados"].ToString());
            esfinsemana = bool.Parse(reader["diasfinsemana"].ToString());
            diasferiado = int.Parse(reader["numdiasferiados"].ToString());
            // Kept as loaded for types other than the two Solicitud kinds; for those it is
            // recomputed.
            tiempodescuentod = decimal.Parse(reader["tiempodescuentod"].ToString());
            tipodescuento = reader["tipodescuento"].ToString();
            vcparcodigo = int.Parse(reader["vcparcodigo"].ToString());
        }

        /// <summary>
        /// Calcula el tiempo efectivo del permiso
        /// Esto incluye:
        /// - Restar los dias de fin de semana y feriados que querámos extraer del
        /// calculo
        /// - Agregar los días de fin de semana/feriado que se tengan que descontar -esto es si el cliente solicitó que el tiempo de fin de semana o feriado debe contarse como si fuera parte del descuento
        /// - Suma la bonificación a los días de solicitud
        /// <para>Sirve para el cálculo de los {tiempodescuento, feriado y fin de semana}</para>
        /// </summary>
        /// <param name="codtra">Parámetros para calcular el tiempo</param>
        public void calcularTiempo(tblvacaciones_codigotrabajo codtra)
        {
            // Exact, case-sensitive match. The weekend and holiday flags used below are whatever
            // is on the object, so calculaFeriadoFinDeSemana must run first if they should reflect
            // the holiday list.
            if (tipodescuento == "Solicitud" || tipodescuento == "Solicitud Inicial")
            {
                /*
                 * Se calcula el tiempo del descuento que es la diferencia entre horafinal y horainicial
                 * Esto, si el tiempodescuentod es diferente de 0, sería para posteriores calculos
                 * en donde se consideren los tiempos ya ingresados en solicitudes regulares con la misma
                 * fecha de inicio y fin - esto para obtener la bonificación (el valor del 10%) - + el tiempo del feriado y del fin de semana
                 * */
                if (fechafinal == fechainicial)
                {
                    // Same day: 9:00 to 13:00 gives 4 hours; 8:00 to 18:00 with 8 daily hours is
                    // capped at 8.
                    tiempodescuentod = Convert.ToDecimal((horafinal - horainicial).TotalHours);
                    /*
                     * Si el tiempo es mayor a las horas labores del empleado, se toma como máximo las horas laborables diarias.
                     * */
                    if (tiempodescuentod > horasLaborablesDiarias)
                        tiempodescuentod = horasLaborablesDiarias;
                }
                else
                {
                    /*
                     * Se calcula si la misma cantidad de tiempo del permiso es al menos igual a las horas labores del empleado
                     * así los cálculos que se solicitaron, indican que si la misma cantidad de horas entre la hora de salida y hora
                     * entrada es al menos igual a las horas laborables diarias, entonces se le multiplica por la cantidad de días del permiso
                     * 
                     * Si en cambio es menor, es decir, que en el permiso no llega a las horas laborables diarias, se suman las horas
                     * del permiso por cada día desde el inicial hasta el anterior al final, y se agregan las horas del último día
                     * desde el inicio de labores hasta la hora final
                     * */
                    if ((horafinal - horainicial).TotalHours >= horasLaborablesDiarias)
                        tiempodescuentod = Convert.ToDecimal((fechafinal - fechainicial).Days + 1) * horasLaborablesDiarias;
                    else
                    {
                        // Reached when the daily span is shorter than a working day. A full-day
                        // span instead gives inclusive days times daily hours, e.g. Monday to
                        // Wednesday at 8 hours is 24.
                        tiempodescuentod = 0;

                        //calcular cada día hasta llegar al ultimo dia
                        DateTime fechaActual = fechainicial.AddDays(1);
                        Decimal tiempo1 = (Decimal)((horafinal - horainicial).TotalHours > horasLaborablesDiarias ? horasLaborablesDiarias : (horafinal - horainicial).TotalHours);
                        tiempodescuentod += tiempo1;

                        // Adds the span once for each day strictly between the first and the last
                        // day.
                        while (fechaActual < fechafinal)
                        {
                            tiempodescuentod += tiempo1;
                            fechaActual = fechaActual.AddDays(1);
                        }

                        // Example: Monday to Wednesday, 14:00 to 16:00, 8 daily hours gives 2 + 2
                        // + (16:00 − 8:00 = 8) = 12 hours. The last day is not capped.
                        tiempodescuentod = tiempodescuentod + (Decimal)(horafinal - horaInicioLabores).TotalHours;
                    }
                }

                // Only plain Solicitud gets the weekend, holiday and bonus adjustments. Solicitud
                // Inicial keeps the raw hours and gets no bonus.
                if (tipodescuento == "Solicitud")
                {
                    /*
                     * Si se desea calcular el tiempodescuento, se procede a:
                     * restarle los días del fin de semana oficiales y si hay feriado, se le resta
                     * y para el caso del grupo proporcional (administrativo) se calcula
                     * el tiempo del fin de semana sumado en tiempo efectivo, si no es así (ej: obreros) se calcula
                     * el fin de semana con las horas laborables diarias y el feriado con la misma lógica
                     */
                    var cantDiasSabDom = SabadoDomingo(fechainicial, fechafinal);
                    // Every Saturday and Sunday in the inclusive range is removed at full daily
                    // hours, e.g. Monday to Monday at 8 hours gives 64 − 16 = 48.
                    tiempodescuentod -= cantDiasSabDom * horasLaborablesDiarias;
                    // With cargaferiados off, diasferiado counts holidays inside the range, so
                    // they are removed. With it on, it counts adjacent holidays outside the range,
                    // and nothing is removed.
                    if (codtra.cargaferiados == false && diasferiado > 0)
                        tiempodescuentod -= diasferiado * horasLaborablesDiarias;

                    Decimal tiempoFinSemana = 0;
                    if (esfinsemana)
                    {
                        // A flagged weekend adds two full days, or 8/22 of the hours so far when
                        // proportional, e.g. 44 hours add 16.
                        if (!codtra.descuentoproporcional)
                            tiempoFinSemana = 2 * horasLaborablesDiarias;
                        else
                            tiempoFinSemana = tiempodescuentod * 8 / 22;
                    }
                    else
                    {
                        // Without the flag, proportional codes still add 8/22. Otherwise weekend
                        // days removed above are added back only when cargafinsemana is set.
                        if (codtra.descuentoproporcional)
                            tiempoFinSemana = tiempodescuentod * 8 / 22;
                        else
                            if (codtra.cargafinsemana && cantDiasSabDom > 0)
                            tiempoFinSemana = cantDiasSabDom * horasLaborablesDiarias;
                    }

                    tiempodescuentod += tiempoFinSemana;

                    Decimal tiempoferiado = 0;
                    if (esferiado)
                    {
                        // Non-proportional codes add full daily hours per holiday. Proportional
                        // codes add diasferiado times 8/22, e.g. 2 days add about 0.73.
                        if (!codtra.descuentoproporcional)
                            tiempoferiado = horasLaborablesDiarias * diasferiado;
                        else
                            tiempoferiado = (Decimal)diasferiado * 8 / 22;
                    }

                    tiempodescuentod += tiempoferiado;
                    //solo si el tiempo de descuento (la solicitud) es menor a las horas labores diarias se agrega la bonificación
                    Decimal bonificacion = 0;
                    // The bonus works out to hours divided by 22, e.g. 4 hours add about 0.18. It
                    // applies only below one working day.
                    if (tiempodescuentod < horasLaborablesDiarias)
                        bonificacion = Convert.ToDecimal((((double)tiempodescuentod * 8 / 22) / 8));
                    tiempodescuentod += bonificacion;
                }
            }
            else
            {
                //tiempos de atrasos, etc no son del descuento en si, sino puntuales extraidos del reloj de asistencia y calculados por SQL
                Decimal bonificacion = 0;
                // Other types get 8/22 added only when the code is not proportional, e.g. 1 hour
                // becomes about 1.36.
                if (codtra.descuentoproporcional == false)
                    bonificacion = tiempodescuentod * 8 / 22;
                tiempodescuentod += bonificacion;
            }

            //dias -> son el tiempo total en horas pero divididas o representadas en días enteros
            tiempoPermisodias = tiempodescuentod / horasLaborablesDiarias;
        }

        /// <summary>
        /// Calcula la cantidad de dias sabado y dimingo que fueron tomados en cuenta
        /// por el ciclo. Por ejemplo:
        /// <para>Este ciclo empieza un martes?, entonces, encuentra los dias sabados y domingos y se le retornan</para>
        /// </summary>
        /// <param name="fechaInicial">Fecha inicial</param>
        /// <param name="fechaFinal">Fecha final</param>
        int SabadoDomingo(DateTime fechaInicial, DateTime fechaFinal)
        {
            int x = 0;
            // Both ends are included, and it returns 0 when the start is after the end. Friday to
            // Monday gives 2.
            for (; fechaInicial <= fechaFinal; fechaInicial = fechaInicial.AddDays(1))
            {
                if (fechaInicial.DayOfWeek == DayOfWeek.Sunday || fechaInicial.DayOfWeek == DayOfWeek.Saturday)
                    x++;
            }

            return x;
        }

        /// <summary>
        /// Calcula si dentro del permiso se encuentran dias feriados o dias finde semana
        /// Si está el cálculo de feriados activado, cuenta los feriados contiguos antes y después del permiso
        /// que sean nacionales o del lugar del trabajador. Verificar cargaferiados
        /// Si no, cuenta los feriados que caen dentro del permiso
        /// </summary>
        /// <param name="lucodigo">Lugar del trabajador</param>
        /// <param name="codtra">contiene en el indicador cargaferiado y si va ir como excepción de días feriados</param>
        /// <param name="listadoFeriados">Todos los feriados obtenidos de la base de datos</param>
        public void calculaFeriadoFinDeSemana(int lucodigo, tblvacaciones_codigotrabajo codtra, List<Feriado> listadoFeriados)
        {
            // Reset first so values loaded from the row or left by an earlier call do not carry
            // over.
            esfinsemana = false;
            esferiado = false;
            diasferiado = 0;

            // Any span starting Monday and ending Friday qualifies, multi-week ones included, as
            // does any span of exactly 7 days.
            if ((codtra.cargafinsemana && fechainicial.DayOfWeek == DayOfWeek.Monday && fechafinal.DayOfWeek == DayOfWeek.Friday)) //Permiso de lunes a viernes?
                esfinsemana = true;
            else if (codtra.cargafinsemana && (fechafinal - fechainicial).Days + 1 == 7)    //Es de 7 dias?
                esfinsemana = true;

            if (codtra.cargaferiados)
            {
                // Scans outward one day at a time from both ends of the permission.
                DateTime fechaantes = fechainicial;
                DateTime fechadespues = fechafinal;
                // A side stops at its first day without a holiday, so only contiguous ones count.
                bool sigueantes = true, siguedespues = true;
                while (true)
                {
                    fechaantes = fechaantes.AddDays(-1);
                    fechadespues = fechadespues.AddDays(1);

                    // Dates must match exactly, time of day included, and only the first list
                    // entry for a date is checked.
                    var feriadoantes = sigueantes ? listadoFeriados.Where(x => x.fecha == fechaantes).FirstOrDefault() : null;
                    var feriadodespues = siguedespues ? listadoFeriados.Where(x => x.fecha == fechadespues).FirstOrDefault() : null;
                    // A holiday of another place still keeps its side scanning, though it is not
                    // counted below.
                    sigueantes = feriadoantes != null;
                    siguedespues = feriadodespues != null;

                    if(feriadoantes != null)
                    {
                        if(feriadoantes.tipoferiado == "Nacional")
                        {
                            esferiado = true;
                            diasferiado++;
                        }else if (feriadoantes.lucodigo == lucodigo)
                        {
                            esferiado = true;
                            diasferiado++;
                        }
                    }
                    if(feriadodespues != null)
                    {
                        if (feriadodespues.tipoferiado == "Nacional")
                        {
                            esferiado = true;
                            diasferiado++;
                        }
                        else if (feriadodespues.lucodigo == lucodigo)
                        {
                            esferiado = true;
                            diasferiado++;
                        }
                    }
                    // A stopped side stays null, so the loop ends once neither side finds a
                    // holiday on the same step.
                    if (feriadoantes == null && feriadodespues == null)
                        break;
                }
            }
            else
            {
                // Counts every holiday in the inclusive range, whatever its type or place;
                // esferiado stays false in this mode.
                List<Feriado> listadofiltro = listadoFeriados.Where(x => x.fecha >= fechainicial && x.fecha <= fechafinal).ToList();
                diasferiado = listadofiltro.Count;
            }
        }

        public void update()
        {

        }
    }
}
