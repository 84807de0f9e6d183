/*
 * Represents an employee exit record, with its entry and exit dates, and computes the years worked
 * between them.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class SalidaPersonal
    {
        public int id { get; set; }
        public int mpcodigo { get; set; }
        public DateTime fechaentrada { get; set; }
        public DateTime fechasalida { get; set; }
        public double aniosTrabajados { get; set; }

        public SalidaPersonal(OdbcDataReader reader)
        {
            id = int.Parse(reader["id"].ToString());
            mpcodigo = int.Parse(reader["mpcodigo"].ToString());
            fechasalida = DateTime.Parse(reader["fechasalida"].ToString());
            fechaentrada = DateTime.Parse(reader["fechaentrada"].ToString());
            // Must run after both dates are parsed. Because calcularAnios is public, it can be
            // called again if the dates change.
            calcularAnios();
        }
        public void calcularAnios()
        {
            var x = fechasalida - fechaentrada;
            // Whole days divided by 365, rounded to two places: 1000 days gives 2.74 and 730 gives
            // 2.00. A negative span yields a negative result.
            aniosTrabajados = Math.Round(x.Days / 365.0, 2);
        }
    }
}
