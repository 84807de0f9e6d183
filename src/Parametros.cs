/*
 * Turns one row of calculation parameters into typed properties. These cover lateness, absence and
 * incomplete-time charging, the period limits and the daily working hours. Each column is
 * converted from its string form with the matching Parse method. Any column that is missing, NULL
 * or malformed throws out of the constructor, so no partially filled object is returned.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class Parametros
    {
        public int id { get; set; }
        public string descripcion { get; set; }
        public bool cargaatrasos { get; set; }
        public int numeroatrasos { get; set; }
        public string periodoatrasos { get; set; }
        public TimeSpan tiempominimoatrasos { get; set; }
        public TimeSpan tiempoatrasos { get; set; }
        public bool cargafaltas { get; set; }
        public bool cargatiempoincompleto { get; set; }
        public TimeSpan tiempominimoincompleto { get; set; }
        public string periodotiempoincompleto { get; set; }
        public TimeSpan tiempoincompleto { get; set; }
        /// <summary>
        /// The constructor never assigns diasmaximosolicitud or tiempomaximoanio, so both keep 0
        /// unless they are set afterwards.
        /// </summary>
        public int diasmaximosolicitud { get; set; }
        public bool diasadicionalesindividuales { get; set; }
        public int tiempominimoperiodo { get; set; }
        public int tiempomaximoanio { get; set; }
        public int horaslaborablesdiaria { get; set; }
        public DateTime fechainicio { get; set; }
        public DateTime fechafin { get; set; }
        public string regimen { get; set; }
        /// <summary>
        /// Assignment order does not matter, because no property depends on another one.
        /// </summary>
        public Parametros(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            descripcion = reader["descripcion"].ToString();
            fechafin = DateTime.Parse(reader["fechafin"].ToString());
            fechainicio = DateTime.Parse(reader["fechainicio"].ToString());
            tiempominimoperiodo = int.Parse(reader["tiempominimoperiodo"].ToString());
            // bool.Parse accepts only "true" or "false" text in any case. A column that reaches
            // the reader as 1 or 0 throws FormatException.
            cargaatrasos = bool.Parse(reader["cargaatrasos"].ToString());
            numeroatrasos = int.Parse(reader["numeroatrasos"].ToString());
            periodoatrasos = reader["periodoatrasos"].ToString();
            // TimeSpan.Parse reads "00:15" as fifteen minutes but "15" as fifteen days, so the
            // column text must include a colon.
            tiempominimoatrasos = TimeSpan.Parse(reader["tiempominimoatrasos"].ToString());
            tiempoatrasos = TimeSpan.Parse(reader["tiempoatrasos"].ToString());
            cargatiempoincompleto = bool.Parse(reader["cargatiempoincompleto"].ToString());
            tiempominimoincompleto = TimeSpan.Parse(reader["tiempominimoincompleto"].ToString());
            periodotiempoincompleto = reader["periodotiempoincompleto"].ToString();
            tiempoincompleto = TimeSpan.Parse(reader["tiempoincompleto"].ToString());
            cargafaltas = bool.Parse(reader["cargafaltas"].ToString());
            horaslaborablesdiaria = int.Parse(reader["horaslaborablesdiaria"].ToString());
            diasadicionalesindividuales = bool.Parse(reader["diasadicionalesindividuales"].ToString());
            regimen = reader["regimen"].ToString();
        }
    }
}
