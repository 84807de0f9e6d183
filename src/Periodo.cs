/*
 * Loads one vacation period from a reader row. This covers its description, the accumulated time,
 * the decimal day balances (per period, requested, available, accumulated available and expired)
 * and its date range.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class Periodo
    {
        public int id { get; set; }
        public string descripcion { get; set; }
        /// <summary>
        /// The constructor never reads mpcodigo, so it stays 0 unless assigned afterwards.
        /// </summary>
        public int mpcodigo { get; set; }
        public Decimal tiempoacumulado { get; set; }
        public Decimal diasvacacionperiodo { get; set; }
        public Decimal diasvacacionsolicitados { get; set; }
        public Decimal diasvacaciondisponibles { get; set; }
        public Decimal diasvacaciondisponiblesacum { get; set; }
        public DateTime fechainicio { get; set; }
        public DateTime fechafin { get; set; }
        public Decimal diasvacacioncaducadas { get; set; }
        //constructor instanciado del reader
        public Periodo(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            descripcion = reader["descripcion"].ToString();
            // decimal.Parse uses the current culture, like the reader's ToString, so "1,5" or
            // "1.5" is read according to the machine's culture settings.
            tiempoacumulado = decimal.Parse(reader["tiempoacumulado"].ToString());
            diasvacacionperiodo = decimal.Parse(reader["diasvacacionperiodo"].ToString());
            diasvacacionsolicitados = decimal.Parse(reader["diasvacacionsolicitados"].ToString());
            diasvacaciondisponibles = decimal.Parse(reader["diasvacaciondisponibles"].ToString());
            diasvacaciondisponiblesacum = decimal.Parse(reader["diasvacaciondisponiblesacum"].ToString());
            diasvacacioncaducadas = decimal.Parse(reader["diasvacacioncaducadas"].ToString());
            fechainicio = DateTime.Parse(reader["fechainicio"].ToString());
            // The end date is parsed on its own, and nothing checks that it falls after
            // fechainicio.
            fechafin = DateTime.Parse(reader["fechafin"].ToString());
        }
    }
}
