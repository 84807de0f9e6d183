/*
 * Plain holder that pairs an id with a closing date. It has no reader constructor.
 */
using System;

namespace procesalincevacaciones
{
    class Control_cierre
    {
        public int id { get; set; }
        public DateTime fechacierre { get; set; }
    }
}
