/*
 * Reads one incomplete-attendance row, holding its id, its date and the missing time as a
 * TimeSpan.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class TiempoIncompleto
    {
        public int id { get; set; }
        public DateTime fecha { get; set; }
        public TimeSpan horasfalta { get; set; }
        public TiempoIncompleto(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            fecha = DateTime.Parse(reader["fecha"].ToString());
            // "02:30:00" parses to 2.5 hours, while a bare "3" parses as three days.
            horasfalta = TimeSpan.Parse(reader["horasfalta"].ToString());

        }
    }
}
