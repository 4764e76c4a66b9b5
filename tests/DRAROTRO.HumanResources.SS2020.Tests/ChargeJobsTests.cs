/*
 * Exercises the engine's charge-relief jobs against a StubEngine whose per-company databases are
 * scripted with Answer and Count. Each test then checks the SQL text recorded in a database's
 * Statements and Queries, along with the progress percentages, the warning text and the
 * exceptions. Most tests add a company X that fails, to show how the job handles it. The
 * correcting jobs gather such failures into one Exception thrown after the other companies have
 * run. The reading jobs put them into avisos and still return the other companies' rows. Codes and
 * names holding a quote check that the quote is doubled in the SQL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using Xunit;
using static DRAROTRO.HumanResources.SS2020.Tests.TestData;

namespace DRAROTRO.HumanResources.SS2020.Tests
{
    /// <summary>
    /// The jobs that exempt or reduce employer charges and write the monthly declaration.
    /// </summary>
    public class ChargeJobsTests
    {
        /// <summary>
        /// Column list of the CadastroSegSocial rows handed back to the engine; the row arrays in
        /// these tests follow this order.
        /// </summary>
        private const string Cadastro = "Chave,DataRemuneracao,DiasTrabalho,Natureza,ValorRem,TaxaEmpresa,ValorContribEmpresa,SinalDias,TaxaFuncionario,ValorIsentoSubsAlim";

        [Fact]
        public void FixEncargosCBLRealignsEveryCompanyAndGathersTheFailures()
        {
            var engine = Engine("A");
            var progress = new List<int>();

            // X fails while A is still corrected, and only afterwards does the gathered failure
            // surface as one Exception. With two companies, progress moves in steps of 50.
            var error = Assert.Throws<Exception>(() => engine.FixEncargosCBL(Companies("X", "A"), 2021, 3, Progress(progress), new CancelEventArgs()));

            Assert.StartsWith("X - Erro ao efetuar correção: ", error.Message);
            // A gets a single statement, filtered by the fiscal year and month of the call.
            Assert.Contains("AND M.Ano = 2021 AND M.MesFiscal = 3", engine.Databases["A"].Statements.Single());
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void RemoveEncargosSegSocialChargesTheMovementsAndMovesTheDeclarationToTheReducedRate()
        {
            var engine = Engine("A");
            // The employee code 0'1 must appear as '0''1'. The March row (30 days, 1000) is the
            // one to shrink, and the zero-value February row is expected to be deleted.
            engine.Databases["A"].Answer("MesMapa = '202103' AND Funcionario = '0''1'", Table(Cadastro,
                new object[] { 10, "202103", 30.0, "R", 1000.0, 23.75, 237.5, "0", 11.0, 0.0 },
                new object[] { 11, "202102", 0.0, "R", 0.0, 23.75, 0.0, "0", 11.0, 0.0 }));
            // Of the 1000 base, 400 was paid over 12 lay-off days. TemDesconto makes the job treat
            // only that 400 as relieved.
            var movimento = new LinhaProcIsentar { Empresa = "A", Funcionario = "0'1", TemDesconto = true, ValorSujeito = 1000, VencPropLayoff = 400, DiasPropLayoff = 12, PercEncargo = 23.75M, Natureza = "R", AnoRef = 2021, MesRef = 3, NumProc = 5, IdLinha = 2 };
            // AgrupaMovDRi is what adds the employee merge and the P-to-6 change as statements 1
            // and 2; the next test, without it, records only two statements.
            var parameters = new UpdateIsencoesParameters { Movimentos = new[] { movimento }, Ano = 2021, Mes = 3, DataDRI = new DateTime(2021, 3, 1), Taxa = 11.9M, AgrupaMovDRi = true };

            engine.RemoveEncargosSegSocial(parameters, null, null);

            var statements = engine.Databases["A"].Statements;
            // Expected order: the batch, the employee's merge, the P-to-6 change, and the closing
            // AlteradoVBA update.
            Assert.Equal(4, statements.Count);
            var batch = statements[0];
            // (1000 - 400) at 23.75%.
            Assert.Contains("UPDATE MovimentosFuncionarios SET ValorSegSocialEntPatronal = 142.5 WHERE NumProc = 5 AND IdLinha = 2;", batch);
            // The existing line keeps 1000 - 400 = 600 at the normal rate, and its days drop from
            // 30 to 30 - 12 = 18.
            Assert.Contains("SET ValorRem = 600, ", batch);
            Assert.Contains("DiasTrabalho = 18, SinalDias = '0', Natureza = 'R', TaxaEmpresa = 23.75, ValorContribEmpresa = 600 * 23.75 / 100 WHERE Chave = 10 AND MesMapa = '202103';", batch);
            // The February row had no value, so it is removed instead of being rewritten.
            Assert.Contains("DELETE FROM CadastroSegSocial WHERE Chave = 11 AND MesMapa = '202103';", batch);
            // A new line carries the 400 over 12 days at the reduced rate Taxa (11.9), with the
            // employee's 11% applied to the same 400.
            Assert.Contains(", 12, '0', 'R', 11.9, 400 * 11.9 / 100, '202103', '202103', 11, 400 * 11 / 100, 0, 0, 0 FROM CadastroSegSocial WHERE Chave = 10;", batch);
            Assert.Contains("WHERE MesMapa = '202103' And Funcionario = '0''1'", batch);
            Assert.Contains("AND M.Ano = 2021 AND M.Mesfiscal = 3 AND M.Funcionario = '0''1'", batch);
            Assert.Contains("AND Funcionario = '0''1'", statements[1]);
            Assert.Contains("SET Natureza = '6'", statements[2]);
            Assert.Contains("MX.AlteradoVBA = 1", statements[3]);
        }

        [Fact]
        public void RemoveEncargosSegSocialChargesTheWholeBaseAtTheReducedRateWithoutDiscountAndGathersFailures()
        {
            var engine = Engine("A");
            // Only A has a scripted answer; X is the company whose movement fails.
            engine.Databases["A"].Answer("MesMapa = '202103'", Table(Cadastro, new object[] { 10, "202103", 30.0, "R", 1000.0, 23.75, 237.5, "0", 11.0, 0.0 }));
            // Without TemDesconto and with no lay-off pay or days, the whole base of 1000 is
            // relieved.
            var parameters = new UpdateIsencoesParameters
            {
                Movimentos = new[] { "X", "A" }.Select(empresa => new LinhaProcIsentar { Empresa = empresa, Funcionario = "001", ValorSujeito = 1000, PercEncargo = 23.75M, Natureza = "R", AnoRef = 2021, MesRef = 3, NumProc = 5, IdLinha = 2 }),
                Ano = 2021, Mes = 3, DataDRI = new DateTime(2021, 3, 1), Taxa = 11.9M
            };

            // The failure text names the company, then the employee, behind a common prefix.
            var error = Assert.Throws<Exception>(() => engine.RemoveEncargosSegSocial(parameters, null, null));

            Assert.StartsWith("Não foi possivel atualizar em todas em empresas: X - Erro ao efetuar correção: Funcionário 001: ", error.Message);
            var batch = engine.Databases["A"].Statements[0];
            // 1000 at 11.9% gives 119 for the employer charge.
            Assert.Contains("SET ValorSegSocialEntPatronal = 119 WHERE", batch);
            // The whole 1000 leaves the existing line. With 0 lay-off days, its 30 days stay 30 -
            // 0 = 30.
            Assert.Contains("SET ValorRem = 0, ", batch);
            Assert.Contains("DiasTrabalho = 30, SinalDias = '0', Natureza = 'R', TaxaEmpresa = 23.75, ", batch);
            Assert.Contains("1000, REPLACE(STR(ABS(1000) * 100", batch);
            // Without AgrupaMovDRi, A gets only the batch and one more statement.
            Assert.Equal(2, engine.Databases["A"].Statements.Count);
            // Cancelled, the run ends after the company in progress instead of counting it a failure.
            Assert.Throws<OperationCanceledException>(() => engine.RemoveEncargosSegSocial(parameters, null, new CancelEventArgs { Cancel = true }));
        }

        /// <summary>
        /// Builds an incentive movement of company A and employee 001. The remuneration code R'1
        /// checks quoting, the rates are 23.75 reduced to 11.9, and NovoEncargoTotal 150 is the
        /// figure expected in the movement's charge update.
        /// </summary>
        private static LinhaProcIsentarIncExtra Incentivo(DateTime dataInicial, DateTime dataFinal, string natureza, decimal valorSujeito)
        {
            return new LinhaProcIsentarIncExtra
            {
                Empresa = "A", Funcionario = "001", Remuneracao = "R'1", DataInicial = dataInicial, DataFinal = dataFinal, AnoRef = 2021, MesRef = 3, Natureza = natureza,
                Valor = valorSujeito, ValorSujeito = valorSujeito, PercEncargoAtual = 23.75M, PercEncargoReduz = 11.9M, NovoEncargoTotal = 150, NumProc = 5, IdLinha = 2
            };
        }

        [Fact]
        public void RemoveEncargosSegSocialIncExtraSplitsAcrossMonthsAndBalancesThePreviousMonth()
        {
            var engine = Engine("A");
            // March's row holds 900 over 30 days; February's row holds 200 over 10 days that were
            // already declared.
            engine.Databases["A"].Answer("MesMapa = '202103' AND Funcionario", Table(Cadastro, new object[] { 10, "202103", 30.0, "R", 900.0, 23.75, 213.75, "0", 11.0, 0.0 }))
                .Answer("MesMapa = '202102' AND Funcionario", Table(Cadastro, new object[] { 5, "202102", 10.0, "R", 200.0, 23.75, 47.5, "0", 11.0, 0.0 }));
            // The incentive runs from 15 February to 10 March, so the job has to split it between
            // the two months.
            var parameters = new RemoveIsencoesIncExtraParameters { Movimentos = new[] { Incentivo(new DateTime(2021, 2, 15), new DateTime(2021, 3, 10), "R", 900) }, Ano = 2021, Mes = 3 };

            engine.RemoveEncargosSegSocialIncExtra(parameters, null, null);

            var statements = engine.Databases["A"].Statements;
            // The batch is followed only by the AlteradoVBA update.
            Assert.Equal(2, statements.Count);
            var batch = statements[0];
            // The movement's employer charge is set to NovoEncargoTotal, and the code R'1 is
            // written as 'R''1'.
            Assert.Contains("UPDATE MovimentosFuncionarios SET ValorSegSocialEntPatronal = 150 WHERE NumProc = 5 AND IdLinha = 2 AND CodMov = 'R''1'", batch);
            // 16 days of February (480) and 10 of March (300) move to 11.9; February's new -480 is
            // netted with the 200 already declared, and the -280 left over goes to March.
            Assert.Contains("SET ValorRem = 320, ", batch);
            // The days fit the same netting as the amounts: February's 16 new days less its 10
            // reversed leave 6. March then keeps 30 - 10 - 6 = 14.
            Assert.Contains("DiasTrabalho = 14, SinalDias = '0', Natureza = 'R', TaxaEmpresa = 23.75, ValorContribEmpresa = 320 * 23.75 / 100 WHERE Chave = 10 AND MesMapa = '202103';", batch);
            // February's declared 200 and 10 days come back as a '-' line in March's map, with
            // reference month 202102.
            Assert.Contains(", 10, '-', 'R', 23.75, -200 * 23.75 / 100, '202103', '202102', ", batch);
            // The 16 February days at 30 a day (480) are declared again at the reduced rate, still
            // referenced to February.
            Assert.Contains(", 16, '0', 'R', 11.9, 480 * 11.9 / 100, '202103', '202102', ", batch);
            // The 10 March days (300) go to the reduced rate in their own month.
            Assert.Contains(", 10, '0', 'R', 11.9, 300 * 11.9 / 100, '202103', '202103', ", batch);
            Assert.Contains("AND M.Ano = 2021 AND M.Mesfiscal = 3 AND M.Funcionario = '001'", batch);
            Assert.Contains("MX.AlteradoVBA = 1", statements[1]);
        }

        [Fact]
        public void RemoveEncargosSegSocialIncExtraMovesAMonthsPLineWithDaysRoundedUpToHalfDays()
        {
            var engine = Engine("A");
            // A March P line of 22 days and 1000, to be relieved by a fraction rather than by
            // dates.
            engine.Databases["A"].Answer("MesMapa = '202103'", Table(Cadastro, new object[] { 10, "202103", 22.0, "P", 1000.0, 23.75, 237.5, "0", 11.0, 0.0 }));
            var incentivo = Incentivo(new DateTime(2021, 3, 1), new DateTime(2021, 3, 12), "P", 1000);
            incentivo.Fracao = 0.4M;
            incentivo.ValorFaltasOutrosMeses = 50;
            // IdLinha -1 marks a line without a movement of its own, so no MovimentosFuncionarios
            // update is expected.
            incentivo.IdLinha = -1;
            var parameters = new RemoveIsencoesIncExtraParameters { Movimentos = new[] { incentivo }, Ano = 2021, Mes = 3 };

            engine.RemoveEncargosSegSocialIncExtra(parameters, null, null);

            var batch = engine.Databases["A"].Statements[0];
            Assert.DoesNotContain("UPDATE MovimentosFuncionarios SET", batch);
            // 0.4 of 1000 plus 0.4 of the 50 of other months; 0.4 of 22 days is 8.8, taken as 9.
            Assert.Contains("SET ValorRem = 580, ", batch);
            // The P line keeps 22 - 9 = 13 days after the 9 rounded-up days move out.
            Assert.Contains("DiasTrabalho = 13, SinalDias = '0', Natureza = 'P', ", batch);
            // The 9 days and the 420 move to 11.9 in a new P line of March.
            Assert.Contains(", 9, '0', 'P', 11.9, 420 * 11.9 / 100, '202103', '202103', ", batch);
        }

        [Fact]
        public void RemoveEncargosSegSocialIncExtraAdvancesAShareAnEmployeeAndStopsWhenCancelled()
        {
            // B is set up too, so the later cancelled run can show that B is never reached.
            var engine = Engine("A", "B");
            // Three employees of company A, each with a March incentive of 1000.
            var movimentos = new[] { "001", "002", "003" }.Select(funcionario =>
            {
                var incentivo = Incentivo(new DateTime(2021, 3, 1), new DateTime(2021, 3, 12), "R", 1000);
                incentivo.Funcionario = funcionario;
                return incentivo;
            }).ToList();
            var parameters = new RemoveIsencoesIncExtraParameters { Movimentos = movimentos, Ano = 2021, Mes = 3 };
            var progress = new List<int>();

            engine.RemoveEncargosSegSocialIncExtra(parameters, Progress(progress), null);

            // A third for each employee, then the company's realignment.
            Assert.Equal(new[] { 33, 66, 100, 100 }, progress);
            // A fourth movement, for company B, is added before the cancelled run.
            movimentos.Add(Incentivo(new DateTime(2021, 3, 1), new DateTime(2021, 3, 12), "R", 1000));
            movimentos[3].Empresa = "B";
            Assert.Throws<OperationCanceledException>(() => engine.RemoveEncargosSegSocialIncExtra(parameters, null, new CancelEventArgs { Cancel = true }));
            Assert.Empty(engine.Databases["B"].Statements);
        }

        /// <summary>
        /// Column list of the rows read for the relief list; LinhaIsentar fills it in this order.
        /// </summary>
        private const string Isentar = "Funcionario,Nome,NumProc,IdLinha,CodMov,ValorIliquido,ValorSujeitoSegSocial,Natureza,PercentagemEmpresa,Chave,AnoReferencia,MesFiscalReferencia,TipoVenc,ValorSegSocialEntPatronal"
            + ",CalculoDiferidoActivo,Origem,TemDesconto,ValorDescontado,ValorPago,DuracaoTrabLayoff";

        /// <summary>
        /// Each row has a base of 1000 at 23.75% with 237.5 of charges. Only the employee, nature,
        /// reference month, discount flag, amount paid and worked lay-off days vary between rows.
        /// </summary>
        private static object[] LinhaIsentar(string funcionario, string natureza, short mesRef, bool temDesconto, double valorPago, double duracaoTrab)
        {
            return new object[] { funcionario, "Nome " + funcionario, 5, (short)2, "R1", 1000.0, 1000.0, natureza, 23.75, 10, (short)2021, mesRef, (short)1, 237.5, false, 1, temDesconto, 100.0, valorPago, duracaoTrab };
        }

        /// <summary>
        /// The remuneration code R'2 checks quoting in the CodMov filter; FiltroAusencas is left
        /// empty.
        /// </summary>
        private static GetLinhasIsentarParameters IsentarParameters(TipoOperacaoIsentar operacao, params string[] companies)
        {
            return new GetLinhasIsentarParameters { Companies = Companies(companies), Ano = 2021, Mes = 3, Operacao = operacao, Remuneracoes = new[] { "R1", "R'2" }, Ausencias = new[] { "LO" }, FiltroAusencas = new string[0] };
        }

        [Fact]
        public void GetLinhasIsentarKeepsProportionalLinesWithDiscount()
        {
            var engine = Engine("A");
            engine.Databases["A"].Answer("INTO #TMPIS", Table(Isentar,
                LinhaIsentar("001", "P", 2, true, 400.0, 11.8), LinhaIsentar("002", "R", 3, true, 1200.0, 0.0), LinhaIsentar("003", "R", 3, false, 0.0, 0.0)));
            string avisos;

            var linhas = engine.GetLinhasIsentar(IsentarParameters(TipoOperacaoIsentar.Proporcional, "A"), out avisos, null, null);

            // The proportional mode keeps only the discounted lines, so 003 drops out.
            Assert.Equal(new[] { "001", "002" }, linhas.Select(l => l.Funcionario));
            Assert.Equal(400, linhas[0].VencPropLayoff);
            // The 11.8 worked lay-off days are asserted as 12. The base less the 400 paid leaves
            // 600, and P becomes nature 6.
            Assert.Equal(12, linhas[0].DiasPropLayoff);
            Assert.Equal(600, linhas[0].ValorSujeitoNovo);
            Assert.Equal("6", linhas[0].Natureza);
            Assert.True(linhas[0].Selected);
            // Paid more than its base, capped at it; no worked lay-off days, so not selected.
            Assert.Equal(1000, linhas[1].VencPropLayoff);
            Assert.False(linhas[1].Selected);
            Assert.Equal(string.Empty, avisos);
            // A single query filters on the chosen absences and remuneration codes, with quotes
            // doubled.
            var query = engine.Databases["A"].Queries.Single();
            Assert.Contains("CBR.Ausencia IN ('LO')) ", query);
            Assert.Contains("SELECT * FROM #TMPIS WHERE CodMov IN ('R1','R''2')", query);
        }

        [Fact]
        public void GetLinhasIsentarKeepsExemptLinesWithoutDiscountAndWarnsOfFailedCompanies()
        {
            var engine = Engine("A");
            // 001 has a discount, and 003 has neither discount nor lay-off pay.
            engine.Databases["A"].Answer("INTO #TMPIS", Table(Isentar, LinhaIsentar("001", "R", 3, true, 400.0, 11.8), LinhaIsentar("003", "R", 3, false, 0.0, 0.0)));
            string avisos;

            // X comes first; its failure must not stop A from being read.
            var linhas = engine.GetLinhasIsentar(IsentarParameters(TipoOperacaoIsentar.Isentar, "X", "A"), out avisos, null, null);

            // The exemption mode keeps the undiscounted line instead, and selects it.
            Assert.Equal("003", linhas.Single().Funcionario);
            Assert.True(linhas[0].Selected);
            Assert.StartsWith("Ocorreu um erro ao ler os dados para a empresa X: ", avisos);
            // The exemption query reads only movements without an absence.
            Assert.Contains("AND M.Ausencia IS NULL", engine.Databases["A"].Queries.Single());
            // With Cancel already set, the reading stops with OperationCanceledException instead
            // of going on to X.
            Assert.Throws<OperationCanceledException>(() => engine.GetLinhasIsentar(IsentarParameters(TipoOperacaoIsentar.Isentar, "A", "X"), out avisos, null, new CancelEventArgs { Cancel = true }));
        }

        [Fact]
        public void GetLinhasIsentarMergesSubsidyLinesRepeatedByLayoffRecords()
        {
            var engine = Engine("A");
            const string columns = "Funcionario,Nome,NumProc,IdLinha,CodMov,ValorIliquido,DuracaoLayOff,PercentagemEmpresa,ValorSujeitoSegSocial,ValorSegSocialEntPatronal,TipoVenc,Natureza,AnoReferencia,MesFiscalReferencia,PercAus,Chave";
            // Employee 001 appears twice with the same NumProc and IdLinha and 5 and 7 lay-off
            // days. Rui has one line at PercAus 50 whose charge of 178 is about half the 356.25 of
            // the same base.
            engine.Databases["A"].Answer("DuracaoLayOff = DATEDIFF", Table(columns,
                new object[] { "001", "Ana", 5, (short)2, "R1", 1500.0, 5, 23.75, 1500.0, 356.25, (short)2, "F", (short)2021, (short)3, 100.0, 0 },
                new object[] { "001", "Ana", 5, (short)2, "R1", 1500.0, 7, 23.75, 1500.0, 356.25, (short)2, "F", (short)2021, (short)3, 100.0, 0 },
                new object[] { "002", "Rui", 6, (short)2, "R1", 1500.0, 10, 23.75, 1500.0, 178.0, (short)2, "F", (short)2021, (short)3, 50.0, 0 }));
            string avisos;

            var parameters = IsentarParameters(TipoOperacaoIsentar.ProporcionalSubsidios, "A");
            // The rows are of March, while the call is for April.
            parameters.Mes = 4;

            var linhas = engine.GetLinhasIsentar(parameters, out avisos, null, null);

            Assert.Equal(2, linhas.Count);
            // Ana's two records merge into 5 + 7 = 12 days, and 1500 * 12 / 30 = 600 of the pay is
            // assigned to them.
            Assert.Equal(12, linhas[0].DiasPropLayoff);
            Assert.Equal(600, linhas[0].VencPropLayoff);
            Assert.True(linhas[0].Selected);
            // Rui's 10 days at PercAus 50 fit the 5 expected; his line is reported in avisos and
            // left unselected.
            Assert.Equal(5, linhas[1].DiasPropLayoff);
            Assert.False(linhas[1].Selected);
            Assert.Contains("no funcionário 002 a remuneração R1 encontra-se com encargo já reduzido", avisos);
            // The rates are those in force in the processed month.
            Assert.Contains("DataAplicacao <= CONVERT(DATETIME, CAST(2021 * 10000 + 4 * 100 + 1 ", engine.Databases["A"].Queries.Single());
        }

        [Fact]
        public void GetLinhasIsentarIncExtraReducesTheRateOverTheLayoffShareWithPpaAdjustments()
        {
            var engine = Engine("A");
            const string columns = "Funcionario,Nome,Inicio,Fim,NumProc,IdLinha,CodMov,PercentagemEmpresa,Valor,ValorSujeitoSegSocial,ValorSegSocialEntPatronal,TipoVenc,Natureza,Origem,AnoReferencia,MesFiscalReferencia,FaltasOutrosMeses";
            var inicio = new DateTime(2021, 3, 1);
            var fim = new DateTime(2021, 3, 15);
            // Ana has a March R line and a February P adjustment with IdLinha -1; Rui's line has
            // no value.
            engine.Databases["A"].Answer("FaltasOutrosMeses", Table(columns,
                new object[] { "001", "Ana", inicio, fim, 5, (short)2, "R1", 23.75, 1000.0, 1000.0, 237.5, (short)1, "R", 1, 2021, 3, 12.5 },
                new object[] { "001", "Ana", inicio, fim, 5, -1, "R1", 23.75, -100.0, -80.0, -19.0, (short)1, "P", 1, 2021, 2, 0.0 },
                new object[] { "002", "Rui", inicio, fim, 6, (short)2, "R1", 23.75, 0.0, 0.0, 0.0, (short)1, "R", 1, 2021, 3, 0.0 }));
            // Percentagem 50 halves 23.75 to 11.875, asserted as 11.9.
            var parameters = new GetLinhasIsentarIncExtraParameters { Companies = Companies("A"), Ano = 2021, Mes = 3, Ausencias = new[] { "LO" }, Percentagem = 50, PPAAcertos = true };
            string avisos;

            var linhas = engine.GetLinhasIsentarIncExtra(parameters, out avisos, null, null);

            Assert.Equal(3, linhas.Count);
            // 1 to 15 March gives 15 days, a fraction of 15 / 30 = 0.5.
            Assert.Equal(15, linhas[0].Duracao);
            Assert.Equal(0.5M, linhas[0].Fracao);
            Assert.Equal(11.9M, linhas[0].PercEncargoReduz);
            // Half of the 1000 at 11.9% gives 59.5, and the other half at 23.75% gives 118.75, for
            // a total of 178.25.
            Assert.Equal(59.5M, linhas[0].ValorEncargoReduz);
            Assert.Equal(118.75M, linhas[0].ValorEncargoNormal);
            Assert.Equal(178.25M, linhas[0].NovoEncargoTotal);
            // FaltasOutrosMeses is carried through unchanged.
            Assert.Equal(12.5, linhas[0].ValorFaltasOutrosMeses);
            Assert.Equal(-1, linhas[1].IdLinha);
            Assert.Equal("6", linhas[1].Natureza);
            // The adjustment's base of -80 gives -80 * 0.5 * 11.9% = -4.76 plus -80 * 0.5 * 23.75%
            // = -9.5. Its nature P becomes 6.
            Assert.Equal(-14.26M, linhas[1].NovoEncargoTotal);
            Assert.True(linhas[1].Selected);
            // Rui's zero-value line is listed but not selected.
            Assert.False(linhas[2].Selected);
            var query = engine.Databases["A"].Queries.Single();
            Assert.Contains("SET @Ano = 2021; SET @Mes = 3; SET @SubMag = 0;", query);
            // With PPAAcertos on, the expected query contains a UNION ALL, which the adjustment
            // row fits.
            Assert.Contains("UNION ALL", query);
            Assert.Contains("FCB.Ausencia IN  ('LO')", query);
            Assert.Throws<OperationCanceledException>(() => engine.GetLinhasIsentarIncExtra(parameters, out avisos, null, new CancelEventArgs { Cancel = true }));
        }

        [Fact]
        public void AgrupaMovimentosDriMergesEachCompanyAndAgainAfterThePTo6Change()
        {
            var engine = Engine("A", "B");
            // A's P-to-6 update is given a count of 1, so a second merge is expected for A only.
            engine.Databases["A"].Count("SET Natureza = '6'", 1);
            var progress = new List<int>();

            engine.AgrupaMovimentosDri(Companies("A", "B"), 2021, 3, true, Progress(progress), null);

            var a = engine.Databases["A"].Statements;
            Assert.Equal(3, a.Count);
            // Merging a whole company has no employee filter.
            Assert.Contains("WHERE Ano = 2021 And MesMapa = '202103'", a[0]);
            Assert.DoesNotContain("AND Funcionario", a[0]);
            Assert.Contains("SET Natureza = '6'", a[1]);
            // After one P line changed to 6, A's merge runs again with the same text; B, without a
            // count, gets only two statements.
            Assert.Equal(a[0], a[2]);
            Assert.Equal(2, engine.Databases["B"].Statements.Count);
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void AgrupaMovimentosDriOfOneEmployeeNeedsItsCode()
        {
            var engine = Engine("A");

            // The overload for one employee quotes the code, so O'Neil becomes 'O''Neil' in each
            // statement.
            engine.AgrupaMovimentosDri(Company("A"), 2021, 3, false, "O'Neil");

            Assert.All(engine.Databases["A"].Statements, s => Assert.Contains("AND Funcionario = 'O''Neil'", s));
            // A blank employee code throws before any statement runs, so the count stays at the 2
            // of the first call.
            Assert.Throws<InvalidOperationException>(() => engine.AgrupaMovimentosDri(Company("A"), 2021, 3, false, " "));
            Assert.Equal(2, engine.Databases["A"].Statements.Count);
        }

        [Fact]
        public void GetLinhasGerarDRGivesOneLineOfTotalsPerCompany()
        {
            var engine = Engine("A");
            // One totals row for A. Its TotalNormal (347.5) and TotalReduzido (229) equal the
            // employee's 110 plus the normal 237.5 and the reduced 119.
            engine.Databases["A"].Answer("TotalReduzido = SUM", Table("Funcionario,EncargoReduzido,EncargoNormal,TotalReduzido,TotalNormal,TotalRem,LinhasReduzidas",
                new object[] { 110.0, 119.0, 237.5, 229.0, 347.5, 1000.0, 2 }));
            var parameters = new GetLinhasGerarDR { Companies = Companies("A", "X"), Ano = 2021, Mes = 3 };
            string avisos;

            var linha = engine.GetLinhasGerarDR(parameters, out avisos, null, null).Single();

            Assert.Equal("A", linha.Empresa);
            Assert.Equal(1000, linha.TotalRem);
            Assert.Equal(119, linha.EncargoReduzido);
            Assert.Equal(347.5, linha.TotalNormal);
            Assert.Equal(2, linha.NumLinhasReduzidas);
            // X's failure becomes a warning, and A's line is still returned.
            Assert.StartsWith("Ocorreu um erro ao ler os dados para a empresa X: ", avisos);
            Assert.Contains("CSS.Ano = 2021 AND CSS.MesMapa = '202103'", engine.Databases["A"].Queries.Single());
            Assert.Throws<OperationCanceledException>(() => engine.GetLinhasGerarDR(parameters, out avisos, null, new CancelEventArgs { Cancel = true }));
        }

        private static GerarDRParameters GerarDRParameters(bool commit, bool singleFile, string folderOrFileName)
        {
            // Two companies, each with 1000 of pay, 237.5 of normal charges and one reduced line.
            // The other totals are left at their defaults.
            var parameters = new GerarDRParameters
            {
                Movimentos = Companies("A", "B").Select(c => new LinhaGerarDR { Company = c, TotalRem = 1000, EncargoNormal = 237.5, NumLinhasReduzidas = 1 }).ToList(),
                Ano = 2021, Mes = 3, Commit = commit, ReporApenasRetoma = true
            };
            parameters.FileOptions.SingleFile = singleFile;
            parameters.FileOptions.FolderOrFileName = folderOrFileName;
            return parameters;
        }

        [Fact]
        public void GerarDRPreparesEachCompanyInATransactionAndWritesTheDeclaration()
        {
            var engine = Engine("A", "B");
            // GetTempFileName creates an empty file, so the appended lines are the only ones read
            // back.
            var file = Path.GetTempFileName();
            var progress = new List<int>();
            string avisos;

            engine.GerarDR(GerarDRParameters(true, true, file), Progress(progress), null, out avisos);

            foreach (var company in new[] { "A", "B" })
            {
                var statements = engine.Databases[company].Statements;
                // Each committed company runs the same seven preparing statements, in the order
                // checked here.
                Assert.Equal(7, statements.Count);
                Assert.Contains("SET CS.TaxaEmpresa = T.TaxaNormal", statements[0]);
                Assert.EndsWith(" AND Nome LIKE '®%'", statements[0]);
                Assert.Contains("ROUND((SELECT TOP 1 SSD.PercEmpresa", statements[1]);
                Assert.Contains("SET CSS.Nome = SUBSTRING(F.Nome, 0, 50)", statements[2]);
                Assert.Contains("HAVING COUNT(*) > 1", statements[4]);
                Assert.Contains("(30 - LM.Dias)", statements[6]);
            }
            // One line per company in the stub's format: company, year and month, pay, employee
            // charge, normal charge, reduced charge, the two totals, and the reduced-line count.
            // Invariant culture writes 237.5 with a point.
            Assert.Equal(new[] { "A;202103;1000;0;237.5;0;0;0;1", "B;202103;1000;0;237.5;0;0;0;1" }, File.ReadAllLines(file));
            // The progress goes up 50 for each of the two companies.
            Assert.Equal(new[] { 50, 100 }, progress);
            Assert.Equal(string.Empty, avisos);
            File.Delete(file);
        }

        [Fact]
        public void GerarDRAsATrialWritesTheDeclarationButKeepsNoChange()
        {
            var engine = Engine("A", "B");
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string avisos;

            // Commit false, with one file per company in the folder.
            engine.GerarDR(GerarDRParameters(false, false, folder), null, null, out avisos);

            // A trial leaves no recorded statement in either company, though the files are still
            // written.
            Assert.Empty(engine.Databases["A"].Statements);
            Assert.Empty(engine.Databases["B"].Statements);
            Assert.True(File.Exists(Path.Combine(folder, "DR_A_202103.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "DR_B_202103.txt")));
            // A blank file name with Commit throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => engine.GerarDR(GerarDRParameters(true, true, " "), null, null, out avisos));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LimpaNomeFuncionariosDRICopiesNamesBackInEveryCompanyAndGathersFailures()
        {
            var engine = Engine("A");

            // X fails, A still runs its statement, and the gathered failure is thrown at the end.
            var error = Assert.Throws<Exception>(() => engine.LimpaNomeFuncionariosDRI(Companies("X", "A"), 2021, 3, null, null));

            Assert.StartsWith("X - Erro ao efetuar nome do funcionário: ", error.Message);
            Assert.Contains("INNER JOIN Funcionarios F ON CSS.Funcionario = F.Codigo WHERE CSS.MesMapa = '202103'", engine.Databases["A"].Statements.Single());
        }
    }
}
