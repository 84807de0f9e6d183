/*
 * Builds a lateness record from the current ODBC reader row by parsing the id, date and late-time
 * columns from their text.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class Atraso
    {
        public int id { get; set; }
        public DateTime fecha { get; set; }
        public TimeSpan tiempoatraso { get; set; }
        public Atraso(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            fecha = DateTime.Parse(reader["fecha"].ToString());
            // TimeSpan.Parse reads "00:20:00" as twenty minutes, but a bare "2" as two days.
            tiempoatraso = TimeSpan.Parse(reader["tiempoatraso"].ToString());
        }
    }
}
