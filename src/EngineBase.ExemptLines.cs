/*
 * Builds the list of payroll lines that are candidates for a Social Security exemption or lay-off
 * proportioning. It picks one SQL template by operation, fills it per company and runs it. Each
 * row becomes a LinhaProcIsentar. In the subsidy mode, rows are merged per payroll line; in the
 * other modes, rows are kept or dropped by whether they carry an absence discount. Notes about
 * deselected lines and per-company read errors go into the avisos text, and progress and
 * cancellation are checked after every row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using DRAROTRO.HumanResources.SS2020.Entities;

namespace DRAROTRO.HumanResources.SS2020.Engines
{
    public abstract partial class EngineBase
    {
        /// <summary>
        /// Doubles each single quote and joins the items with "','", so the result fits inside the
        /// '...' of a template's IN list. For example, A and O'B give A','O''B, which becomes
        /// 'A','O''B'. A null item contributes an empty entry.
        /// </summary>
        private static string JoinSqlValues(IEnumerable<string> values)
        {
            return string.Join("','", values.Select(v => v?.Replace("'", "''")));
        }

        /// <summary>
        /// Fills one template per call and runs it against every company in turn, in enumeration
        /// order. Placeholders are {0} remuneration codes, {1} year, {2} month, {3} absence codes
        /// and {4} the subsidy grouping flag. The returned list keeps lines that end up deselected,
        /// and avisos carries the warnings.
        /// </summary>
        public virtual List<LinhaProcIsentar> GetLinhasIsentar(GetLinhasIsentarParameters parameters, out string avisos,
            ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            List<LinhaProcIsentar> lst = new List<LinhaProcIsentar>();
            string sql = null;


            // This query returns several rows for the same payroll line when several lay-off
            // records overlap it. Those rows are summed in the loop further down by matching
            // employee, reference month, code, process and line id.
            if (parameters.Operacao == TipoOperacaoIsentar.ProporcionalSubsidios)
            {
                // Each payroll line is repeated once for every lay-off record overlapping its
                // period. DuracaoLayOff counts the overlap inclusively, so days 5 to 14 give 10.
                // SSTX takes the most recent rate on or before the first day of the processed
                // month.
                sql = @"
SELECT M.Funcionario, F.Nome, M.NumProc, M.IdLinha, M.CodMov, ValorIliquido = M.Valor
, DuracaoLayOff = DATEDIFF(DAY, CASE WHEN FCB.DataInicial > P.DataInicio THEN FCB.DataInicial ELSE P.DataInicio END, CASE WHEN FCB.DataFinal < P.DataFim THEN FCB.DataFinal ELSE P.DataFim END) + 1
, PercentagemEmpresa = SSTX.PercEmpresa, PercentagemFuncionario = SSTX.PercFuncionario
, M.ValorSujeitoSegSocial, M.ValorSegSocialEntPatronal, M.TipoVenc
, Natureza = CASE WHEN {4} = 0 THEN REM.MagneticoSegSocialVencimento ELSE CASE M.TipoVenc WHEN 2 THEN 'F' WHEN 3 THEN 'N' ELSE REM.MagneticoSegSocialVencimento END END
, M.AnoReferencia, M.MesFiscalReferencia
, RegimeParcial = CASE WHEN (SELECT TOP 1 RD.RegimeDuracao FROM FuncHorarios FH INNER JOIN HorariosTrabalho H ON FH.Horario = H.Horario INNER JOIN RegimesDuracaoTrab RD ON H.RegimeDTrab = RD.RegimeDTrab  WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC) = 2 THEN 1 ELSE 0 END
, Ausencia = FCB.Ausencia
, PercAus = 100 * ISNULL((SELECT TOP 1 Tempo 
					FROM CadastroFaltas CF 
						INNER JOIN TiposAusenciaFaltas TAF ON CF.Falta = TAF.Falta
				   WHERE TAF.Ausencia = FCB.Ausencia AND CF.Data > (CASE WHEN FCB.DataInicial > P.DataInicio THEN FCB.DataInicial ELSE P.DataInicio END)
                        AND CF.Funcionario = M.Funcionario
				   ), 0)
, DataInicial = CASE WHEN FCB.DataInicial > P.DataInicio THEN FCB.DataInicial ELSE P.DataInicio END
, DataFinal = CASE WHEN FCB.DataFinal < P.DataFim THEN FCB.DataFinal ELSE P.DataFim END
, Chave = 0, M.CalculoDiferidoActivo, M.Origem
FROM MovimentosFuncionarios M
    INNER JOIN PeriodoDetalhado P ON P.Periodo = M.Periodo and P.Ano = M.AnoReferencia and P.NumPeriodo = M.PeriodoReferencia 
	INNER JOIN Funcionarios F ON M.Funcionario = F.Codigo
	INNER JOIN FuncComplementosBaixa FCB ON M.Funcionario = FCB.Funcionario AND NOT (FCB.DataFinal < P.DataInicio OR FCB.DataInicial > P.DataFim)
	INNER JOIN Remuneracoes REM ON REM.Remuneracao = M.CodMov
	INNER JOIN 
				(
					SELECT SegSocial, PercEmpresa, PercFuncionario, ROWNO = ROW_NUMBER() OVER (PARTITION BY SegSocial ORDER BY DataAplicacao DESC)
					FROM SegSocialDescontos 
					WHERE DataAplicacao <= CONVERT(DATETIME, CAST({1} * 10000 + {2} * 100 + 1 AS NVARCHAR(8)), 112)
				) SSTX ON SSTX.ROWNO = 1 AND M.SegSocial = SSTX.SegSocial
WHERE M.TipoTabela = 1 AND M.TipoVenc IN (2, 3)
AND M.Ano = {1} AND M.MesFiscal = {2}
AND FCB.Ausencia IN ('{3}') 
AND M.CodMov IN ('{0}') 
ORDER BY M.Funcionario, M.AnoReferencia, M.PeriodoReferencia";
            }
            else
            {
                // Other modes stage the rows in #TMPIS so Chave can be filled in a second pass. VD
                // sums per payroll line the absence discounts for the chosen absences. Each day
                // adds 1 - Tempo to the worked duration, and its discount scaled by the same share
                // to the paid value. For example, a discount of 20 at Tempo 0.5 is 40 per day
                // times 0.5, so 20. On 28 February, when the previous day's row exists with a
                // smaller Tempo, the day weight is 3 instead of 1. VD1 does this for the shift
                // subsidy code, using weekly hours / 5 as the unit for hourly rows.
                sql = @"
SET NOCOUNT ON;
EXEC STD_DropTempTable '#TMPIS'

SELECT M.Funcionario, F.Nome, M.NumProc, M.IdLinha, M.CodMov, M.ValorIliquido, M.Valor
	, TemDesconto       = CAST(CASE WHEN (CASE WHEN M.CodMov = P.CodSubsTurno THEN VD1.ValorDescontado ELSE VD.ValorDescontado END) IS NULL THEN 0 ELSE 1 END AS BIT)
	, ValorDescontado   = CASE WHEN M.CodMov = P.CodSubsTurno THEN VD1.ValorDescontado ELSE VD.ValorDescontado END
	, ValorPago         = CASE WHEN M.CodMov = P.CodSubsTurno THEN VD1.ValorTrabLayoff ELSE VD.ValorTrabLayoff END 
	, DuracaoLayOff     = CASE WHEN M.CodMov = P.CodSubsTurno THEN 0 ELSE VD.DuracaoLayOff END
	, DuracaoTrabLayoff = CASE WHEN M.CodMov = P.CodSubsTurno THEN 0 ELSE VD.DuracaoTrabLayoff END
	, M.SegSocial, PercentagemEmpresa = SSTX.PercEmpresa
	, PercentagemFuncionario = SSTX.PercFuncionario
	, M.ValorSujeitoSegSocial, M.ValorSegSocialEntPatronal
	, M.TipoVenc, Natureza = CASE WHEN {4} = 0 THEN R.MagneticoSegSocialVencimento ELSE CASE M.TipoVenc WHEN 2 THEN 'F' WHEN 3 THEN 'N' ELSE R.MagneticoSegSocialVencimento END END
	, R.LinhaIndividual
	, Chave = CASE WHEN R.LinhaIndividual = 1 AND ValorSujeitoSegSocial <> 0 THEN 
	        IsNull((SELECT TOP 1 C.Chave FROM CadastroSegSocial C 
			        WHERE C.Ano = M.Ano AND C.MesMapa = CAST(M.Ano * 100 + M.MesFiscal AS NVARCHAR(6)) 
			        AND M.Funcionario = C.Funcionario AND ROUND(C.ValorRem, 2) = ROUND(M.ValorSujeitoSegSocial, 2) 
			        AND C.DataRemuneracao = CAST(M.AnoReferencia * 100 + M.MesFiscalReferencia AS NVARCHAR(6))
			        AND C.Natureza = R.MagneticoSegSocialVencimento
					AND C.TaxaEmpresa = SSTX.PercEmpresa
	        ),0)
        ELSE 0 END
	, M.Ano, M.AnoReferencia, M.MesFiscal, M.MesFiscalReferencia, M.CalculoDiferido
    , M.Origem, M.CalculoDiferidoActivo

INTO #TMPIS

FROM	MovimentosFuncionarios M
	    INNER JOIN Funcionarios F ON M.Funcionario = F.Codigo
		INNER JOIN PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND M.AnoReferencia = PD.Ano AND M.MesFiscalReferencia = PD.MesFiscal 
		LEFT JOIN 
            (
                SELECT VD.Funcionario, VD.TipoVenc, VD.NumProc, VD.IdLinhaProc, VD.CodMov
					, ValorDescontado = SUM(VD.ValorDescontado)
					, DuracaoLayOff = SUM(cast(VD.Tempo as decimal(18,4)))
					, DuracaoTrabLayoff = SUM((CASE WHEN Month(VD.Data) = 2 AND Day(VD.Data) = 28 AND VD2.Data IS not null AND VD2.Tempo < VD.Tempo THEN 3 ELSE 1 END)-CAST(VD.Tempo as decimal(18,4)))
					, ValorTrabLayoff = SUM(VD.ValorDescontado / cast(VD.Tempo as decimal(18,4)) * ((CASE WHEN Month(VD.Data) = 2 AND Day(VD.Data) = 28 AND VD2.Data IS not null AND VD2.Tempo < VD.Tempo THEN 3 ELSE 1 END)-CAST(VD.Tempo as decimal(18,4)))) 
				FROM ValoresDescontadosFaltas VD
                LEFT JOIN ValoresDescontadosFaltas VD2 ON VD2.NumProc = VD.NumProc AND VD2.Falta = VD.Falta AND VD2.CodMov = VD.CodMov AND VD2.Data = DATEADD(day,-1,VD.data)
				WHERE VD.Tempo <> 0 AND VD.Falta IN (SELECT FALTA FROM TiposAusenciaFaltas WHERE Ausencia IN ('{3}'))
				GROUP BY VD.Funcionario, VD.TipoVenc, VD.NumProc, VD.IdLinhaProc, VD.CodMov
			) VD ON M.NumProc = VD.NumProc AND M.IdLinha = VD.IdLinhaProc
		LEFT JOIN 
            (
                SELECT VD1.Funcionario, VD1.TipoVenc, VD1.NumProc, VD1.IdLinhaProc, VD1.CodMov
					, ValorDescontado = SUM(VD1.ValorDescontado)
					, ValorTrabLayoff = SUM(VD1.ValorDescontado / cast(VD1.Tempo as decimal(18,4)) * ((CASE WHEN VD1.Horas = 1 THEN CASE WHEN ISNULL(F.NumHorasSemInstrumentos,0) = 1 THEN F.HorasSemana / 5 ELSE I.NumHoras / 5 END ELSE 1 END)-cast(VD1.Tempo as decimal(18,4)))) 
				FROM ValoresDescontadosFaltas VD
					 CROSS JOIN ParametrosRHP P
					 INNER JOIN ValoresDescontadosFaltas VD1 ON VD1.Data = VD.Data AND VD1.Falta = P.CodFaltaTurno AND VD.Funcionario = VD1.Funcionario AND VD.TipoVenc = VD1.TipoVenc AND VD.NumProc = VD1.NumProc
					 INNER JOIN Funcionarios F ON VD.Funcionario = F.Codigo 
					 INNER JOIN Instrumentos I ON F.Instrumento = I.Instrumento
				WHERE VD.Tempo <> 0 AND VD.Falta IN (SELECT FALTA FROM TiposAusenciaFaltas WHERE Ausencia IN ('{3}'))
				GROUP BY VD1.Funcionario, VD1.TipoVenc, VD1.NumProc, VD1.IdLinhaProc, VD1.CodMov
			) VD1 ON M.NumProc = VD1.NumProc AND M.IdLinha = VD1.IdLinhaProc

		INNER JOIN Remuneracoes R ON R.Remuneracao = M.CodMov
		INNER JOIN 
            (
			    SELECT SegSocial, PercEmpresa, PercFuncionario, ROWNO = ROW_NUMBER() OVER (PARTITION BY SegSocial ORDER BY DataAplicacao DESC)
			    FROM SegSocialDescontos 
			    WHERE DataAplicacao <= CONVERT(DATETIME, CAST({1} * 10000 + {2} * 100 + 1 AS NVARCHAR(8)), 112)
			) SSTX ON SSTX.ROWNO = 1 AND M.SegSocial = SSTX.SegSocial
        CROSS JOIN ParametrosRHP P

WHERE M.TipoTabela = 1 AND M.Ano = {1} AND M.MesFiscal = {2}";

                // Isentar keeps only lines with no absence attached whose code is not the
                // CodVencimento in ParametrosRHP.
                if (parameters.Operacao == TipoOperacaoIsentar.Isentar)
                    sql += @"
 AND M.Ausencia IS NULL AND M.CodMov NOT IN (SELECT CodVencimento FROM ParametrosRHP) ";

                // Proporcional keeps only remuneration codes configured in ComplementosBaixaRem
                // for one of the chosen absences.
                if (parameters.Operacao == TipoOperacaoIsentar.Proporcional)
                    sql += @"
 AND EXISTS(SELECT * FROM ComplementosBaixaRem CBR WHERE CBR.Remuneracao = M.CodMov AND CBR.Ausencia IN ('{3}')) ";

                // Requires the employee to have, in the same reference month, an Origem 11
                // movement for one of the filter absences. Unlike the other lists, these values
                // are inserted by interpolation before string.Format runs.
                if (parameters.FiltrarAusencias)
                {
                    sql += $@"
 AND EXISTS(SELECT * FROM MovimentosFuncionarios F WHERE F.Funcionario = M.Funcionario 
 AND F.AnoReferencia = M.AnoReferencia AND F.MesFiscalReferencia = M.MesFiscalReferencia AND F.Origem = 11 AND F.Ausencia IN ('{JoinSqlValues(parameters.FiltroAusencas)}') ) ";

                    // For Isentar, codes tied to the filter absences in ComplementosBaixaRem are
                    // excluded as well, so they are left to the proportional modes.
                    if (parameters.Operacao == TipoOperacaoIsentar.Isentar)
                        sql += $@"
 AND NOT EXISTS(SELECT * FROM ComplementosBaixaRem CBR WHERE CBR.Remuneracao = M.CodMov AND CBR.Ausencia IN ('{JoinSqlValues(parameters.FiltroAusencas)}'))";
                }

                // Appended to the WHERE of the SELECT INTO, so it limits the rows staged in #TMPIS
                // before any key lookup.
                if (parameters.MostrarApenasComValorSujeito)
                    sql += " AND M.ValorSujeitoSegSocial <> 0 ";

                // Rows still at Chave 0 take the first matching CadastroSegSocial key that no row
                // in #TMPIS already holds. The CodMov filter is applied only in the final SELECT,
                // so keys held by lines of other codes are excluded too.
                sql += @"
UPDATE M
SET Chave = IsNull((SELECT TOP 1 C.Chave FROM CadastroSegSocial C 
			    WHERE C.Ano = M.Ano AND C.MesMapa = CAST(M.Ano * 100 + M.MesFiscal AS NVARCHAR(6)) 
			    AND M.Funcionario = C.Funcionario
			    AND C.DataRemuneracao = CAST(M.AnoReferencia * 100 + M.MesFiscalReferencia AS NVARCHAR(6))
			    AND C.Natureza = M.Natureza
				AND C.TaxaEmpresa = M.PercentagemEmpresa
                AND C.Chave NOT IN (SELECT CHAVE FROM #TMPIS)
            ), 0)
FROM #TMPIS M
WHERE M.Chave = 0

SET NOCOUNT OFF;
SELECT * FROM #TMPIS WHERE CodMov IN ('{0}') ";

                // The result set is already produced by the preceding SELECT, so dropping the temp
                // table here ends the batch.
                sql += @"
EXEC STD_DropTempTable '#TMPIS'";
            }


            // Each company owns an equal share of the 0–100 progress range. With 4 companies,
            // pctInterval is 25.
            int contCompanies = parameters.Companies.Count();
            int currentCompany = 0;
            decimal pctInterval = 100 / (decimal)contCompanies;
            StringBuilder sb = new StringBuilder();

            foreach (Company company in parameters.Companies)
            {
                try
                {
                    // string.Format fills the same template for every company. With year 2020 and
                    // month 4, the rate date expression gives 20200401, which style 112 reads as
                    // yyyymmdd.
                    string query = string.Format(sql,
                        JoinSqlValues(parameters.Remuneracoes),
                        parameters.Ano,
                        parameters.Mes,
                        JoinSqlValues(parameters.Ausencias),
                        parameters.AgruparSubsidios ? 1 : 0);

                    // Any exception from here to the end of the row loop, other than cancellation,
                    // skips the rest of this company's rows. Rows already added from it stay in
                    // the list.
                    DataTable tbl = GetData(company.Codigo, query);
                    int totRows = tbl.Rows.Count;
                    int currentRow = 0;
                    foreach (DataRow row in tbl.Rows)
                    {
                        // The direct casts require the exact column types (int, short, double,
                        // string). A DBNull or a different numeric type throws
                        // InvalidCastException, which the catch below turns into a warning for the
                        // whole company.
                        LinhaProcIsentar l = new LinhaProcIsentar()
                        {
                            Selected = true,
                            Empresa = company.Codigo,
                            Funcionario = (string)row["Funcionario"],
                            Remuneracao = (string)row["CodMov"],
                            Nome = (string)row["Nome"],
                            NumProc = (int)row["NumProc"],
                            IdLinha = (short)row["IdLinha"],
                            ValorBruto = (double)row["ValorIliquido"],
                            ValorSujeito = (double)row["ValorSujeitoSegSocial"],
                            Natureza = Convert.ToString(row["Natureza"]),
                            PercEncargo = Math.Round(Convert.ToDecimal(row["PercentagemEmpresa"]), 3),
                            ChaveSS = (int)row["Chave"],
                            AnoRef = (short)row["AnoReferencia"],
                            MesRef = (short)row["MesFiscalReferencia"],
                            TipoVencimento = (short)row["TipoVenc"],
                            ValorEncargo = Convert.ToDouble(row["ValorSegSocialEntPatronal"])
                        };


                        if (parameters.Operacao == TipoOperacaoIsentar.ProporcionalSubsidios)
                        {
                            // The overlap is rounded up to the next half day: 10.2 days gives
                            // 20.4, then ceiling 21, then / 2 = 10.5. The value is then passed
                            // through FixDuracao with the reference year and month.
                            l.DiasPropLayoff = Extensions.FixDuracao(l.AnoRef, l.MesRef, Math.Round(Math.Ceiling(Math.Round(Convert.ToDouble(row["DuracaoLayOff"]), 3) * 2.0), MidpointRounding.AwayFromZero) / 2);
                            // PercAus is 100 times the matching absence Tempo, or 0 when none is
                            // found. So a Tempo of 0.5 halves the days, and no match gives 0 days.
                            l.DiasPropLayoff = l.DiasPropLayoff * Math.Round(Convert.ToDouble(row["PercAus"]), 2) / 100;
                            l.DiasPropLayoff = Math.Round(l.DiasPropLayoff, 2);
                            // The value is prorated on a 30-day month. A subject value of 600 over
                            // 10.5 days gives 600 / 30 * 10.5 = 210.
                            l.VencPropLayoff = ((l.ValorSujeito / 30.0) * l.DiasPropLayoff).Arredonda(2);
                            l.TemDesconto = l.DiasPropLayoff < 30;
                            // Compares the truncated expected employer charge with the charge
                            // already posted. A subject value of 1000 at 23.75% gives 237. If only
                            // 200 was posted, 237 > 200, so the line is deselected and a warning
                            // is recorded.
                            if (Math.Truncate((decimal)l.ValorSujeito * l.PercEncargo / 100.0M) > Math.Truncate((decimal)l.ValorEncargo))
                            {
                                l.Selected = false;
                                sb.AppendLine($"Na empresa {l.Empresa}, no funcionário {l.Funcionario} a remuneração {l.Remuneracao} encontra-se com encargo já reduzido no processamento e a linha não foi selecionada.");
                            }

                            // When MostrarApenasComValorSujeito is set, lines with zero or
                            // negative subject value are dropped entirely.
                            if (l.ValorSujeito > 0.0 || parameters.MostrarApenasComValorSujeito == false)
                            {
                                // An earlier row for the same payroll line means another
                                // overlapping lay-off record. Its days and value are added onto
                                // the first entry instead of creating a second one. The first
                                // entry's Selected flag is not changed by later rows.
                                LinhaProcIsentar linha = lst
                                    .FirstOrDefault(l1 => l1.Funcionario == l.Funcionario
                                            && l1.AnoRef == l.AnoRef && l1.MesRef == l.MesRef
                                            && l1.Remuneracao == l.Remuneracao
                                            && l1.IdLinha == l.IdLinha
                                            && l1.NumProc == l.NumProc);

                                if (linha == null)
                                {
                                    // When ValorSujeitoNovo is within 0.05 of zero, the line is
                                    // set to the full month: the whole subject value and 30 days.
                                    if (Math.Abs(l.ValorSujeitoNovo) < 0.05)
                                    {
                                        l.VencPropLayoff = l.ValorSujeito;
                                        l.DiasPropLayoff = 30;
                                    }

                                    lst.Add(l);
                                }
                                else
                                {
                                    linha.VencPropLayoff += l.VencPropLayoff;
                                    linha.DiasPropLayoff += l.DiasPropLayoff;

                                    if (Math.Abs(linha.ValorSujeitoNovo) < 0.05)
                                    {
                                        linha.VencPropLayoff = linha.ValorSujeito;
                                        linha.DiasPropLayoff = 30;
                                    }
                                }
                            }
                        }
                        else
                        {
                            bool calculoDif = Convert.ToBoolean(row["CalculoDiferidoActivo"]);
                            int origem = Convert.ToInt32(row["Origem"]);

                            // A "P" line whose reference month is before the processed month, with
                            // origin 1 or 2, is reported with natureza "6". For example, reference
                            // March 2020 processed in April 2020.
                            if (l.Natureza == "P" && new DateTime(l.AnoRef, l.MesRef, 1) < new DateTime(parameters.Ano, parameters.Mes, 1))
                            {
                                if (origem == 2 || origem == 1)
                                    l.Natureza = "6";
                            }

                            // TemDesconto comes from the SQL and is true only when a discount sum
                            // was found for this line.
                            if ((bool)row["TemDesconto"] == true)
                            {
                                l.ValorDescontado = Math.Round((double)row["ValorDescontado"], 2);
                                l.VencPropLayoff = Math.Round((double)row["ValorPago"], 2);

                                // The paid value is capped at the subject value, unless
                                // PPAPerAnteriores is set and deferred calculation is not active.
                                if ((!parameters.PPAPerAnteriores || calculoDif) && l.ValorSujeito < l.VencPropLayoff)
                                {
                                    l.VencPropLayoff = l.ValorSujeito;
                                }

                                // The same half-day rounding up as the subsidy mode, without
                                // FixDuracao or an absence percentage.
                                l.DiasPropLayoff = Math.Round(Math.Ceiling(Math.Round(Convert.ToDouble(row["DuracaoTrabLayoff"]), 3) * 2.0), MidpointRounding.AwayFromZero) / 2;
                                l.TemDesconto = true;

                                // A Proporcional line with no worked days still reaches the list,
                                // but starts unselected.
                                if (parameters.Operacao == TipoOperacaoIsentar.Proporcional && l.DiasPropLayoff == 0)
                                {
                                    l.Selected = false;
                                }
                            }

                            // Proporcional keeps only lines with a discount, and Isentar only
                            // lines without. Any other operation value adds nothing in this
                            // branch.
                            if (parameters.Operacao == TipoOperacaoIsentar.Proporcional && l.TemDesconto
                                || parameters.Operacao == TipoOperacaoIsentar.Isentar && !l.TemDesconto)
                            {
                                lst.Add(l);
                            }
                        }

                        currentRow++;

                        // Progress is the company's base plus its share by row. For company index
                        // 1 of 4, row 10 of 50 gives 25 + 25 / 50 * 10 = 30. An empty result never
                        // enters the loop, so totRows 0 is never divided by.
                        if (progress != null)
                            progress(this, new ProgressChangedEventArgs((int)((pctInterval * currentCompany) + (pctInterval / totRows * currentRow)), company.Codigo));

                        // Cancellation is checked only after each row. The exception passes the
                        // catch filter and leaves the method, so the partial list is not returned.
                        if (cancelArgs?.Cancel == true)
                            throw new OperationCanceledException();
                    }

                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // The error is recorded, and the loop moves on to the next company;
                    // cancellation ends the run.
                    sb.AppendLine($"Ocorreu um erro ao ler os dados para a empresa {company.Codigo}: {ex.Message}.");
                }

                // This is incremented after the catch, so a failed company still advances the
                // progress base.
                currentCompany++;
            }

            // avisos holds one line per deselected encargo line and per failed company, or an
            // empty string when there were none.
            avisos = sb.ToString();
            return lst;
        }
    }
}
