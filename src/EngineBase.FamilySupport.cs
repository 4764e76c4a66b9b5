/*
 * For each company, reads the absence-pay movements of one fiscal year and month and turns each
 * one into a Processamento tagged OrigemLinha.ApoioFamilia. One of two SQL texts is chosen and
 * then filled in per company with the database name, year, month, escaped absence codes and an
 * optional custom column. Each row's value is worked out as two thirds of a daily reference pay
 * times a duration in days, kept between a lower limit and three times RMMG per day. Part-time
 * rows also have their absence span widened over nearby weekends, and their duration is capped at
 * 30 per employee and reference period. Warnings are collected into the out string, and progress
 * is reported after each company, with cancellation checked right after.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using DRAROTRO.HumanResources.SS2020.Entities;

namespace DRAROTRO.HumanResources.SS2020.Engines {
	public abstract partial class EngineBase {

		/// <summary>
		/// Returns one Processamento per matching movement row, over all given companies and in the
		/// order the rows come back. Each row is fully calculated here, with a running explanation
		/// written into its Notas. The absence codes in ausencias are matched exactly against
		/// TiposAusencia. Problems that still let the run continue go into avisos. If
		/// cancelArgs.Cancel is set when a company has finished, an OperationCanceledException is
		/// thrown, and neither the list nor avisos is returned.
		/// </summary>
		public List<Processamento> GetProcAF2021(List<Company> companies, int Ano, int mes, bool monoparental, bool fixFev28, IEnumerable<string> ausencias, out string avisos, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) {
			// The chosen text is a format template with the slots {0} database, {1} year, {2}
			// month, {3} absence list and (in the second text only) {4}. It is formatted once for
			// each company in the loop below.
			string query = string.Empty;
			// On version 900 of the public product line, the reference pay is summed from the
			// base-salary and seniority codes in ParametrosRHP. Every other setup sums the codes
			// linked to the absence in ComplementosBaixaRem. Only the second query has the {4}
			// slot for the optional CDU column.
			if (ErpVersion == 900 && Line == Helpers.Enums.LinhaProdutos.lpPublic) {


				// TxSS is the employer's social-security amount as a percentage of the amount
				// subject to it, for example 237.5 / 1000 * 100 = 23.75, and it is 0 when nothing
				// is subject. RegimeParcial is 1 when the latest schedule starting on or before
				// the movement's end date has duration regime 2. HorasHorario falls back from that
				// schedule's total hours, to the employee's weekly hours or the instrument hours,
				// and then to 0.
				query = "SELECT M.Funcionario, F.Nome, M.Valor, Dias = ISNULL(X.Dias, 0.0), M.NumProc\r\n" +
"            , M.DomicilioFiscal\r\n" +
"            , TxSS = CASE WHEN ValorSujeitoSegSocial <> 0 THEN ValorSegSocialEntPatronal / ValorSujeitoSegSocial * 100 ELSE 0 END\r\n" +
"            , M.IdLinha, M.AnoReferencia, M.PeriodoReferencia\r\n" +
"            , RegimeParcial = CASE WHEN (SELECT TOP 1 RD.RegimeDuracao FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario INNER JOIN {0}..RegimesDuracaoTrab RD ON H.RegimeDTrab = RD.RegimeDTrab  WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC) = 2 THEN 1 ELSE 0 END\r\n" +
"            , HorasHorario = COALESCE((SELECT TOP 1 H.TotalHoras FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC), (CASE WHEN F.NumHorasSemInstrumentos = 1 THEN F.HorasSemana ELSE I.NumHoras END), 0.0)\r\n" +
"            , HorasIRT = I.NumHoras\r\n" +
"            , S.Situacao, S.Tipo, F.PertenceOrgaosSoc\r\n" +
"            , M.DataInicial, M.DataFinal, FaltaInicial = X.Ini, FaltaFinal = X.Fim, P.DiasProcessamentoFixo30\r\n" +
"            , M.Ausencia\r\n" +
"            , Vencimento = (SELECT SUM(M1.ValorIliquido)\r\n" +
"                    FROM\t{0}..MovimentosFuncionarios M1\r\n" +
"                    WHERE\tM1.TipoVenc = 1 AND M1.TipoTabela = 1 AND M1.CalculoDiferido = 0 AND M1.Ano = M1.AnoReferencia AND M1.MesFiscal = M1.MesFiscalReferencia AND M1.NumProc = M.NumProc\r\n" +
"                                        AND (M1.CodMov = R.CodVencimento OR M1.CodMov = R.CodDiuturnidade))\r\n" +
"            , DataAusIniEfetiva = (SELECT DataInicial FROM {0}..FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))\r\n" +
"            , DataAusFimEfetiva = (SELECT DataFinal FROM {0}..FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))\r\n" +
"            , M.CodMov\r\n" +
"            , PerInicial = P.DataInicio, PerFinal = P.DataFim\r\n" +
"\r\n" +
"            , RetribuicaoNormal = ISNULL(\r\n" +
"               (SELECT SUM(ValorIliquido)\r\n" +
"                FROM {0}..MovimentosFuncionarios M1\r\n" +
"                WHERE M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) AND M1.AnoReferencia = M.AnoReferencia AND M1.MesFiscalReferencia = M.MesFiscalReferencia \r\n" +
"                    AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1\r\n" +
"                            AND (M1.CodMov = R.CodVencimento OR M1.CodMov = R.CodDiuturnidade)\r\n" +
"               ), 0.0)\r\n" +
"\r\n" +
"            , RetribuicaoNormalDez2020 = ISNULL(\r\n" +
"               (SELECT SUM(ValorIliquido)\r\n" +
"                FROM {0}..MovimentosFuncionarios M1\r\n" +
"                WHERE M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) \r\n" +
"\t\t\t\t\tAND M1.AnoReferencia = CASE WHEN {1} <= 2021 AND {2} <= 11 THEN 2020 ELSE 2021 END\r\n" +
"\t\t\t\t\tAND M1.MesFiscalReferencia = CASE WHEN {1} <= 2021 AND {2} <= 11 THEN 12 ELSE 9 END\r\n" +
"                    AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1\r\n" +
"                            AND (M1.CodMov = R.CodVencimento OR M1.CodMov = R.CodDiuturnidade)\r\n" +
"\t\t\t), 0.0)\r\n" +
"\r\n" +
"FROM {0}..MovimentosFuncionarios M\r\n" +
"    CROSS JOIN {0}..ParametrosRHP R\r\n" +
"    INNER JOIN {0}..PeriodoDetalhado P ON P.Periodo = M.Periodo and P.Ano = M.AnoReferencia and P.NumPeriodo = M.PeriodoReferencia \r\n" +
"    INNER JOIN {0}..Funcionarios F ON M.Funcionario = F.Codigo\r\n" +
"    INNER JOIN {0}..Instrumentos I ON F.Instrumento = I.Instrumento\r\n" +
"    INNER JOIN {0}..Situacoes S ON F.Situacao = S.Situacao\r\n" +
"    INNER JOIN {0}..TiposAusencia A ON M.Ausencia = A.Ausencia AND M.CodMov = A.RemPagamento\r\n" +
"\r\n" +
"LEFT JOIN (\r\n" +
"        SELECT M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario\r\n" +
"            , Dias = COUNT(DISTINCT CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME))\r\n" +
"            , Ini = MIN((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))\r\n" +
"            , Fim = MAX((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))\r\n" +
"            FROM {0}..MovimentosFuncionarios M \r\n" +
"			   INNER JOIN {0}..TiposAusencia TA ON TA.RemPagamento = M.CodMov AND M.Ausencia = TA.Ausencia\r\n" +
"			   INNER JOIN {0}..TiposAusenciaFaltas TAF ON TAF.Ausencia = TA.Ausencia\r\n" +
"               INNER JOIN {0}..PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND PD.Ano = M.AnoReferencia AND PD.MesFiscal = M.MesFiscalReferencia\r\n" +
"		       INNER JOIN {0}..CadastroFaltas CF ON CF.JaProcessado = 1 AND CF.Falta = TAF.Falta AND M.Funcionario = CF.Funcionario\r\n" +
"                                        AND CF.AnoProcessado = M.Ano AND CF.NumPeriodoProcessado = M.NumPeriodoProcessado\r\n" +
"                                        AND ((M.CalculoDiferidoActivo = 1 AND CF.DATA BETWEEN PD.DataInicio AND PD.DataFim) OR M.CalculoDiferidoActivo = 0)\r\n" +
"										AND CF.DATA >= (CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME)) \r\n" +
"										AND CF.DATA < DATEADD(DAY, 1, (CAST(FLOOR(CAST(M.DataFinal AS FLOAT)) AS DATETIME)))\r\n" +
"										AND (DAY(CF.DATA) < 31 OR CF.ValorDescontado > 0)\r\n" +
"             WHERE M.Origem IN (7,11)\r\n" +
"           \r\n" +
"		    GROUP BY M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario\r\n" +
"		    ) X ON M.NumProc = X.NumProc AND M.IdLinha = X.IdLinha AND M.Funcionario = X.Funcionario\r\n" +
"\r\n" +
"WHERE M.Ano = {1} AND M.Origem IN (11,7) AND M.MesFiscal = {2} AND A.Ausencia IN ('{3}')\r\n" +
"\r\n" +
"ORDER BY M.Funcionario, M.AnoReferencia, M.PeriodoReferencia\r\n";
			} else {
				// Same columns as the first text, but the reference pay sums only codes linked to
				// the absence in ComplementosBaixaRem, and the instrument is joined through the
				// movement rather than the employee. The fault days in X are matched on CF.NumProc
				// instead of the processed year and period. RetribuicaoNormalDez2020 reads
				// December 2020 when the run is in 2021 or earlier and the month is 11 or less,
				// otherwise September 2021. For example, 2021/5 reads 2020/12, while 2021/12 and
				// 2022/3 read 2021/9.
				query = "SELECT M.Funcionario, F.Nome, M.Valor, Dias = ISNULL(X.Dias, 0.0), M.NumProc\r\n" +
"            , M.DomicilioFiscal\r\n" +
"            , TxSS = CASE WHEN ValorSujeitoSegSocial <> 0 THEN ValorSegSocialEntPatronal / ValorSujeitoSegSocial * 100 ELSE 0 END\r\n" +
"            , M.IdLinha, M.AnoReferencia, M.PeriodoReferencia\r\n" +
"            , RegimeParcial = CASE WHEN (SELECT TOP 1 RD.RegimeDuracao FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario INNER JOIN {0}..RegimesDuracaoTrab RD ON H.RegimeDTrab = RD.RegimeDTrab  WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC) = 2 THEN 1 ELSE 0 END\r\n" +
"            , HorasHorario = COALESCE((SELECT TOP 1 H.TotalHoras FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC), (CASE WHEN F.NumHorasSemInstrumentos = 1 THEN F.HorasSemana ELSE I.NumHoras END), 0.0)\r\n" +
"            , HorasIRT = I.NumHoras\r\n" +
"            , S.Situacao, S.Tipo, F.PertenceOrgaosSoc\r\n" +
"            , M.DataInicial, M.DataFinal, FaltaInicial = X.Ini, FaltaFinal = X.Fim, P.DiasProcessamentoFixo30\r\n" +
"            , M.Ausencia\r\n" +
"            , Vencimento = (SELECT SUM(M1.ValorIliquido)\r\n" +
"                    FROM\t{0}..MovimentosFuncionarios M1\r\n" +
"					           INNER JOIN {0}..ComplementosBaixaRem C ON M1.CodMov = C.Remuneracao AND C.Ausencia = M.Ausencia\r\n" +
"                    WHERE\tM1.TipoVenc = 1 AND M1.TipoTabela = 1 AND M1.CalculoDiferido = 0 AND M1.Ano = M1.AnoReferencia AND M1.MesFiscal = M1.MesFiscalReferencia AND M1.NumProc = M.NumProc)\r\n" +
"            , DataAusIniEfetiva = (SELECT DataInicial FROM {0}..FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))\r\n" +
"            , DataAusFimEfetiva = (SELECT DataFinal FROM {0}..FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))\r\n" +
"            , M.CodMov\r\n" +
"            , PerInicial = P.DataInicio, PerFinal = P.DataFim\r\n" +
"\r\n" +
"            , RetribuicaoNormal = ISNULL(\r\n" +
"               (SELECT SUM(ValorIliquido)\r\n" +
"                FROM {0}..MovimentosFuncionarios M1\r\n" +
"                        INNER JOIN {0}..ComplementosBaixaRem CBR ON M1.CodMov = CBR.Remuneracao AND CBR.Ausencia = M.Ausencia\r\n" +
"                WHERE M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) AND M1.AnoReferencia = M.AnoReferencia AND M1.MesFiscalReferencia = M.MesFiscalReferencia \r\n" +
"                    AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1\r\n" +
"               ), 0.0)\r\n" +
"\r\n" +
"            , RetribuicaoNormalDez2020 = ISNULL(\r\n" +
"               (SELECT SUM(ValorIliquido)\r\n" +
"                FROM {0}..MovimentosFuncionarios M1\r\n" +
"                        INNER JOIN {0}..ComplementosBaixaRem CBR ON M1.CodMov = CBR.Remuneracao AND CBR.Ausencia = M.Ausencia\r\n" +
"                WHERE M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) \r\n" +
"\t\t\t\t\tAND M1.AnoReferencia = CASE WHEN {1} <= 2021 AND {2} <= 11 THEN 2020 ELSE 2021 END\r\n" +
"\t\t\t\t\tAND M1.MesFiscalReferencia = CASE WHEN {1} <= 2021 AND {2} <= 11 THEN 12 ELSE 9 END\r\n" +
"                    AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1\r\n" +
"\t\t\t), 0.0)\r\n" +
"{4}" +
"\r\n" +
"FROM {0}..MovimentosFuncionarios M\r\n" +
"    CROSS JOIN {0}..ParametrosRHP R\r\n" +
"    INNER JOIN {0}..PeriodoDetalhado P ON P.Periodo = M.Periodo and P.Ano = M.AnoReferencia and P.NumPeriodo = M.PeriodoReferencia \r\n" +
"    INNER JOIN {0}..Funcionarios F ON M.Funcionario = F.Codigo\r\n" +
"    INNER JOIN {0}..Instrumentos I ON M.Instrumento = I.Instrumento\r\n" +
"    INNER JOIN {0}..Situacoes S ON F.Situacao = S.Situacao\r\n" +
"    INNER JOIN {0}..TiposAusencia A ON M.Ausencia = A.Ausencia AND M.CodMov = A.RemPagamento\r\n" +
"\r\n" +
"LEFT JOIN (\r\n" +
"        SELECT M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario\r\n" +
"            , Dias = COUNT(DISTINCT CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME))\r\n" +
"            , Ini = MIN((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))\r\n" +
"            , Fim = MAX((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))\r\n" +
"            FROM {0}..MovimentosFuncionarios M \r\n" +
"			   INNER JOIN {0}..TiposAusencia TA ON TA.RemPagamento = M.CodMov AND M.Ausencia = TA.Ausencia\r\n" +
"			   INNER JOIN {0}..TiposAusenciaFaltas TAF ON TAF.Ausencia = TA.Ausencia\r\n" +
"               INNER JOIN {0}..PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND PD.Ano = M.AnoReferencia AND PD.MesFiscal = M.MesFiscalReferencia\r\n" +
"		       INNER JOIN {0}..CadastroFaltas CF ON CF.JaProcessado = 1 AND CF.Falta = TAF.Falta AND M.Funcionario = CF.Funcionario\r\n" +
"                                        AND CF.NumProc = M.NumProc AND ((M.CalculoDiferidoActivo = 1 AND CF.DATA BETWEEN PD.DataInicio AND PD.DataFim) OR M.CalculoDiferidoActivo = 0)\r\n" +
"										AND CF.DATA >= (CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME)) \r\n" +
"										AND CF.DATA < DATEADD(DAY, 1, (CAST(FLOOR(CAST(M.DataFinal AS FLOAT)) AS DATETIME)))\r\n" +
"										AND (DAY(CF.DATA) < 31 OR CF.ValorDescontado > 0)\r\n" +
"             WHERE M.Origem IN (7,11)\r\n" +
"           \r\n" +
"		    GROUP BY M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario\r\n" +
"		    ) X ON M.NumProc = X.NumProc AND M.IdLinha = X.IdLinha AND M.Funcionario = X.Funcionario\r\n" +
"\r\n" +
"WHERE M.Ano = {1} AND M.Origem IN (11,7) AND M.MesFiscal = {2} AND A.Ausencia IN ('{3}')\r\n" +
"\r\n" +
"ORDER BY M.Funcionario, M.AnoReferencia, M.PeriodoReferencia\r\n";
			}

			// Collects the results of every company. The warnings builder is likewise shared
			// across companies.
			var procs = new List<Processamento>();
			// Holds the object just added, so the lines after the Add can keep adjusting the same
			// instance that is already in procs.
			Processamento proc = null;
			int companiesDone = 0;
			StringBuilder avisosSB = new StringBuilder();
			// Each company is queried in its own database through comp.Codigo and comp.DBName.
			foreach (var comp in companies) {

				// Running total of part-time durations for an employee, reference year and
				// reference period. It resets for each company and is compared only with the row
				// just before, so it relies on the query's ORDER BY by employee and reference year
				// and period.
				var currFuncAndYear = new Tuple<string, int, int, double>("", 0, 0, 0.0);

				// Stays empty unless the custom field exists, and then fills slot {4}. The first
				// text has no {4}, so string.Format ignores the extra argument there.
				string cduCol = string.Empty;
				bool hasCDU_RN122020 = false;
				// The custom field is only looked up for the setup that uses the second SQL text,
				// since only that text can carry the extra column.
				if (ErpVersion != 900 || Line != Helpers.Enums.LinhaProdutos.lpPublic) {
					// Probes the variable-fields catalogue. Adding F.CDU_RN122020 without this
					// check would make the query fail on databases where the column does not
					// exist.
					var campoCDU_RN122020 = GetData(comp.Codigo, "SELECT TOP 1 1 FROM StdCamposVar WHERE Tabela = 'Funcionarios' AND Campo = 'CDU_RN122020'");
					if (campoCDU_RN122020.Rows.Count == 1) {
						hasCDU_RN122020 = true;
						cduCol = ", CDU_RN122020 = ISNULL(F.CDU_RN122020, 0) ";
					}
				}

				// Each absence code has its single quotes doubled and null becomes empty, then the
				// codes are joined to sit inside IN ('{3}'). For example, ["A1", "B'2"] gives IN
				// ('A1','B''2').
				string query2 = string.Format(query, comp.DBName, Ano, mes, String.Join("','", ausencias.Select(aus => (aus ?? string.Empty).Replace("'", "''"))), cduCol);

				foreach (DataRow row in GetData(comp.Codigo, query2).Rows) {
					// RMMG is looked up by the row's reference year and fiscal domicile, then
					// divided by the fixed processing days to give the daily RMMG.
					double rmmg = DaRmmg(Convert.ToInt32(row["AnoReferencia"]), Convert.ToInt32(row["DomicilioFiscal"]));
					procs.Add(proc = new Processamento() {
						Empresa = comp.Codigo,
						Funcionario = Convert.ToString(row["Funcionario"]),
						Nome = Convert.ToString(row["Nome"]),
						ValorAtual = Convert.ToDouble(row["Valor"]),
						NumProc = Convert.ToInt32(row["NumProc"]),
						TxSS = Math.Round(Convert.ToDouble(row["TxSS"]), 3),
						IdLinha = Convert.ToInt32(row["IdLinha"]),
						AnoRef = Convert.ToInt32(row["AnoReferencia"]),
						PeriodoRef = Convert.ToInt32(row["PeriodoReferencia"]),
						Parcial = Convert.ToInt32(row["RegimeParcial"]) == 1,
						Situacao = Convert.ToString(row["Situacao"]),
						TipoSituacao = Convert.ToInt32(row["Tipo"]),
						MOE = Convert.ToBoolean(row["PertenceOrgaosSoc"]),
						DiasProc30 = Convert.ToInt32(row["DiasProcessamentoFixo30"]),
						RMMG = rmmg,
						RMMGDia = rmmg / Convert.ToDouble(row["DiasProcessamentoFixo30"]),
						Duracao = Convert.ToDouble(row["Dias"]),
						Remuneracao = Convert.ToString(row["CodMov"]),
						RetribNormal = Convert.ToDouble(row["RetribuicaoNormal"]),
						RetribNormalDezAnoAnt = Convert.ToDouble(row["RetribuicaoNormalDez2020"]),
						OrigemLinha = OrigemLinha.ApoioFamilia
					});

					// When the query found no reference pay for the earlier month, the employee's
					// custom field value is used instead, where that field exists.
					if (hasCDU_RN122020 && proc.RetribNormalDezAnoAnt == 0) {
						proc.RetribNormalDezAnoAnt = Convert.ToDouble(row["CDU_RN122020"]);
					}
					var horasHorario = Convert.ToDouble(row["HorasHorario"]);
					var horasIRT = Convert.ToDouble(row["HorasIRT"]);
					// Duration starts as the count of distinct processed fault days from X, with
					// day 31 left out unless something was deducted that day. It is then passed
					// through FixDuracao for the reference year and period.
					proc.Duracao = Extensions.FixDuracao(proc.AnoRef, proc.PeriodoRef, proc.Duracao);
					// Part-time rows take their duration from the calendar span of the faults
					// rather than the count of fault days, and go through the 30-day running cap.
					if (proc.Parcial) {
						proc.Notas += string.Format("RMMG por dia = {0:N2} / {1} dias proc. fixo\n", proc.RMMG, proc.DiasProc30);
						bool valida = true;
						// Both the first and last fault dates are needed to rebuild the span.
						// Convert.ToString on DBNull gives an empty string, so the whitespace
						// checks also catch nulls.
						if (DBNull.Value.Equals(row["FaltaInicial"]) || DBNull.Value.Equals(row["FaltaFinal"]) || string.IsNullOrWhiteSpace(Convert.ToString(row["FaltaInicial"])) || string.IsNullOrWhiteSpace(Convert.ToString(row["FaltaFinal"]))) {
							avisosSB.AppendLine(string.Format("Não foi possivel determinar as faltas associadas à ausência do funcionário {0} na empresa {1}.", proc.Funcionario, comp.Codigo));
							valida = false;
						}
						// The effective absence range found in FuncComplementosBaixa limits how
						// far the weekend extension may reach.
						if (DBNull.Value.Equals(row["DataAusIniEfetiva"]) || DBNull.Value.Equals(row["DataAusFimEfetiva"]) || string.IsNullOrWhiteSpace(Convert.ToString(row["DataAusIniEfetiva"])) || string.IsNullOrWhiteSpace(Convert.ToString(row["DataAusFimEfetiva"]))) {
							avisosSB.AppendLine(string.Format("Não foi possivel determinar a ausência total para o funcionário {0} na empresa {1}.", proc.Funcionario, comp.Codigo));
							valida = false;
						}
						// When either check fails, the row keeps its day-count duration, and the
						// warning explains why.
						if (valida) {
							var ini = Convert.ToDateTime(row["FaltaInicial"]).Date;
							var fim = Convert.ToDateTime(row["FaltaFinal"]).Date;
							var initAusenciaEf = !DBNull.Value.Equals(row["DataAusIniEfetiva"]) ? Convert.ToDateTime(row["DataAusIniEfetiva"]).Date : new DateTime();
							var finalAusenciaEf = !DBNull.Value.Equals(row["DataAusFimEfetiva"]) ? Convert.ToDateTime(row["DataAusFimEfetiva"]).Date : new DateTime();

							// The span grows back over the weekend only while each added day stays
							// inside both the effective absence and the period. For example,
							// faults from Monday 2021-03-08 to Friday 2021-03-19, with the absence
							// running 2021-03-01 to 2021-03-25 and the period 2021-03-01 to
							// 2021-03-31, become Saturday 03-06 to Sunday 03-21.
							if (ini.DayOfWeek == DayOfWeek.Monday) {
								var domingo = ini.AddDays(-1).Date;
								// Saturday is only tried after Sunday is accepted, so the range is
								// never left with a gap.
								if (domingo >= initAusenciaEf && domingo >= Convert.ToDateTime(row["PerInicial"]).Date) {
									ini = domingo;
									var sabado = domingo.Date.AddDays(-1);
									if (sabado >= initAusenciaEf && sabado >= Convert.ToDateTime(row["PerInicial"]).Date) {
										ini = sabado;
									}
								}
							}

							// Works the same way forwards: Saturday first, then Sunday, each
							// bounded by the period end and the effective absence end.
							if (fim.DayOfWeek == DayOfWeek.Friday) {
								var sabado = fim.Date.AddDays(1);
								if (sabado <= Convert.ToDateTime(row["PerFinal"]).Date && sabado <= finalAusenciaEf.Date) {
									fim = sabado;
									var domingo = sabado.AddDays(1);
									if (domingo <= Convert.ToDateTime(row["PerFinal"]).Date && domingo <= finalAusenciaEf.Date) {
										fim = domingo;
									}
								}
							}

							// Inclusive day count, capped at 30 before FixDuracao. In the example
							// above, 21 - 6 + 1 = 16 days.
							proc.Duracao = Extensions.FixDuracao(proc.AnoRef, proc.PeriodoRef, Math.Min(30, (fim - ini).Duration().Days + 1));

						}

						// Calcular a duração final, no caso de ausências no ano anterior com continuação no agora
						if (currFuncAndYear.Item1 != proc.Funcionario || (currFuncAndYear.Item2 != proc.AnoRef || currFuncAndYear.Item3 != proc.PeriodoRef)) {
							currFuncAndYear = new Tuple<string, int, int, double>(proc.Funcionario, proc.AnoRef, proc.PeriodoRef, proc.Duracao);
						} else { // no caso do funcionário, do ano e do período de referência serem os da linha anterior; o acumulado fica no máximo em 30
							// For example, two rows of 20 and 15 days for the same employee and
							// period: the total reaches 35, so the second row is reduced by 5 to
							// 10, and the total is held at 30.
							currFuncAndYear = new Tuple<string, int, int, double>(currFuncAndYear.Item1, currFuncAndYear.Item2, currFuncAndYear.Item3, currFuncAndYear.Item4 + proc.Duracao);
							if (currFuncAndYear.Item4 > 30) {
								proc.Duracao -= (currFuncAndYear.Item4 - 30.0);
								currFuncAndYear = new Tuple<string, int, int, double>(currFuncAndYear.Item1, currFuncAndYear.Item2, currFuncAndYear.Item3, 30.0);
							}
						}

						// Determinar os totais de RMMG e valor por dia
						if (proc.RetribNormalDezAnoAnt == 0) {
							proc.ValorParcial30 = proc.RMMG / proc.DiasProc30 * proc.Duracao;
							proc.Notas += "AVISO IMPORTANTE: Foi considerada a RMMG atual por não ser possível determinar o valor de dezembro de 2020.\n";
							proc.RetribNormalDia = proc.RMMG / proc.DiasProc30;
						} else {
							proc.ValorParcial30 = proc.RetribNormalDezAnoAnt / proc.DiasProc30 * proc.Duracao;
							proc.RetribNormalDia = proc.RetribNormalDezAnoAnt / proc.DiasProc30;
						}
						proc.Notas += string.Format("Retribuição por dia considerada = {0:C2}\n", proc.RetribNormalDia);
						// Calculo do novo valor
						proc.NovoValor = proc.RetribNormalDia * proc.Duracao * 2 / 3.0;
						// The lower limit is the smaller of the daily reference pay and the daily
						// RMMG, times duration. For example, with RMMG 665 over 30 days (22.17 per
						// day) and 30 per day of reference pay over 10 days, the lower limit is
						// 221.67.
						if (proc.RetribNormalDia < proc.RMMGDia) {
							proc.LimMin = proc.RetribNormalDia * proc.Duracao;
							proc.Notas += string.Format("O limite minímo considerado é o da retribuíção de referência por ser inferior ao RMMG = retrib. referência por dia * duração = {0:C2} * {1:N2} = {2:C2}\n", proc.RetribNormalDia, proc.Duracao, proc.LimMin);
						} else {
							proc.LimMin = proc.RMMGDia * proc.Duracao;
							proc.Notas += string.Format("O limite minímo considerado é o RMMG por dia * duração = {0:C2} * {1:N2} = {2:C2}\n", proc.RMMGDia, proc.Duracao, proc.LimMin);
						}
						// The upper limit is three times the daily RMMG times duration, which is
						// 665.00 in the same example.
						proc.LimMax = (proc.Duracao * proc.RMMGDia * 3.0).Arredonda(2);
						proc.Notas += "Limite máximo = 3x RMMG.\n";
						// Two thirds of reference pay, rounded to cents. In the example that is 30
						// * 10 * 2 / 3 = 200.00, which is below 221.67, so the lower limit is
						// used.
						proc.NovoValor = (proc.RetribNormalDia * proc.Duracao * 2 / 3.0).Arredonda(2);
						proc.Notas += string.Format("2/3 do valor referência = retribuíção por dia * duração * 2 / 3 = {0:C2} * {1:N2} * 2 / 3 = {2}\n", proc.RetribNormalDia, proc.Duracao, proc.NovoValor);
						// The lower limit is tested first, so when both limits could apply the
						// lower one wins.
						if (proc.NovoValor < proc.LimMin) {
							proc.Notas += "Como valor é inferior ao RMMG o valor será o valor minimo.\n";
							proc.NovoValor = proc.LimMin;
						} else if (proc.NovoValor > proc.LimMax) {
							proc.Notas += "Como valor é superior a 3xRMMG o valor será o valor máximo.\n";
							proc.NovoValor = proc.LimMax;
						}

						// For reference months from February 2021 onwards, the value is raised to
						// the full reference pay for the duration, but never above the upper
						// limit. The gap is recorded separately. In the example, max = min(665.00,
						// 300.00) = 300.00, so 78.33 is added and NovoValor becomes 300.00.
						if (monoparental && new DateTime(proc.AnoRef, proc.PeriodoRef, 1) >= new DateTime(2021, 2, 1)) {
							var valorExpectAbove3xRMMG = (proc.RetribNormalDia * proc.Duracao).Arredonda(2);
							var max = Math.Min(proc.LimMax, valorExpectAbove3xRMMG);
							if (proc.NovoValor < max) {
								proc.CompensacaoRetribAdicional = (max - proc.NovoValor);
								proc.Notas += string.Format("À compensação de {0:C2}, foi adicionada a compensação adicional de {1:C2} para cumprir a retribuição normal com limite de 3xRMMG.\n", proc.NovoValor, proc.CompensacaoRetribAdicional);
								proc.NovoValor = max;
							}
						}

					} else {

						// Caso seja necessública fazer uma correcção aquando dos casos de 366 dias para fev de 29 dias, aplica-se aqui, seja mensalidade ordinária ou compensaçãoo.
						if (fixFev28) {
							// FixDuracaoFev receives the raw fault dates, which may be DBNull. Any
							// text it returns is added to the notes.
							string nota;
							proc.Duracao = Extensions.FixDuracaoFev(row["FaltaInicial"], row["FaltaFinal"], proc.Duracao, out nota);
							if (!string.IsNullOrWhiteSpace(nota)) {
								proc.Notas += nota;
							}
						}

						proc.Notas += string.Format("RMMG por dia = {0:N2} / {1} dias proc. fixo\n", rmmg, Convert.ToDouble(row["DiasProcessamentoFixo30"]));
						// Unlike the part-time branch, the lower limit here is always RMMG per day
						// times duration, whatever the reference pay is.
						proc.LimMin = (proc.Duracao * proc.RMMGDia).Arredonda(2);
						proc.LimMax = (proc.Duracao * proc.RMMGDia * 3.0).Arredonda(2);
						proc.Notas += string.Format("Limite mín. = {0:0.###} dias * RMMG por dia; Limite máximo = 3x Limite Minímo.\n", proc.Duracao);
						// Same choice of reference pay as the part-time branch, but it runs after
						// the limits are set, because in this branch the limits do not depend on
						// it.
						if (proc.RetribNormalDezAnoAnt == 0) {
							proc.ValorParcial30 = proc.RMMG / proc.DiasProc30 * proc.Duracao;
							proc.Notas += "AVISO IMPORTANTE: Foi considerada a RMMG atual por não ser possível determinar o valor de dezembro de 2020.\n";
							proc.RetribNormalDia = proc.RMMG / proc.DiasProc30;
						} else {
							proc.ValorParcial30 = proc.RetribNormalDezAnoAnt / proc.DiasProc30 * proc.Duracao;
							proc.RetribNormalDia = proc.RetribNormalDezAnoAnt / proc.DiasProc30;
						}
						// The value is clamped and then, for monoparental cases, raised exactly as
						// in the part-time branch.
						proc.NovoValor = (proc.RetribNormalDia * proc.Duracao * 2 / 3.0).Arredonda(2);
						proc.Notas += string.Format("2/3 do valor referência = retribuíção por dia * duração * 2 / 3 = {0:C2} * {1:N2} * 2 / 3 = {2}\n", proc.RetribNormalDia, proc.Duracao, proc.NovoValor);
						if (proc.NovoValor < proc.LimMin) {
							proc.Notas += "Como valor é inferior ao RMMG o valor será o valor minimo.\n";
							proc.NovoValor = proc.LimMin;
						} else if (proc.NovoValor > proc.LimMax) {
							proc.Notas += "Como valor é superior a 3xRMMG o valor será o valor máximo.\n";
							proc.NovoValor = proc.LimMax;
						}
						if (monoparental && new DateTime(proc.AnoRef, proc.PeriodoRef, 1) >= new DateTime(2021, 2, 1)) {
							var valorExpectAbove3xRMMG = (proc.RetribNormalDia * proc.Duracao).Arredonda(2);
							var max = Math.Min(proc.LimMax, valorExpectAbove3xRMMG);
							if (proc.NovoValor < max) {
								proc.CompensacaoRetribAdicional = (max - proc.NovoValor);
								proc.Notas += string.Format("À compensação de {0:C2}, foi adicionada a compensação adicional de {1:C2} para cumprir a retribuição normal com limite de 3xRMMG.\n", proc.NovoValor, proc.CompensacaoRetribAdicional);
								proc.NovoValor = max;
							}
						}
					}
				}
				// The percentage counts whole companies. For example, after the first of three
				// companies it is (int)(100 / 3) = 33.
				companiesDone++;
				// The progress handler is called without a null check, so callers must supply one.
				// It receives the company just finished as its state.
				progress(this, new ProgressChangedEventArgs((int)((companiesDone * 100.0) / companies.Count), comp));
				// Cancellation is only looked at between companies, so a request made mid-company
				// takes effect once that company's rows are all done.
				if (cancelArgs.Cancel) {
					throw new OperationCanceledException();
				}
			}
			// Warnings from every company are joined one per line, and the result is an empty
			// string when there were none.
			avisos = avisosSB.ToString();
			return procs;
		}

	}


}
