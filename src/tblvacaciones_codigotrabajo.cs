/*
 * Settings per work-code group that Permisos consults. cargafinsemana and cargaferiados decide how
 * weekends and holidays are counted, and descuentoproporcional chooses between proportional and
 * fixed-hour charging.
 */
using System;

namespace procesalincevacaciones
{
    class tblvacaciones_codigotrabajo
    {
        public string descripcion { get; set; }
        public int numdiasvacacionperiodo { get; set; }
        public int numdiasadicionalesanio { get; set; }
        public int minimoaniosadicionales { get; set; }
        public int maximoaniosadicionales { get; set; }
        public bool cargafinsemana { get; set; }
        public bool cargaferiados { get; set; }
        /// <summary>
        /// When true, calcularTiempo charges weekend time as 8/22 of the discount and adds no 8/22
        /// bonus to non-request discounts.
        /// </summary>
        public bool descuentoproporcional { get; set; }
        public int periodocaducavacaciones { get; set; }
        public DateTime fechainicio { get; set; }
        public DateTime fechafin { get; set; }
        public string regimen { get; set; }
    }
}
