using System;
using System.Collections.Generic;
using System.Globalization;

namespace DRAROTRO.HumanResources.SS2020.Entities
{
    /// <summary>
    /// Rounding, dates and the 30-day month rules that the engine's computations share.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Employees gathered by GetEmployees; they stay across calls.
        /// </summary>
        public static List<Employee> employees = new List<Employee>();

        /// <summary>
        /// Rounds half away from zero: 11.875 gives 11.9 with one decimal.
        /// </summary>
        public static double Arredonda(this double value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Date and time as SQL Server reads them under any language setting; the caller quotes it.
        /// </summary>
        public static string ToSql(this DateTime value)
        {
            return value.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static DateTime FirstDayOfMonth(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, 1);
        }

        public static DateTime EndOfMonth(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, DateTime.DaysInMonth(value.Year, value.Month));
        }

        /// <summary>
        /// Days from start to end, both included, on the 30-day month basis: a whole month is 30,
        /// day 31 counts as day 30 and so does the last day of February.
        /// </summary>
        public static int DaDuracaoPeriodo30(this DateTime start, DateTime end)
        {
            return (end.Year - start.Year) * 360 + (end.Month - start.Month) * 30 + Dia30(end) - Dia30(start) + 1;
        }

        private static int Dia30(DateTime date)
        {
            return date.Day == 31 || (date.Month == 2 && date.Day == DateTime.DaysInMonth(date.Year, 2)) ? 30 : date.Day;
        }

        /// <summary>
        /// A duration that covers the whole month of the year and period counts 30, and none
        /// counts more than 30.
        /// </summary>
        public static double FixDuracao(int ano, int periodo, double dias)
        {
            return dias >= DateTime.DaysInMonth(ano, periodo) ? 30 : Math.Min(30, dias);
        }

        /// <summary>
        /// When the absence runs to the last day of February, adds the days February lacks to reach
        /// 30, up to 30 in all, and says so in nota.
        /// </summary>
        public static double FixDuracaoFev(object faltaInicial, object faltaFinal, double dias, out string nota)
        {
            nota = string.Empty;
            if (DBNull.Value.Equals(faltaInicial) || DBNull.Value.Equals(faltaFinal))
                return dias;

            var fim = Convert.ToDateTime(faltaFinal).Date;
            if (fim.Month != 2 || Dia30(fim) != 30)
                return dias;

            var novosDias = Math.Min(30, dias + 30 - fim.Day);
            if (novosDias != dias)
                nota = string.Format("Fevereiro com {0} dias: duração acertada de {1} para {2} dias.\n", fim.Day, dias, novosDias);
            return novosDias;
        }
    }
}
