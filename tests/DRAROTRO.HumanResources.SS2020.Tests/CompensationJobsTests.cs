/*
 * Checks the compensation lines that GetLayoffProcessings, GetProcAF2021 and GetLinhasApoioRetorma
 * build from scripted query rows. Variants of the single March 2021 row in Linha, kept as name and
 * value pairs, are made with With and fed to each job. The expected figures follow from that row:
 * 900 over 30 days is 30 a day, so 10 absent days are worth 300. The minimum-wage limits scale by
 * days the same way, as with 665 * 10 / 30 = 221.67. Each test traces one rule: part-time days,
 * the year the rules change, the AF limits and the recovery support's shares.
 */
using System;
using System.ComponentModel;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using DRAROTRO.HumanResources.SS2020.Helpers.Enums;
using DRAROTRO.HumanResources.SS2020.Stubs;
using Xunit;
using static DRAROTRO.HumanResources.SS2020.Tests.TestData;

namespace DRAROTRO.HumanResources.SS2020.Tests
{
    /// <summary>
    /// The jobs that compute compensation: lay-off, family support and recovery support.
    /// </summary>
    public class CompensationJobsTests
    {
        /// <summary>
        /// The one absence code the jobs filter on.
        /// </summary>
        private static readonly string[] Ausencias = { "LO" };

        // A full-time line of March 2021: 900 a month over 30 days, 10 days absent, no work, mainland.
        private static readonly object[] Linha =
        {
            "Funcionario", "001", "Nome", "Ana", "Valor", 0.0, "Dias", 10.0, "NumProc", 5, "IdLinha", 2, "AnoReferencia", 2021, "PeriodoReferencia", 3,
            "DomicilioFiscal", 0, "TxSS", 23.75, "RegimeParcial", 0, "HorasHorario", 40.0, "HorasIRT", 40.0, "Situacao", "A", "Tipo", 0, "PertenceOrgaosSoc", false,
            "DataInicial", new DateTime(2021, 3, 1), "DataFinal", new DateTime(2021, 3, 31), "FaltaInicial", new DateTime(2021, 3, 8), "FaltaFinal", new DateTime(2021, 3, 12),
            "DataAusIniEfetiva", new DateTime(2021, 3, 6), "DataAusFimEfetiva", new DateTime(2021, 3, 14), "PerInicial", new DateTime(2021, 3, 1), "PerFinal", new DateTime(2021, 3, 31),
            "DiasProcessamentoFixo30", 30, "RetribuicaoNormal", 900.0, "PercLayoff", 100.0, "TipoRem", 0, "CodMov", "R1", "Ausencia", "LO"
        };

        private static LinhaProcLayoff[] Layoff(bool parciaisUsaRegraSS, bool usarRegrasCodTrab, out string avisos, out CompanyDatabase database, params object[][] rows)
        {
            var engine = Engine("A");
            // The hours query reports 120 hours in the month and 30 absent, which only the
            // pre-2021 part-time case uses.
            database = engine.Databases["A"].Answer("SELECT HorasMes = @Horas", Table("HorasMes,HorasFalta", new object[] { 120.0, 30.0 })).Answer("TipoRem = CASE", Rows(rows));
            return engine.GetLayoffProcessings(Companies("A"), 2021, 3, Ausencias, false, parciaisUsaRegraSS, usarRegrasCodTrab, false, NoProgress, new CancelEventArgs(), out avisos).ToArray();
        }

