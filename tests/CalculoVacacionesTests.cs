/*
 * Drives the vacation calculation for one employee at a time by constructing CalculoVacaciones
 * with an employee id and reading back the rows it writes. Each test seeds a fresh Lince with its
 * own regimen, adjusts the work code and parameter range, and adds employees, earlier exits,
 * attendance or approved requests. It then runs the calculation and checks periods, deductions and
 * the balance in tblpersonal through the helpers at the top. Every date is relative to
 * Lince.Today, and request dates are snapped to a Monday so weekdays and weekends fall where the
 * expected hours assume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace procesalincevacaciones.Tests
{
    /// <summary>CalculoVacaciones for one employee, as the batch creates it.</summary>
    [Collection("lince")]
    public class CalculoVacacionesTests
    {
        /// <summary>
        /// Steps back to the Monday of the day's week: (DayOfWeek + 6) % 7 counts days since
        /// Monday, so Sunday (0) goes back 6, Monday (1) goes back 0 and Wednesday (3) goes back 2.
        /// </summary>
        static DateTime Monday(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

        /// <summary>
        /// Converts each value with Convert.ToDecimal so integer and numeric columns compare equal
        /// to the decimal literals in the assertions.
        /// </summary>
        static IEnumerable<decimal> Column(IEnumerable<Dictionary<string, object>> rows, string name) =>
            rows.Select(r => Convert.ToDecimal(r[name]));

        /// <summary>
        /// The employee's balance, as the calculation writes it into tblpersonal.numdiasvac.
        /// </summary>
        static decimal Balance(Lince db, int employee) =>
            Convert.ToDecimal(db.Scalar("SELECT numdiasvac FROM tblpersonal WHERE id = ?", employee));

        /// <summary>Whether all the connections opened after a clock reading are closed, closing
        /// ones given up to two seconds to go.</summary>
        static bool AllClosedSince(Lince db, string clock) => SpinWait.SpinUntil(() => db.ConnectionsOpenedAfter(clock) == 0, 2000);

        /// <summary>
        /// One line per deduction: type, start and end date, and hours formatted with 0.### so
        /// 8.000 prints as 8 and 0.50 as 0.5, matching the expected strings.
        /// </summary>
        static string[] Summary(IEnumerable<Dictionary<string, object>> deductions) =>
            deductions.Select(r => $"{r["tipodescuento"]} {r["fechainicial"]:yyyy-MM-dd} {r["fechafinal"]:yyyy-MM-dd} {r["tiempodescuentod"]:0.###}").ToArray();

        [Fact]
        public void PeriodsFollowTheServiceYearsWithProratingExtraDaysAndTheMinimumTime()
        {
            using (var db = new Lince())
            {
                // One extra day a year once the service, with 2 years of an earlier stay, passes
                // 3 years; a first, partial year earns nothing before 6 months.
                db.WorkCode("numdiasadicionalesanio = ?, minimoaniosadicionales = ?", 1, 3);
                // A first, partial period shorter than six months earns nothing.
                db.Parameters("tiempominimoperiodo = ?", 6);
                // Hired three and a half years ago, so periods start on the hire date and its
                // first three anniversaries: four rows.
                DateTime hired = Lince.Today.AddYears(-3).AddMonths(-6);
                int senior = db.Employee(hired);
                // The earlier stay ends ten years before the hire date, so it overlaps none of the
                // periods.
                db.Exec("INSERT INTO tblpersonalsalidas (mpcodigo, fechaentrada, fechasalida) VALUES (?, ?, ?)",
                    senior, hired.AddYears(-10), hired.AddYears(-10).AddDays(730));
                // Four months in is under the six-month minimum, so its one period gets 0.
                int fourMonths = db.Employee(Lince.Today.AddMonths(-4));
                int eightMonths = db.Employee(Lince.Today.AddMonths(-8));

                // The constructor alone runs the calculation; nothing is kept from the object and
                // every result is read back from the database.
                foreach (var id in new[] { senior, fourMonths, eightMonths })
                    new CalculoVacaciones(id);

                var periods = db.Periods(senior);
                Assert.Equal(Enumerable.Range(0, 4).Select(i => hired.AddYears(i)), periods.Select(p => (DateTime)p["fechainicio"]));
                // The three full years earn 15, 16 and 17 as the service counted with the earlier
                // stay grows.
                Assert.Equal(new decimal[] { 15, 16, 17 }, Column(periods.Take(3), "diasvacacionperiodo"));
                // About six months of the current year at 15 + 3 extra days a year.
                Assert.InRange(Column(periods, "diasvacacionperiodo").Last(), 18m / 12 * 6, 18m / 12 * 6.2m);
                Assert.Equal(new decimal[] { 0 }, Column(db.Periods(fourMonths), "diasvacacionperiodo"));
                // Eight months at 15 a year: 15 / 12 * 8 = 10 up to 10.25, the slack covering days
                // past whole months.
                Assert.InRange(Column(db.Periods(eightMonths), "diasvacacionperiodo").Single(), 15m / 12 * 8, 15m / 12 * 8.2m);
            }
        }

        [Fact]
        public void AnEarlierExitOnTheHireDateStopsTheEmployee()
        {
            using (var db = new Lince())
            {
                DateTime hired = Lince.Today.AddYears(-2);
                int id = db.Employee(hired);
                // An earlier stay whose exit falls on the hire date itself.
                db.Exec("INSERT INTO tblpersonalsalidas (mpcodigo, fechaentrada, fechasalida) VALUES (?, ?, ?)", id, hired.AddYears(-1), hired);
                // Read before the run so that only connections opened by the calculation are
                // counted afterwards.
                string clock = db.Clock();

                // Assert.Throws matches the exact type, so the calculation must throw a plain
                // Exception, not a subclass of it.
                var error = Assert.Throws<Exception>(() => new CalculoVacaciones(id));

                Assert.StartsWith("Fecha de ingreso se encuentra dentro", error.Message);
                Assert.Empty(db.Periods(id));
                // Connections opened by the failed run must still be closed.
                Assert.True(AllClosedSince(db, clock));
            }
        }

        [Fact]
        public void AttendanceIsChargedWithoutAndWithAClosingDateKeepingApprovedRows()
        {
            using (var db = new Lince())
            {
                // Monthly windows from the range start; late arrivals of 5 minutes or more are
                // charged from 2 in a window, at their actual time; short hours from 2 hours.
                DateTime start = new DateTime(Lince.Today.Year, Lince.Today.Month, 1).AddMonths(-3);
                string window = $"{start:yyyy-MM-dd} {start.AddMonths(1).AddDays(-1):yyyy-MM-dd}";
                db.Parameters("fechainicio = ?, fechafin = ?, cargaatrasos = ?, numeroatrasos = ?, tiempominimoatrasos = cast(? as time), cargatiempoincompleto = ?, tiempominimoincompleto = cast(? as time), cargafaltas = ?",
                    start, start.AddMonths(6), true, 2, "00:05", true, "02:00", true);
                int id = db.Employee(start.AddYears(-2));
                // Writes one attendance row on start + day into the given table; the late and
                // short flags follow from whether their times are 00:00, and no late arrival is
                // justified.
                void Day(string table, int day, string late, int absent, string shortBy) =>
                    db.Exec("INSERT INTO " + table + " (mpcodigo, fecha, hayatraso, sejustificaatraso, tiempoatraso, esfalta, tienenovedad, horasfalta) VALUES (?, ?, ?, 0, cast(? as time), ?, ?, cast(? as time))",
                        id, start.AddDays(day), late == "00:00" ? 0 : 1, late, absent, shortBy == "00:00" ? 0 : 1, shortBy);
                // Window one: lates of 10 and 20 minutes count and 3 minutes is under the 5-minute
                // minimum, so 2 arrivals and 30 minutes, charged as 0.5 hours.
                Day("tblresumen", 2, "00:10", 0, "00:00");
                Day("tblresumen", 5, "00:20", 0, "00:00");
                Day("tblresumen", 6, "00:03", 0, "00:00");
                // Short by 1:00 and 1:30 gives 2.5 hours, over the 2-hour minimum.
                Day("tblresumen", 3, "00:00", 0, "01:00");
                Day("tblresumen", 4, "00:00", 0, "01:30");
                // One absence, charged as a day of 8 hours.
                Day("tblresumen", 10, "00:00", 1, "00:00");
                // Day 40 always lands in the second window, where one late arrival and one hour
                // short stay under both minimums, so nothing is charged there.
                Day("tblresumen", 40, "00:15", 0, "01:00");

                new CalculoVacaciones(id);

                string absence = $"Faltas {start.AddDays(10):yyyy-MM-dd} {start.AddDays(10):yyyy-MM-dd} 8";
                // Deductions come ordered by type, so Atrasos, then Faltas, then Tiempo
                // Incompleto.
                Assert.Equal(new[] { "Atrasos " + window + " 0.5", absence, "Tiempo Incompleto " + window + " 2.5" }, Summary(db.Deductions(id)));

                // Approved, then rerun after a close, with a fixed hour per window of late
                // arrivals; the history table is read only with a closing date.
                int approved = (int)db.Deductions(id).Single(r => (string)r["tipodescuento"] == "Faltas")["id"];
                db.Exec("UPDATE tblvacaciones_descuentos SET autorizado = 1 WHERE id = ?", approved);
                // Closing date one month after start.
                db.Closing(start.AddMonths(1));
                db.Parameters("tiempoatrasos = cast(? as time)", "01:00");
                // An absence on day 11 that exists only in tblhisresumen.
                Day("tblhisresumen", 11, "00:00", 1, "00:00");

                new CalculoVacaciones(id);

                var rows = db.Deductions(id);
                // The approved row survives the rerun.
                Assert.Contains(rows, r => (int)r["id"] == approved);
                // Unapproved rows now: late arrivals at the fixed 1 hour, day 10 charged again,
                // and day 11 taken from the history table.
                Assert.Equal(new[] { "Atrasos " + window + " 1", absence, $"Faltas {start.AddDays(11):yyyy-MM-dd} {start.AddDays(11):yyyy-MM-dd} 8", "Tiempo Incompleto " + window + " 2.5" },
                    Summary(rows.Where(r => (int)r["autorizado"] == 0)));
            }
        }

        [Fact]
        public void ApprovedShortRequestsOfFiveDaysGiveTwoIndividualExtraDays()
        {
            using (var db = new Lince())
            {
                // Weekends charged and time proportional for this regimen.
                db.WorkCode("cargafinsemana = ?, descuentoproporcional = ?", true, true);
                db.Parameters("diasadicionalesindividuales = ?", true);
                // Closing date six months back, before every request.
                db.Closing(Lince.Today.AddMonths(-6));
                int id = db.Employee(Lince.Today.AddYears(-2));
                // Monday six weeks back; the requests are a Tuesday–Wednesday, the next
                // Monday–Friday, another Tuesday–Wednesday, then a single Tuesday.
                DateTime monday = Monday(Lince.Today.AddDays(-42));
                db.Deduction(id, "Solicitud", monday.AddDays(1), monday.AddDays(2), "08:00", "17:00", 16);
                db.Deduction(id, "Solicitud", monday.AddDays(7), monday.AddDays(11), "08:00", "17:00", 40);
                db.Deduction(id, "Solicitud", monday.AddDays(15), monday.AddDays(16), "08:00", "17:00", 16);
                db.Deduction(id, "Solicitud", monday.AddDays(22), monday.AddDays(22), "08:00", "17:00", 8);

                new CalculoVacaciones(id);

                // 2 + 2 + 1 days; the five-day request is not a short one.
                var extra = db.Deductions(id).Single(r => (string)r["tipodescuento"] == "Adicional Individuales");
                // The short requests' 2 + 2 + 1 days give two extra days, 16 hours at 8 a day,
                // dated from the first short request's start to the last one's end.
                Assert.Equal($"Adicional Individuales {monday.AddDays(1):yyyy-MM-dd} {monday.AddDays(22):yyyy-MM-dd} 16", Summary(new[] { extra }).Single());
                // The extra-days row is stored already approved.
                Assert.Equal(1, extra["autorizado"]);
            }
        }

        [Fact]
        public void ApprovedRequestsAreRecomputedWithTheContractsDailyHoursElseTheParameters()
        {
            using (var db = new Lince())
            {
                db.WorkCode("cargafinsemana = ?", true);
                // The parameter range's daily hours, 7, apply when no contract does.
                db.Parameters("horaslaborablesdiaria = ?", 7);
                DateTime monday = Monday(Lince.Today.AddDays(-21));
                int withContract = db.Employee(Lince.Today.AddYears(-2));
                // A contract of 6 daily hours from two years back, for the first employee only.
                db.Exec("INSERT INTO tblpersonalcontratos (mpcodigo, fechainicial, horasjornadadiaria) VALUES (?, ?, ?)", withContract, Lince.Today.AddYears(-2), 6);
                int withoutContract = db.Employee(Lince.Today.AddYears(-2));

                foreach (var id in new[] { withContract, withoutContract })
                {
                    // Hours given as 0 so the stored figure can only come from the recomputation.
                    db.Deduction(id, "Solicitud", monday, monday.AddDays(4), "08:00", "17:00", 0);
                    new CalculoVacaciones(id);
                }

                // Monday to Friday with the weekend: 7 days of the daily hours.
                var contract = db.Deductions(withContract).Single();
                var parameters = db.Deductions(withoutContract).Single();
                // 7 days × 6 = 42 and 7 × 7 = 49; each row also keeps the daily hours it used and
                // the weekend flag.
                Assert.Equal(new object[] { 42m, 6, true }, new[] { contract["tiempodescuentod"], contract["horaslaborablesdiarias"], contract["diasfinsemana"] });
                Assert.Equal(new object[] { 49m, 7, true }, new[] { parameters["tiempodescuentod"], parameters["horaslaborablesdiarias"], parameters["diasfinsemana"] });
            }
        }

        [Fact]
        public void LeaveIsTakenFromTheOldestKeptPeriodAndOlderPeriodsExpire()
        {
            using (var db = new Lince())
            {
                db.WorkCode("cargafinsemana = ?", true);
                // Hired five and a half years ago: five full periods and a current one, six rows.
                int id = db.Employee(Lince.Today.AddYears(-5).AddMonths(-6));
                DateTime monday = Monday(Lince.Today.AddDays(-21));
                db.Deduction(id, "Solicitud", monday, monday.AddDays(4), "08:00", "17:00", 0);

                new CalculoVacaciones(id);

                // 7 days, with the weekend, from the oldest of the 3 periods kept.
                var periods = db.Periods(id);
                decimal current = Column(periods, "diasvacacionperiodo").Last();
                // With periods kept 3 years, the three oldest expire their 15 days each.
                Assert.Equal(new decimal[] { 15, 15, 15, 0, 0, 0 }, Column(periods, "diasvacacioncaducadas"));
                Assert.Equal(new decimal[] { 0, 0, 0, 7, 0, 0 }, Column(periods, "diasvacacionsolicitados"));
                // The fourth period keeps 15 - 7 = 8, the fifth its 15, and the current one what
                // it has earned so far.
                Assert.Equal(new decimal[] { 0, 0, 0, 8, 15, current }, Column(periods, "diasvacaciondisponibles"));
                // Balance is 8 + 15 + the current period's days.
                Assert.Equal(23 + current, Balance(db, id));
            }
        }

        [Fact]
        public void WithoutLeaveOlderPeriodsExpireAndTheBalanceIsWrittenEvenWithNoWorkCodeToday()
        {
            using (var db = new Lince())
            {
                int id = db.Employee(Lince.Today.AddYears(-5).AddMonths(-6));
                string clock = db.Clock();

                new CalculoVacaciones(id);

                var periods = db.Periods(id);
                decimal current = Column(periods, "diasvacacionperiodo").Last();
                Assert.Equal(new decimal[] { 15, 15, 15, 0, 0, 0 }, Column(periods, "diasvacacioncaducadas"));
                // 15 + 15 from the two unexpired full periods, plus the current one.
                Assert.Equal(30 + current, Balance(db, id));
                Assert.True(AllClosedSince(db, clock));

                // The work code ended a year ago: the last period earns nothing, and with no code
                // for today nothing expires.
                db.WorkCode("fechafin = ?", Lince.Today.AddYears(-1));

                new CalculoVacaciones(id);

                // Now all five full periods keep 15 and the last earns 0, so the balance is 5 × 15
                // = 75.
                Assert.Equal(new decimal[] { 15, 15, 15, 15, 15, 0 }, Column(db.Periods(id), "diasvacaciondisponibles"));
                Assert.Equal(75, Balance(db, id));
            }
        }

        [Fact]
        public void ARequestThatNoSingleWorkCodeCoversIsTakenFromTheLaterPeriods()
        {
            using (var db = new Lince())
            {
                // Hired two and a half years ago: three periods.
                DateTime hired = Lince.Today.AddYears(-2).AddMonths(-6);
                // A Monday about three months after hire, inside the first period.
                DateTime monday = Monday(hired.AddMonths(3));
                // The regimen's default code now ends that Wednesday.
                db.WorkCode("fechafin = ?", monday.AddDays(2));
                // A second code for the same regimen starts Thursday, so no single code spans the
                // Monday-to-Friday request; its regimen column is db.Regimen, so Dispose deletes
                // it along with the first.
                db.Exec("INSERT INTO tblvacaciones_codigotrabajo (descripcion, numdiasvacacionperiodo, numdiasadicionalesanio, minimoaniosadicionales, maximoaniosadicionales, cargafinsemana, cargaferiados, descuentoproporcional, periodocaducavacaciones, fechainicio, fechafin, regimen) VALUES (?, 15, 0, 5, 30, false, false, false, 3, ?, ?, ?)",
                    db.Regimen, monday.AddDays(3), new DateTime(2099, 12, 31), db.Regimen);
                int id = db.Employee(hired);
                db.Deduction(id, "Solicitud", monday, monday.AddDays(4), "08:00", "17:00", 0);

                new CalculoVacaciones(id);

                var periods = db.Periods(id);
                // The five weekdays are charged to the second period, none to the first or the
                // current one.
                Assert.Equal(new decimal[] { 0, 5, 0 }, Column(periods, "diasvacacionsolicitados"));
                Assert.Equal(10 + Column(periods, "diasvacacionperiodo").Last(), Balance(db, id));
            }
        }
    }
}
