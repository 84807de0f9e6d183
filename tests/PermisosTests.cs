using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Xunit;

namespace procesalincevacaciones.Tests
{
    /// <summary>The time rules of a deduction; no database.</summary>
    public class PermisosTests
    {
        static readonly DateTime Monday = new DateTime(2025, 8, 4);

        [Theory]
        // A one-day request is capped at the daily hours; a multi-day one shorter than a working
        // day counts its hours each day but the last, and the last from the start of work.
        [InlineData("Solicitud Inicial", 1, 1, "07:00", "18:00", false, false, false, false, 0, 0, 8)]
        [InlineData("Solicitud Inicial", 1, 3, "13:00", "17:00", false, false, false, false, 0, 0, 17)]
        // Monday to Friday charges the weekend: two days, or 8/22 of the time when proportional.
        [InlineData("Solicitud", 0, 4, "08:00", "17:00", false, false, true, false, 0, 0, 56)]
        [InlineData("Solicitud", 0, 4, "08:00", "17:00", false, false, true, true, 0, 0, 54.545)]
        // Friday to Monday: the weekend days are taken out, and charged back with cargafinsemana.
        [InlineData("Solicitud", 4, 7, "08:00", "17:00", false, false, false, false, 0, 0, 16)]
        [InlineData("Solicitud", 4, 7, "08:00", "17:00", true, false, false, false, 0, 0, 32)]
        // Contiguous holidays add their days, or 8/22 of an hour each when proportional; without
        // cargaferiados the holidays inside the request are taken out.
        [InlineData("Solicitud", 1, 2, "08:00", "17:00", false, true, false, false, 2, 0, 32)]
        [InlineData("Solicitud", 1, 2, "08:00", "17:00", false, true, false, true, 1, 0, 22.182)]
        [InlineData("Solicitud", 0, 4, "08:00", "17:00", false, false, false, false, 1, 0, 32)]
        // Under one day the request gets a bonus of 1/22 of its time.
        [InlineData("Solicitud", 1, 1, "08:00", "12:00", false, false, false, false, 0, 0, 4.182)]
        // Other types keep their time, with a bonus of 8/22 unless proportional.
        [InlineData("Atrasos", 1, 1, "00:00", "00:00", false, false, false, false, 0, 2.2, 3)]
        [InlineData("Atrasos", 1, 1, "00:00", "00:00", false, false, false, true, 0, 2.2, 2.2)]
        public void CalcularTiempo(string type, int fromDay, int toDay, string fromHour, string toHour,
            bool cargafinsemana, bool cargaferiados, bool weekend, bool proportional, int holidays, double hours, double expected)
        {
            var permiso = new Permisos
            {
                tipodescuento = type,
                fechainicial = Monday.AddDays(fromDay),
                fechafinal = Monday.AddDays(toDay),
                horainicial = TimeSpan.Parse(fromHour),
                horafinal = TimeSpan.Parse(toHour),
                esfinsemana = weekend,
                esferiado = cargaferiados && holidays > 0,
                diasferiado = holidays,
                tiempodescuentod = (decimal)hours,
                horasLaborablesDiarias = 8
            };

            permiso.calcularTiempo(new tblvacaciones_codigotrabajo { cargafinsemana = cargafinsemana, cargaferiados = cargaferiados, descuentoproporcional = proportional });

            Assert.Equal(expected, (double)permiso.tiempodescuentod, 3);
            Assert.Equal(permiso.tiempodescuentod / 8, permiso.tiempoPermisodias);
        }

        static Feriado Holiday(int day, string type, int? place)
        {
            var holiday = (Feriado)FormatterServices.GetUninitializedObject(typeof(Feriado));
            holiday.fecha = Monday.AddDays(day);
            holiday.tipoferiado = type;
            holiday.lucodigo = place;
            return holiday;
        }

        [Fact]
        public void ContiguousNationalAndLocalHolidaysCountButNotAnotherPlaces()
        {
            // Wednesday and Thursday, after national Tuesday, local Monday and national Sunday;
            // Friday's and the Saturday before's are another place's; next Wednesday is apart.
            var permiso = new Permisos { fechainicial = Monday.AddDays(2), fechafinal = Monday.AddDays(3) };

            permiso.calculaFeriadoFinDeSemana(7, new tblvacaciones_codigotrabajo { cargaferiados = true, cargafinsemana = true },
                new List<Feriado> { Holiday(1, "Nacional", null), Holiday(0, "Local", 7), Holiday(-1, "Nacional", null), Holiday(4, "Local", 9), Holiday(-2, "Local", 9), Holiday(9, "Nacional", null) });

            Assert.Equal(new object[] { true, 3, false }, new object[] { permiso.esferiado, permiso.diasferiado, permiso.esfinsemana });
        }

        [Fact]
        public void WithoutCargaferiadosTheHolidaysInsideTheRequestCount()
        {
            // Thursday to the next Wednesday: seven days, so the weekend is charged.
            var permiso = new Permisos { fechainicial = Monday.AddDays(3), fechafinal = Monday.AddDays(9) };

            permiso.calculaFeriadoFinDeSemana(7, new tblvacaciones_codigotrabajo { cargaferiados = false, cargafinsemana = true },
                new List<Feriado> { Holiday(2, "Nacional", null), Holiday(5, "Local", 9), Holiday(8, "Nacional", null) });

            Assert.Equal(new object[] { false, 2, true }, new object[] { permiso.esferiado, permiso.diasferiado, permiso.esfinsemana });
        }
    }
}