        [Fact]
        public void GetLayoffProcessingsCompensatesFullTimeUpToNormalPayFrom2021()
        {
            string avisos;
            CompanyDatabase database;

            // The second row is the same absence with TipoRem 1 and code R2, so it comes back as a
            // salary line.
            var linhas = Layoff(false, false, out avisos, out database, Linha, With(Linha, "TipoRem", 1, "CodMov", "R2"));

            Assert.Equal(2, linhas.Length);
            Assert.Equal(10, linhas[0].Duracao);
            // With 665 for the month, 10 days give a minimum of 221.67. Two thirds of the 300
            // (200) is below it, so the line is raised to 221.67 and then topped up by 78.33 to
            // the full 300.
            Assert.Equal(665, linhas[0].RMMG);
            Assert.Equal(300, linhas[0].RetribNormal, 6);
            Assert.Equal(221.67, linhas[0].RetribMin, 2);
            Assert.Equal(78.33, linhas[0].CompensacaoRetribAdicional, 2);
            Assert.Equal(300, linhas[0].NovoValor, 6);
            Assert.Contains("compensação adicional", linhas[0].Notas);
            Assert.Equal(LinhaProcLayoff.eTipoRemuneracao.Vencimento, linhas[1].Tipo);
            Assert.Equal("(Vencimento Período)", linhas[1].Notas);
            // The salary line gets no compensation of its own.
            Assert.Equal(0, linhas[1].NovoValor);
            Assert.Equal(string.Empty, avisos);
        }

        [Fact]
        public void GetLayoffProcessingsTakesPartTimeDaysFromTheAbsenceWidenedOverWeekendsUnderTheSSRule()
        {
            var parcial = With(Linha, "RegimeParcial", 1);
            string avisos;
            CompanyDatabase database;

            // The second employee's row has no absence start, so its days cannot be widened.
            var linhas = Layoff(true, true, out avisos, out database, parcial, With(parcial, "Funcionario", "002", "FaltaInicial", null));

            // Monday 8 to Friday 12 widen to Saturday 6 to Sunday 14: 9 days, 270 of normal pay.
            Assert.Equal(9, linhas[0].Duracao);
            // 9 days of the 665 give 665 * 9 / 30 = 199.5, below two thirds of the 270 (180) and
            // so taken as the minimum.
            Assert.Equal(199.5, linhas[0].RetribMin, 6);
            // Under the labour code rules nothing is added up to normal pay.
            Assert.Equal(199.5, linhas[0].NovoValor, 6);
            Assert.Equal(0, linhas[0].CompensacaoRetribAdicional);
            // Without an absence start, the row's own 10 days are used and a warning names the
            // employee and company.
            Assert.Equal(10, linhas[1].Duracao);
            Assert.Contains("faltas associadas à ausência do funcionário 002 na empresa A", avisos);
        }

        [Fact]
        public void GetLayoffProcessingsScalesPartTimeByHoursBefore2021()
        {
            // A 2020 part-time row on 20 of the full 40 hours, paid 600 for the month, with the
            // period starting 2 March 2020.
            var parcial = With(Linha, "RegimeParcial", 1, "HorasHorario", 20.0, "AnoReferencia", 2020, "RetribuicaoNormal", 600.0, "DataInicial", new DateTime(2020, 3, 2));
            string avisos;
            CompanyDatabase database;

            // 120 hours in the month and 30 absent, in 6-hour days: 20 days and 5 absent.
            var linha = Layoff(false, false, out avisos, out database, parcial).Single();

            // 20 / 40 gives the hours coefficient 0.5, and half of the 635 RMMG gives 317.5.
            Assert.Equal(0.5, linha.PercHorario);
            Assert.Equal(20, linha.DiasPeriodo);
            Assert.Equal(5, linha.Duracao);
            Assert.Equal(317.5, linha.RMMG);
            // 600 over 20 days is 30 a day, so 5 days are 150 and two thirds of that is 100. The
            // limit from 317.5 over 5 of 20 days is lower. Before 2021 there is no top-up.
            Assert.Equal(100, linha.NovoValor, 6);
            Assert.Equal(0, linha.CompensacaoRetribAdicional);
            Assert.StartsWith("Coeficiente horário parcial vs completo", linha.Notas);
            Assert.Contains("Retribuição normal dia/período", linha.Notas);
            // The hours come from a per-line query set with the employee and the period start.
            Assert.Contains("SET @Func = '001'", database.Queries.Last());
            Assert.Contains("SET @AusIni = '20200302 00:00:00'", database.Queries.Last());
        }

