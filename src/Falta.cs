/*
 * Builds an absence record from the current ODBC reader row, keeping only its id and date.
 */
using System;
using System.Data.Odbc;

namespace procesalincevacaciones
{
    class Falta
    {
        public int id { get; set; }
        public DateTime fecha { get; set; }
        public Falta(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            fecha = DateTime.Parse(reader["fecha"].ToString());
        }
    }
}
