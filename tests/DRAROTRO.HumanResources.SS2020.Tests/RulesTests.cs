/*
 * Tests the rules several jobs share: durations counted as 30-day months, the February correction,
 * rounding half away from zero, the minimum-wage table, and the LinhaCadastroSegSocial routines.
 * MoveValorParaTaxaReduzida shifts value and days from a line at one rate to a line at the reduced
 * rate. It changes lines that already exist and appends Added pairs where none exist.
 * GetListUpdate then turns each line's State into UPDATE, INSERT or DELETE SQL, and the later
 * tests build on lines moved by the earlier call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using DRAROTRO.HumanResources.SS2020.Entities;
using DRAROTRO.HumanResources.SS2020.Stubs;
using Xunit;

namespace DRAROTRO.HumanResources.SS2020.Tests
{
    /// <summary>
    /// The rules that several jobs rest on: the 30-day rules, rounding, the minimum wage and the
    /// declaration lines.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// The subclass exists only so the tests can call DaRmmg through the public Rmmg method.
        /// </summary>
        private class RmmgEngine : StubEngine
        {
            public double Rmmg(int ano, int domicilioFiscal) { return DaRmmg(ano, domicilioFiscal); }
        }

        [Fact]
        public void DaDuracaoPeriodo30CountsEveryMonthAs30Days()
        {
            Assert.Equal(30, new DateTime(2021, 1, 1).DaDuracaoPeriodo30(new DateTime(2021, 1, 31)));
            // 16 to 31 January counts as 30 - 16 + 1 = 15. A period ending on the month's last day
            // counts that month as 30 days, so Feb 1 to 28 of 2021 and Feb 1 to 29 of 2020 both
            // give 30. Feb 1 to 28 of 2020 does not reach the month's end and stays 28. 16 January
            // to 28 February gives 15 + 30 = 45.
            Assert.Equal(15, new DateTime(2021, 1, 16).DaDuracaoPeriodo30(new DateTime(2021, 1, 31)));
            Assert.Equal(30, Extensions.DaDuracaoPeriodo30(new DateTime(2021, 2, 1), new DateTime(2021, 2, 28)));
            Assert.Equal(30, Extensions.DaDuracaoPeriodo30(new DateTime(2020, 2, 1), new DateTime(2020, 2, 29)));
            Assert.Equal(28, Extensions.DaDuracaoPeriodo30(new DateTime(2020, 2, 1), new DateTime(2020, 2, 28)));
            Assert.Equal(45, Extensions.DaDuracaoPeriodo30(new DateTime(2021, 1, 16), new DateTime(2021, 2, 28)));
        }

        [Fact]
        public void FixDuracaoGivesAWholeMonth30AndNeverMore()
        {
            // Days that reach the month's length become 30, so 28 in February 2021, and 31 or 30.5
            // in March, all give 30. In leap-year February 28 is short of 29 and stays 28, and 10
            // days stays 10.
            Assert.Equal(30, Extensions.FixDuracao(2021, 2, 28));
            Assert.Equal(30, Extensions.FixDuracao(2021, 3, 31));
            Assert.Equal(30, Extensions.FixDuracao(2021, 3, 30.5));
            Assert.Equal(28, Extensions.FixDuracao(2020, 2, 28));
            Assert.Equal(10, Extensions.FixDuracao(2021, 3, 10));
        }

        [Fact]
        public void FixDuracaoFevAddsTheDaysFebruaryLacks()
        {
            string nota;
            // 10 to 28 February 2021 ends on the month's last day, so the 30 - 28 = 2 missing days
            // are added: 19 + 2 = 21, and the note reports 21. In 2020 the gap is one day: 20 + 1
            // = 21.
            Assert.Equal(21, Extensions.FixDuracaoFev(new DateTime(2021, 2, 10), new DateTime(2021, 2, 28), 19, out nota));
            Assert.Contains("21", nota);
            Assert.Equal(21, Extensions.FixDuracaoFev(new DateTime(2020, 2, 10), new DateTime(2020, 2, 29), 20, out nota));
            // 29 + 2 would be 31, but the result stops at 30.
            Assert.Equal(30, Extensions.FixDuracaoFev(new DateTime(2021, 2, 1), new DateTime(2021, 2, 28), 29, out nota));

            // A period ending before the month's last day, or with either date DBNull, keeps its
            // days and leaves the note empty.
            Assert.Equal(27, Extensions.FixDuracaoFev(new DateTime(2021, 2, 1), new DateTime(2021, 2, 27), 27, out nota));
            Assert.Equal(string.Empty, nota);
            Assert.Equal(28, Extensions.FixDuracaoFev(DBNull.Value, new DateTime(2021, 2, 28), 28, out nota));
            Assert.Equal(string.Empty, nota);
            Assert.Equal(28, Extensions.FixDuracaoFev(new DateTime(2021, 2, 1), DBNull.Value, 28, out nota));
            Assert.Equal(string.Empty, nota);
        }

        [Fact]
        public void ArredondaRoundsHalfAwayFromZero()
        {
            // 11.875 gives 11.9 and 0.125 gives 0.13. Halves go away from zero in both signs, 2.5
            // to 3 and -2.5 to -3, not to the even neighbour.
            Assert.Equal(11.9, 11.875.Arredonda(1));
            Assert.Equal(3, 2.5.Arredonda(0));
            Assert.Equal(-3, Extensions.Arredonda(-2.5, 0));
            Assert.Equal(0.13, 0.125.Arredonda(2));
        }

        [Fact]
        public void DaRmmgGivesTheMinimumWageOfTheYearAndDomicile()
        {
            var engine = new RmmgEngine();
            // Values are looked up by year and domicile 0, 1 or 2. A year outside the table, such
            // as 2024, throws ArgumentOutOfRangeException, and domicile -1 throws
            // IndexOutOfRangeException.
            Assert.Equal(635.00, engine.Rmmg(2020, 0));
            Assert.Equal(698.25, engine.Rmmg(2021, 1));
            Assert.Equal(723.00, engine.Rmmg(2022, 2));
            Assert.Equal(798.00, engine.Rmmg(2023, 1));
            Assert.Equal(785.00, engine.Rmmg(2023, 2));
            // Domicile values above 2 fall back to the mainland.
            Assert.Equal(760.00, engine.Rmmg(2023, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.Rmmg(2024, 0));
            Assert.Throws<IndexOutOfRangeException>(() => engine.Rmmg(2021, -1));
        }

        /// <summary>
        /// Builds a line as if read from the table: its State is Unchanged, the employee's rate is
        /// 11 and there is no exempt meal allowance.
        /// </summary>
        private static LinhaCadastroSegSocial Lida(int chave, string dataRemuneracao, string natureza, decimal taxa, double valorRem, double dias)
        {
            return new LinhaCadastroSegSocial { Chave = chave, DataRemuneracao = dataRemuneracao, ValorRem = valorRem, ValorIsentoSubsAlim = 0, Natureza = natureza, Taxa = taxa, DiasTrabalho = dias, TaxaFuncionario = 11 };
        }

        [Fact]
        public void MoveValorParaTaxaReduzidaMovesBetweenExistingLines()
        {
            var linhas = new List<LinhaCadastroSegSocial> { Lida(1, "202103", "R", 23.75M, 1000, 30), Lida(2, "202103", "R", 11.9M, 100, 3), Lida(3, "202102", "R", 23.75M, 50, 1) };

            LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhas, "202103", "R", 23.750M, 11.9M, 400, 12, false);

            Assert.Equal(3, linhas.Count);
            Assert.Equal(new[] { 600.0, 500.0, 50.0 }, linhas.ConvertAll(l => l.ValorRem));
            Assert.Equal(new[] { 18.0, 15.0, 1.0 }, linhas.ConvertAll(l => l.DiasTrabalho));
            Assert.Equal(new[] { DataRowState.Modified, DataRowState.Modified, DataRowState.Unchanged }, linhas.ConvertAll(l => l.State).ToArray());
        }

        [Fact]
        public void MoveValorParaTaxaReduzidaAddsTheLinesTheListLacks()
        {
            var linhas = new List<LinhaCadastroSegSocial> { Lida(1, "202103", "R", 23.75M, 1000, 30) };

            LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhas, "202102", "R", 23.75M, 11.9M, 400, 12, false);

            Assert.Equal(3, linhas.Count);
            Assert.Equal(DataRowState.Unchanged, linhas[0].State);
            Assert.All(linhas.GetRange(1, 2), l => Assert.Equal(DataRowState.Added, l.State));
            Assert.All(linhas.GetRange(1, 2), l => Assert.Equal("202102", l.DataRemuneracao));
            Assert.Equal(new[] { 23.75M, 11.9M }, linhas.GetRange(1, 2).ConvertAll(l => l.Taxa));
            Assert.Equal(new[] { -400.0, 400.0 }, linhas.GetRange(1, 2).ConvertAll(l => l.ValorRem));
            Assert.Equal(new[] { -12.0, 12.0 }, linhas.GetRange(1, 2).ConvertAll(l => l.DiasTrabalho));
        }

        [Fact]
        public void GetListUpdateWritesEachStateInTheInvariantCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // pt-PT writes decimals with a comma, so running under it shows that the SQL writes
            // values such as 1234.5 with a point whatever the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                var modificada = Lida(2, "202103", "P", 23.75M, 1000, 30);
                modificada.ValorRem = 1234.5;
                modificada.DiasTrabalho = -3;
                modificada.Natureza = "6";
                var apagada = Lida(3, "202102", "R", 23.75M, 0, 0);
                apagada.SetDeleted();
                var linhas = new List<LinhaCadastroSegSocial> { Lida(1, "202103", "R'", 23.75M, 1000, 30), modificada, apagada };
                LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhas, "202103", "R'", 23.75M, 11.9M, 400.5, 12, false);
                LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhas, "202101", "R", 23.75M, 11.9M, 0, 0, false);
                linhas[4].SetDeleted();

                // Inserts copy the employee columns from the row with the source line's Chave and
                // take MesMapa from the month passed here. Negative days are written as an
                // absolute value plus SinalDias '-', and the quote in R' is doubled. The deleted
                // line's DELETE uses that month too and comes after the INSERTs, although that
                // line sits earlier in the list.
                var sql = LinhaCadastroSegSocial.GetListUpdate(linhas, "202103", false).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                Assert.Equal(new[]
                {
                    "UPDATE CadastroSegSocial SET ValorRem = 599.5, ValorRemTxt = REPLACE(STR(ABS(599.5) * 100, 9, 0),' ','0'), SinalRem = CASE WHEN 599.5 < 0 THEN '-' ELSE '0' END, DiasTrabalho = 18, SinalDias = '0', Natureza = 'R''', TaxaEmpresa = 23.75, ValorContribEmpresa = 599.5 * 23.75 / 100 WHERE Chave = 1 AND MesMapa = '202103';",
                    "UPDATE CadastroSegSocial SET ValorRem = 1234.5, ValorRemTxt = REPLACE(STR(ABS(1234.5) * 100, 9, 0),' ','0'), SinalRem = CASE WHEN 1234.5 < 0 THEN '-' ELSE '0' END, DiasTrabalho = 3, SinalDias = '-', Natureza = '6', TaxaEmpresa = 23.75, ValorContribEmpresa = 1234.5 * 23.75 / 100 WHERE Chave = 2 AND MesMapa = '202103';",
                    "INSERT INTO CadastroSegSocial (SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome, DataNascimento, TipoBeneficiario, NumBeneficiario, Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao, Editado"
                        + ", ValorRem, ValorRemTxt, SinalRem, DiasTrabalho, SinalDias, Natureza, TaxaEmpresa, ValorContribEmpresa, MesMapa, DataRemuneracao, TaxaFuncionario, ValorContribFuncionario, ValorIsentoSubsAlim, NumDiasIsento, ValorSeguros)"
                        + " SELECT SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome, DataNascimento, TipoBeneficiario, NumBeneficiario, Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao, Editado"
                        + ", 400.5, REPLACE(STR(ABS(400.5) * 100, 9, 0),' ','0'), CASE WHEN 400.5 < 0 THEN '-' ELSE '0' END, 12, '0', 'R''', 11.9, 400.5 * 11.9 / 100"
                        + ", '202103', '202103', 11, 400.5 * 11 / 100, 0, 0, 0 FROM CadastroSegSocial WHERE Chave = 1;",
                    "INSERT INTO CadastroSegSocial (SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome, DataNascimento, TipoBeneficiario, NumBeneficiario, Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao, Editado"
                        + ", ValorRem, ValorRemTxt, SinalRem, DiasTrabalho, SinalDias, Natureza, TaxaEmpresa, ValorContribEmpresa, MesMapa, DataRemuneracao, TaxaFuncionario, ValorContribFuncionario, ValorIsentoSubsAlim, NumDiasIsento, ValorSeguros)"
                        + " SELECT SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome, DataNascimento, TipoBeneficiario, NumBeneficiario, Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao, Editado"
                        + ", 0, REPLACE(STR(ABS(0) * 100, 9, 0),' ','0'), CASE WHEN 0 < 0 THEN '-' ELSE '0' END, 0, '0', 'R', 11.9, 0 * 11.9 / 100"
                        + ", '202103', '202101', 11, 0 * 11 / 100, 0, 0, 0 FROM CadastroSegSocial WHERE Chave = 1;",
                    "DELETE FROM CadastroSegSocial WHERE Chave = 3 AND MesMapa = '202103';",
                }, sql);
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread are not affected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GetListUpdateInsertsALineBeforeDeletingTheRowItWasSplitFrom()
        {
            var linhas = new List<LinhaCadastroSegSocial> { Lida(30, "202104", "R", 23.75M, 1000, 30) };
            // All 1000 and 30 days move to the reduced rate, and the emptied source line is then
            // deleted.
            LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhas, "202104", "R", 23.75M, 11.9M, 1000, 30, false);
            linhas[0].SetDeleted();

            var sql = LinhaCadastroSegSocial.GetListUpdate(linhas, "202104", false).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The deleted line gives a DELETE and no UPDATE. The INSERT copies from Chave 30 and
            // so must run before that row is deleted.
            Assert.Equal(2, sql.Length);
            Assert.StartsWith("INSERT INTO CadastroSegSocial", sql[0]);
            Assert.EndsWith("FROM CadastroSegSocial WHERE Chave = 30;", sql[0]);
            Assert.Equal("DELETE FROM CadastroSegSocial WHERE Chave = 30 AND MesMapa = '202104';", sql[1]);
        }
    }
}