        // A family-support line; the December 2020 pay is not found, the custom field holds it.
        private static readonly object[] LinhaAF = With(Linha.Concat(new object[] { "Vencimento", 900.0, "RetribuicaoNormalDez2020", 0.0, "CDU_RN122020", 900.0 }).ToArray(), "FaltaFinal", new DateTime(2021, 3, 17));

        [Fact]
        public void GetProcAF2021ClampsTwoThirdsOfPayAndAddsTheSingleParentSupplement()
        {
            var engine = Engine("A");
            // The custom-field lookup is answered with a row, so the job reads the December 2020
            // pay from CDU_RN122020. The second employee is given 3000 there.
            engine.Databases["A"].Answer("FROM StdCamposVar", Table("X", new object[] { 1 }))
                .Answer("RetribuicaoNormalDez2020", Rows(LinhaAF, With(LinhaAF, "Funcionario", "002", "CDU_RN122020", 3000.0)));
            engine.Initialize(LinhaProdutos.lpNormal, "I", 1000);
            string avisos;

            var procs = engine.GetProcAF2021(Companies("A"), 2021, 3, true, false, Ausencias, out avisos, NoProgress, new CancelEventArgs());

            Assert.Contains(", CDU_RN122020 = ISNULL(F.CDU_RN122020, 0)", engine.Databases["A"].Queries.Last());
            Assert.Equal(OrigemLinha.ApoioFamilia, procs[0].OrigemLinha);
            // The custom field's 900 replaces the missing December pay. The limits are 665 * 10 /
            // 30 = 221.67 and three times that, 665.
            Assert.Equal(900, procs[0].RetribNormalDezAnoAnt);
            Assert.Equal(221.67, procs[0].LimMin);
            Assert.Equal(665, procs[0].LimMax);
            // 2/3 of 300 is under the minimum, raised to it, then topped up to the 300 of normal pay.
            Assert.Equal(78.33, procs[0].CompensacaoRetribAdicional, 6);
            Assert.Equal(300, procs[0].NovoValor, 6);
            // 2/3 of 1000 is over 3 RMMG, so it stays at the maximum with no supplement.
            Assert.Equal(665, procs[1].NovoValor);
            Assert.Equal(0, procs[1].CompensacaoRetribAdicional);
            Assert.Equal(string.Empty, avisos);
        }

        [Fact]
        public void GetProcAF2021UsesThePublicSectorQueryOnVersion900AndFallsBackToRmmg()
        {
            var engine = Engine("A");
            // No custom-field lookup is answered here, and the public-sector product at version
            // 900 switches the query.
            engine.Databases["A"].Answer("RetribuicaoNormalDez2020", Rows(LinhaAF));
            engine.Initialize(LinhaProdutos.lpPublic, "I", 900);
            string avisos;

            var proc = engine.GetProcAF2021(Companies("A"), 2021, 3, false, false, Ausencias, out avisos, NoProgress, new CancelEventArgs()).Single();

            var query = engine.Databases["A"].Queries.Single();
            Assert.Contains("AND (M1.CodMov = R.CodVencimento OR M1.CodMov = R.CodDiuturnidade)", query);
            Assert.DoesNotContain("CDU_RN122020", query);
            // With no December pay at all, the line is flagged with a warning and paid the 221.67
            // minimum, with nothing added.
            Assert.Equal(0, proc.RetribNormalDezAnoAnt);
            Assert.Contains("AVISO IMPORTANTE", proc.Notas);
            Assert.Equal(221.67, proc.NovoValor);
            Assert.Equal(0, proc.CompensacaoRetribAdicional);
        }

