/*
 * Maps a holiday row to its date, an optional place code and its type, which
 * Permisos.calculaFeriadoFinDeSemana matches against a worker's place.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class Feriado
    {
        public DateTime fecha { get; set; }
        public int? lucodigo { get; set; }
        public string tipoferiado { get; set; }
        public Feriado(OdbcDataReader reader)
        {
            fecha = DateTime.Parse(reader["fecha"].ToString());
            // A null or DBNull place code leaves lucodigo null, so the place comparison never
            // matches that holiday.
            if(reader["lucodigo"] != null && reader["lucodigo"] != DBNull.Value)
            {
                lucodigo = int.Parse(reader["lucodigo"].ToString());
            }
            tipoferiado = reader["tipoferiado"].ToString();
        }
    }
}
