/*
 * Runs the built program as its own process and checks both what it prints and the period rows it
 * leaves for employees seeded through a Lince.
 */
using Xunit;

namespace procesalincevacaciones.Tests
{
    /// <summary>The built program, run as a user runs it.</summary>
    [Collection("lince")]
    public class BatchTests
    {
        [Fact]
        public void FewerThanTwoArgumentsPrintTheUsageAndProcessNobody()
        {
            using (var db = new Lince())
            {
                int employee = db.Employee(Lince.Today.AddYears(-2));

                // A single argument is below the two required, so the run stops at the usage text
                // and writes no periods.
                string output = Lince.Run("*");

                Assert.Contains("Uso: procesalince", output);
                Assert.DoesNotContain("Inicia Calculo", output);
                Assert.Empty(db.Periods(employee));
            }
        }

        [Fact]
        public void TheBatchProcessesTheActiveEmployeesThatTheFilterPicks()
        {
            using (var db = new Lince())
            {
                // Hired two years and a month ago, so the picked employee gets three periods; the
                // inactive one is picked too but still gets none.
                int picked = db.Employee(Lince.Today.AddYears(-2).AddMonths(-1));
                int other = db.Employee(Lince.Today.AddYears(-2));
                int inactive = db.Employee(Lince.Today.AddYears(-2), situacion: 0);

                Assert.Contains("Procesamiento Terminado", Lince.Run("id=" + picked, "50"));
                Assert.Contains("Procesamiento Terminado", Lince.Run("id=" + inactive, "50"));

                Assert.Equal(3, db.Periods(picked).Count);
                Assert.Empty(db.Periods(other));
                Assert.Empty(db.Periods(inactive));
            }
        }
    }
}
