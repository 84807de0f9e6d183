/*
 * Reads a contract row into its start date, an optional end date and the daily hours, and writes
 * the raw hours value to the console first.
 */
using System;
using System.Data.Odbc;
namespace procesalincevacaciones
{
    class Contratos
    {
        public DateTime fechainicial { get; set; }
        public DateTime? fechafinal { get; set; }
        public int horasjornadadiaria { get; set; }
        public Contratos(OdbcDataReader reader)
        {
            Console.WriteLine(reader["horasjornadadiaria"].ToString());
            fechainicial = DateTime.Parse(reader["fechainicial"].ToString());
            // A NULL end date leaves fechafinal null. Any other value must parse as a date.
            if(reader["fechafinal"] != DBNull.Value)
                fechafinal =  DateTime.Parse(reader["fechafinal"].ToString());
            horasjornadadiaria = int.Parse(reader["horasjornadadiaria"].ToString());
        }
    }
}
