/*
 * Takes employee movements that get a reduced Social Security employer rate. For each company and
 * employee, it moves their subject amounts to the reduced rate in the CadastroSegSocial register
 * lines and rewrites the employer charges in MovimentosFuncionarios. ListaLinhasCadastro loads the
 * register lines for each employee, and LinhaCadastroSegSocial.MoveValorParaTaxaReduzida adjusts
 * them in memory. The lines are then tidied and turned into SQL, together with per-line UPDATEs
 * and a final total recalculation, and the whole batch goes out in one UpdateData call per
 * employee. EscapeSql doubles quotes in the text values placed inside SQL literals. Errors stop
 * the current company, are collected, and are thrown together once all companies have been tried.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using DRAROTRO.HumanResources.SS2020.Entities;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;

namespace DRAROTRO.HumanResources.SS2020.Engines
{
    public abstract partial class EngineBase
    {
        /// <summary>
        /// Movements are grouped by Empresa, then by Funcionario, then by reference year and month,
        /// then by Natureza. The first movement of each natureza group supplies the dates, fraction
        /// and both rates for the whole group. An employee's batch is sent only after all its
        /// groups are processed, so an exception before UpdateData sends nothing for that employee,
        /// while employees already sent stay written.
        /// </summary>
        public virtual void RemoveEncargosSegSocialIncExtra(RemoveIsencoesIncExtraParameters parameters
            , ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            // errors and countErrors collect one line per failed company and are only read after
            // the company loop ends.
            StringBuilder errors = new StringBuilder();
            int countErrors = 0;

            // Progress share per movement; acc grows by this share once per employee processed.
            double perc = 100.0 / parameters.Movimentos.Count();
            double acc = 0;
            // Register month key for the run: a four-digit year followed by a two-digit month, the
            // form that DataRemuneracao and MesMapa are compared in.
            string mesMapa = string.Format("{0:0000}{1:00}", parameters.Ano, parameters.Mes);
            // Previous month in the same form; for Mes 1, AddMonths goes back to December of the
            // year before.
            string mesMapaAnterior = new DateTime(parameters.Ano, parameters.Mes, 1).AddMonths(-1).ToString("yyyyMM");
            foreach (var empGrp in parameters.Movimentos.GroupBy(m => m.Empresa))
            {
                Company company = new Company() { Codigo = empGrp.Key };

                try
                {
                    foreach (var funcGrp in empGrp.GroupBy(m => m.Funcionario))
                    {
                        try
                        {
                            StringBuilder updates = new StringBuilder();

                            // Loads the employee's register lines stored under the run month;
                            // every later move, split and delete works on this one in-memory list.
                            List<LinhaCadastroSegSocial> linhasCad = ListaLinhasCadastro(company, funcGrp.Key, mesMapa);

                            // Tuple keys compare by value, so movements with the same AnoRef and
                            // MesRef share a group.
                            foreach (var grupoPorPeriodo in funcGrp.GroupBy(m => new Tuple<int, int>(m.AnoRef, m.MesRef)))
                            {
                                string mesMapaRef = string.Format("{0:0000}{1:00}", grupoPorPeriodo.Key.Item1, grupoPorPeriodo.Key.Item2);
                                foreach (var grupoPorNatureza in grupoPorPeriodo.GroupBy(m => m.Natureza))
                                {
                                    // A group from GroupBy is never empty, so FirstOrDefault
                                    // always returns a movement here.
                                    LinhaProcIsentarIncExtra primeiroProc = grupoPorNatureza.FirstOrDefault();

                                    var dtIni = primeiroProc.DataInicial;
                                    // Compares only the month number. If the period starts in its
                                    // own reference month, the whole amount stays in that month;
                                    // otherwise the else branch splits it between a start month
                                    // and a final month.
                                    if (dtIni.Month == primeiroProc.MesRef)
                                    {
                                        double fracaoValorTaxaReduz = 0;
                                        // Only natures P and 2 get a days figure; other natures
                                        // pass 0 days to the move.
                                        if (primeiroProc.Natureza == "P" || primeiroProc.Natureza == "2")
                                        {
                                            var cadSeg = linhasCad.FirstOrDefault(l => l.Natureza == grupoPorNatureza.Key && l.DataRemuneracao == mesMapaRef);
                                            if (cadSeg != null)
                                            {
                                                // Reduced-rate days are the first movement's
                                                // fraction of the register line's days, rounded up
                                                // to the next half day. Fraction 0.4 with 22 days
                                                // gives 8.8, doubled 17.6, ceiling 18, halved 9;
                                                // fraction 0.3 gives 6.6, 13.2, 14, 7.
                                                fracaoValorTaxaReduz = (double)primeiroProc.Fracao * cadSeg.DiasTrabalho;
                                                // Rounding to three places before the ceiling stops
                                                // tiny floating-point excess from pushing the result
                                                // up a whole half day.
                                                fracaoValorTaxaReduz = Math.Round(Math.Ceiling(Math.Round(fracaoValorTaxaReduz, 3) * 2),MidpointRounding.AwayFromZero) / 2;
                                            }
                                        }

                                        decimal valorAnt = 0;
                                        foreach (var movimento in grupoPorNatureza)
                                        {
                                            // Each movement adds its subject value times the
                                            // fraction, plus absences from other months scaled by
                                            // ValorSujeito/Valor and the same fraction. For
                                            // example, ValorSujeito 500, Valor 1000,
                                            // ValorFaltasOutrosMeses 100 and Fracao 0.5 add 250 +
                                            // 100*500/1000*0.5 = 275.
                                            valorAnt += movimento.ValorSujeito * movimento.Fracao + (decimal)movimento.ValorFaltasOutrosMeses * movimento.ValorSujeito / movimento.Valor * movimento.Fracao;
                                            // Only movements with a non-negative IdLinha get a
                                            // line-level UPDATE here; the split branch below
                                            // writes one for every movement.
                                            if (movimento.IdLinha >= 0)
                                            {
                                                // Invariant formatting keeps the decimal separator a
                                                // dot in the SQL text whatever the current culture.
                                                updates.AppendLine(string.Format(NumberFormatInfo.InvariantInfo, @"UPDATE MovimentosFuncionarios SET ValorSegSocialEntPatronal = {0} WHERE NumProc = {1} AND IdLinha = {2} AND CodMov = '{3}'", movimento.NovoEncargoTotal, movimento.NumProc, movimento.IdLinha, EscapeSql(movimento.Remuneracao)));
                                            }
                                        }

                                        // Moves the summed amount and the half-day count for the
                                        // reference month and nature from the current rate to the
                                        // reduced rate in linhasCad.
                                        LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhasCad, mesMapaRef, grupoPorNatureza.Key, primeiroProc.PercEncargoAtual, primeiroProc.PercEncargoReduz, (double)valorAnt, fracaoValorTaxaReduz, false);
                                    }
                                    else
                                    {
                                        // The start slice runs from DataInicial to the end of its
                                        // month. The final slice exists only when DataFinal falls
                                        // in another month, and runs from that month's first day
                                        // to DataFinal.
                                        SelectionRange intervaloMesIni = new SelectionRange(primeiroProc.DataInicial, primeiroProc.DataInicial.EndOfMonth());
                                        var mesFinal = primeiroProc.DataInicial.Month != primeiroProc.DataFinal.Month ? new SelectionRange(primeiroProc.DataFinal.FirstDayOfMonth(), primeiroProc.DataFinal) : null;
                                        int duracao30Ini = Extensions.DaDuracaoPeriodo30(intervaloMesIni.Start, intervaloMesIni.End);
                                        int duracao30Fim = mesFinal != null ? Extensions.DaDuracaoPeriodo30(mesFinal.Start, mesFinal.End) : 0;

                                        // Each slice's 30-day length becomes a share of a month:
                                        // 15 days gives 0.5, so a ValorSujeito of 200 adds 100 to
                                        // that slice. With no final slice the factor is 0 and
                                        // valorAntFim stays 0.
                                        decimal fator30Ini = duracao30Ini / 30M;
                                        decimal fator30Fim = duracao30Fim / 30M;

                                        decimal valorAntIni = 0, valorAntFim = 0;

                                        foreach (var movimento in grupoPorNatureza)
                                        {
                                            valorAntIni += movimento.ValorSujeito * fator30Ini;
                                            valorAntFim += movimento.ValorSujeito * fator30Fim;
                                            updates.AppendLine(string.Format(NumberFormatInfo.InvariantInfo, @"UPDATE MovimentosFuncionarios SET ValorSegSocialEntPatronal = {0} WHERE NumProc = {1} AND IdLinha = {2} AND CodMov = '{3}'", movimento.NovoEncargoTotal, movimento.NumProc, movimento.IdLinha, EscapeSql(movimento.Remuneracao)));
                                        }
                                        // Both slice totals are rounded to two decimal places
                                        // before being moved.
                                        valorAntIni = (decimal)Extensions.Arredonda((double)valorAntIni, 2);
                                        valorAntFim = (decimal)Extensions.Arredonda((double)valorAntFim, 2);

                                        // The start slice is booked in the month before the
                                        // reference period, with duracao30Ini as its days.
                                        string mesMapaIni = new DateTime(grupoPorPeriodo.Key.Item1, grupoPorPeriodo.Key.Item2, 1).AddMonths(-1).ToString("yyyyMM");
                                        LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhasCad, mesMapaIni, grupoPorNatureza.Key, primeiroProc.PercEncargoAtual, primeiroProc.PercEncargoReduz, (double)valorAntIni, duracao30Ini, false);

                                        // The final slice is booked in the reference month only
                                        // when it has an amount, which also skips it when there is
                                        // no final slice.
                                        if (valorAntFim != 0)
                                        {
                                            LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhasCad, mesMapaRef, grupoPorNatureza.Key, primeiroProc.PercEncargoAtual, primeiroProc.PercEncargoReduz, (double)valorAntFim, duracao30Fim, false);
                                        }
                                    }
                                }
                            }

                            // Selects lines added in memory for the previous month that carry a
                            // negative value. Where is lazy, so it is evaluated again at Any and
                            // in the foreach.
                            var linhasNovas = linhasCad.Where(l => l.State == DataRowState.Added && l.DataRemuneracao == mesMapaAnterior && l.ValorRem < 0);
                            if (linhasNovas.Any())
                            {
                                // The previous month's own register is read only when such lines
                                // exist.
                                var linhasCadMesAnterior = ListaLinhasCadastro(company, funcGrp.Key, mesMapaAnterior);
                                foreach (var linha in linhasNovas)
                                {
                                    var linhaAnt = linhasCadMesAnterior.FirstOrDefault(l => l.DataRemuneracao == mesMapaAnterior && l.Natureza == linha.Natureza && l.Taxa == linha.Taxa);
                                    // A negative line may not take more than the previous month
                                    // holds for the same nature and rate. A stored 100 and a new
                                    // line of -130 give -30, so the current-month line gets -30
                                    // and the new line becomes -100. If no current-month line
                                    // matches, nothing moves.
                                    double diferencaValor = (linhaAnt == null ? 0 : linhaAnt.ValorRem) + linha.ValorRem;
                                    double diferencaDias = (linhaAnt == null ? 0 : linhaAnt.DiasTrabalho) + linha.DiasTrabalho;
                                    if (diferencaValor < 0)
                                    {
                                        var dadosMes = linhasCad.FirstOrDefault(l => l.DataRemuneracao == mesMapa && l.Natureza == linha.Natureza && l.Taxa == linha.Taxa);
                                        if (dadosMes != null)
                                        {
                                            dadosMes.ValorRem += diferencaValor;
                                            linha.ValorRem -= diferencaValor;
                                        }
                                    }
                                    // Days follow the same rule as the value, using the signed day
                                    // counts.
                                    if (diferencaDias < 0)
                                    {
                                        var dadosMes = linhasCad.FirstOrDefault(l => l.DataRemuneracao == mesMapa && l.Natureza == linha.Natureza && l.Taxa == linha.Taxa);
                                        if (dadosMes != null)
                                        {
                                            dadosMes.DiasTrabalho += diferencaDias;
                                            linha.DiasTrabalho -= diferencaDias;
                                        }
                                    }
                                }
                            }


                            foreach (var item in linhasCad)
                            {
                                // Lines left with no value and no days are deleted, unless they
                                // belong to the run month with a nature other than P, or still
                                // carry an exempt meal-allowance value.
                                if (item.ValorRem == 0 && item.DiasTrabalho == 0)
                                {
                                    if ((item.DataRemuneracao != mesMapa || item.Natureza == "P") && item.ValorIsentoSubsAlim == 0)
                                        item.SetDeleted();
                                }
                                else if (item.DiasTrabalho == 0 && item.Natureza == "P")
                                {
                                    // P lines that still have a value but no days are changed to
                                    // nature 6.
                                    item.Natureza = "6";
                                }
                            }

                            // Appends the SQL that GetListUpdate builds from linhasCad for the run
                            // month, passing IsV10 through.
                            updates.AppendLine(LinhaCadastroSegSocial.GetListUpdate(linhasCad, mesMapa, parameters.IsV10));

                            // Recomputes the employee's total employer-charge row (TipoTabela 3,
                            // CodMov from the first CodSegSocial in ParametrosRHP) as the sum of
                            // ValorSegSocialEntPatronal over the TipoTabela below 3 rows with the
                            // same process, employee, TipoVenc and reference month. Deferred rows
                            // are matched on their reference year and month. It follows the
                            // line-level UPDATEs in the same batch so the sum reads their new
                            // values. Only totals that differ after rounding change, and with no
                            // matching rows the total becomes 0.
                            string query = string.Format(@"
UPDATE M
SET M.ValorSegSocialEntPatronal = Round(ISNULL(Encargos.Encargos,0),2),
	M.ValorIntroducaoEmpresa = Round(ISNULL(Encargos.Encargos,0),2)
FROM MovimentosFuncionarios M
LEFT JOIN (
	SELECT Ano = CASE WHEN MF.CalculoDiferidoActivo = 0 AND MF.CalculoDiferido = 0 THEN MF.Ano ELSE MF.AnoReferencia END
	      , Mes = CASE WHEN MF.CalculoDiferidoActivo = 0 AND MF.CalculoDiferido = 0 THEN MF.MesFiscal ELSE MF.MesFiscalReferencia END
		  , MF.NumProc, MF.Funcionario
		  , Encargos = SUM(ValorSegSocialEntPatronal)
          , MF.TipoVenc
	FROM MovimentosFuncionarios MF
	WHERE MF.TipoTabela < 3
	GROUP BY 
			CASE WHEN MF.CalculoDiferidoActivo = 0 AND MF.CalculoDiferido = 0 THEN MF.Ano ELSE MF.AnoReferencia END
	      , CASE WHEN MF.CalculoDiferidoActivo = 0 AND MF.CalculoDiferido = 0 THEN MF.MesFiscal ELSE MF.MesFiscalReferencia END,
			MF.NumProc, MF.Funcionario, MF.TipoVenc
) Encargos ON Encargos.Funcionario = M.Funcionario 
			AND Encargos.Ano = M.AnoReferencia
			AND Encargos.Mes = M.MesFiscalReferencia
			AND Encargos.NumProc = M.NumProc 
			AND Encargos.TipoVenc = M.TipoVenc
WHERE TipoTabela = 3 AND CodMov = (SELECT TOP 1 CodSegSocial FROM ParametrosRHP)
AND ROUND(IsNull(Encargos.Encargos,0),2) <> ROUND(M.ValorSegSocialEntPatronal,2)
AND M.Ano = {0} AND M.Mesfiscal = {1} AND M.Funcionario = '{2}'", parameters.Ano, parameters.Mes, EscapeSql(funcGrp.Key));
                            updates.AppendLine(query);

                            // One call per employee sends all the collected statements together.
                            UpdateData(company, updates.ToString());

                            // Progress advances once per employee and reports the company code as
                            // user state.
                            acc += perc;
                            progress?.Invoke(this, new ProgressChangedEventArgs((int)acc, company.Codigo));

                            // Cancellation is checked only after the employee's changes have been
                            // sent. The exception passes both catches below and ends the run, so
                            // the remaining companies are not processed.
                            if (cancelArgs != null && cancelArgs.Cancel)
                                throw new OperationCanceledException();
                        }
                        catch (Exception exc) when (!(exc is OperationCanceledException))
                        {
                            // The error is logged, then rethrown with the employee code prefixed.
                            // The company catch turns it into one error line and skips that
                            // company's remaining employees and FixEncargosCBL.
                            Trace.TraceError($"Erro ao remover encargos na empresa {company.Codigo} para o funcionário {funcGrp.Key}: {exc.Message}");
                            throw new Exception($"Funcionário {funcGrp.Key}: {exc.Message}.", exc);
                        }
                    }

                    // Runs for the company only after all its employees succeeded, sharing the
                    // same progress handler and cancellation arguments.
                    FixEncargosCBL(new List<Company>() { company }, parameters.Ano, parameters.Mes, progress, cancelArgs);

                    Trace.TraceInformation(string.Format("{0} - UpdateEncargosSS", company.Codigo));

                }
                catch (Exception exc) when (!(exc is OperationCanceledException))
                {
                    // A failed company is recorded and the loop continues with the next one.
                    errors.AppendLine($"{company.Codigo} - Erro ao efetuar correção: {exc.Message}.");
                    countErrors++;
                }
            }
            // Thrown only after every company was attempted, listing one line per failed company.
            if (countErrors > 0)
                throw new Exception("Não foi possivel atualizar em todas em empresas: " + errors.ToString());
        }

        /// <summary>
        /// Reads the employee's CadastroSegSocial rows stored under mesMapa and maps them to
        /// LinhaCadastroSegSocial objects, with TaxaEmpresa filling Taxa. DiasTrabalho is made
        /// negative when SinalDias is "-", so 3 days with sign "-" become -3.
        /// </summary>
        private List<LinhaCadastroSegSocial> ListaLinhasCadastro(Company company, string Funcionario, string mesMapa)
        {
            string queryCad =
@"SELECT Chave, DataRemuneracao, DiasTrabalho, Natureza, ValorRem, TaxaEmpresa, ValorContribEmpresa, SinalDias, TaxaFuncionario, ValorIsentoSubsAlim
FROM CadastroSegSocial
WHERE MesMapa = '{0}' AND Funcionario = '{1}'";

            // Both values are escaped because they are placed inside quoted literals.
            queryCad = string.Format(queryCad, EscapeSql(mesMapa), EscapeSql(Funcionario));

            var trSegSoc = GetData(company.Codigo, queryCad);
            List<LinhaCadastroSegSocial> linhasCad = new List<LinhaCadastroSegSocial>();
            foreach (DataRow item in trSegSoc.Rows)
            {
                linhasCad.Add(new LinhaCadastroSegSocial()
                {
                    Chave = (int)item["Chave"],
                    DataRemuneracao = Convert.ToString(item["DataRemuneracao"]),
                    ValorRem = Convert.ToDouble(item["ValorRem"]),
                    ValorIsentoSubsAlim = Convert.ToDouble(item["ValorIsentoSubsAlim"]),
                    Natureza = Convert.ToString(item["Natureza"]),
                    Taxa = Convert.ToDecimal(item["TaxaEmpresa"]),
                    DiasTrabalho = Convert.ToDouble(item["DiasTrabalho"]) * (Convert.ToString(item["SinalDias"]) == "-" ? -1 : 1),
                    TaxaFuncionario = Convert.ToDecimal(item["TaxaFuncionario"])
                });
            }

            return linhasCad;
        }

        /// <summary>
        /// Converts with the invariant culture, so numbers keep a dot as separator, and doubles
        /// single quotes so the result can sit inside a quoted SQL literal; a null value becomes an
        /// empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''");
        }
    }
}