        [Fact]
        public void GetProcAF2021CapsThePartTimeDaysOfEachReferencePeriodAt30()
        {
            var engine = Engine("A");
            // Tuesday 2 to Sunday 21: 20 days of February, then three times 20 days of March.
            var fevereiro = With(LinhaAF, "RegimeParcial", 1, "PeriodoReferencia", 2, "FaltaInicial", new DateTime(2021, 2, 2), "FaltaFinal", new DateTime(2021, 2, 21));
            var marco = With(LinhaAF, "RegimeParcial", 1, "FaltaInicial", new DateTime(2021, 3, 2), "FaltaFinal", new DateTime(2021, 3, 21));
            // One February row and three identical March rows of the same employee.
            engine.Databases["A"].Answer("RetribuicaoNormalDez2020", Rows(fevereiro, marco, marco, marco));
            string avisos;

            var procs = engine.GetProcAF2021(Companies("A"), 2021, 3, false, false, Ausencias, out avisos, NoProgress, new CancelEventArgs());

            // February gives its 20 days. March's first row gives 20, the second only the 10 left
            // of the 30 cap, and the third nothing.
            Assert.Equal(new[] { 20.0, 20, 10, 0 }, procs.Select(p => p.Duracao));
        }

        private static LinhaProcApoioRetoma Retoma(object[] row, PercentagemQuebraFaturacaoEnumeration quebra, out string avisos)
        {
            var engine = Engine("A");
            // The recovery-support query is answered with the given row.
            engine.Databases["A"].Answer(">= 202008", Rows(row));
            var parameters = new GetLinhasApoioRetomaParameters { Companies = Companies("A"), Ano = 2021, Mes = 3, Ausencias = Ausencias, PercentagemQuebraFaturacao = quebra };
            return engine.GetLinhasApoioRetorma(parameters, NoProgress, new CancelEventArgs(), out avisos).Single();
        }

        [Fact]
        public void GetLinhasApoioRetormaPaysFourFifthsOfTheUnworkedPayFromOctober2020()
        {
            string avisos;

            // 0.4 of the period is unworked, with no billing drop given; the expected warning says
            // this reduction is above what is allowed.
            var linha = Retoma(With(Linha, "PercLayoff", 0.4), PercentagemQuebraFaturacaoEnumeration.NaoIndicado, out avisos);

            // 300 of pay: 60% worked gives 180. The unworked 120 is paid 4/5 (96) plus 24, so the
            // line reaches the full 120.
            Assert.Equal(180, linha.RetribHorasTrab, 6);
            Assert.Equal(96, linha.CompensacaoRetributiva, 6);
            Assert.Equal(24, linha.CompensacaoRetribAdicional, 6);
            Assert.Equal(120, linha.NovoValor, 6);
            Assert.Contains(" 4/5 ", linha.Notas);
            Assert.Contains("superior à permitida", avisos);
        }

        [Fact]
        public void GetLinhasApoioRetormaPaysTwoThirdsAndTheExtraTo88PercentIn2020()
        {
            string avisos;

            // September 2020 with a billing drop of 75% or more, with 0.7 of the period unworked.
            // The expected warning is that the support applies only from October.
            var linha = Retoma(With(Linha, "PercLayoff", 0.7, "AnoReferencia", 2020, "PeriodoReferencia", 9), PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior75, out avisos);

            Assert.Equal(635, linha.RMMG);
            // 30% worked gives 90, and the unworked 210 earns two thirds, 140. The extra 34 brings
            // 90 + 140 + 34 to 264, which is 88% of the 300.
            Assert.Equal(140, linha.CompensacaoRetributiva, 6);
            Assert.Equal(34, linha.CompensacaoRetribAdicional, 6);
            Assert.Equal(174, linha.NovoValor, 6);
            Assert.Contains(" 2/3 ", linha.Notas);
            Assert.Contains("só deverá ser utilizada a partir de Outubro", avisos);
        }
    }
}
