/*
 * Loads employees, absence types and layoff processing lines from each company's database through
 * GetData, merging rows that share a code across companies. After each company it reports
 * progress, and it throws OperationCanceledException once cancelArgs.Cancel is set. GetEmployees
 * fills and returns the shared Extensions.employees collection, while GetTiposAusencia builds a
 * new list on each call. GetLayoffProcessings runs one large query per company and turns each row
 * into a LinhaProcLayoff. It then works out the compensation by one of three branches:
 * remuneration lines of type Vencimento, part-time lines and full-time lines. Warnings about rows
 * it could not resolve come back through the avisos out parameter.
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
        /// Selects employees admitted on or before dataFim whose DataRecibo is on or after
        /// dataInicio. Cancellation is checked before every row, not only between companies.
        /// </summary>
        public virtual IEnumerable<Employee> GetEmployees(IEnumerable<Company> companies, DateTime dataInicio, DateTime dataFim, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) {
            var nc = companies.Count();
            var c = 0;
            foreach(var company in companies) {
                var dt = this.GetData(company.Codigo, $"SELECT Funcionario, F.Nome, F.Categoria FROM {company.DBName}..Funcionarios F WHERE DataAdmissao <= '{dataFim.ToString("yyyy-MM-dd")}' AND (DataRecibo IS NULL OR DataRecibo >= DataAdmissao) AND DataRecibo >= '{dataInicio.ToString("yyyy-MM-dd")}'");
                foreach(DataRow row in dt.Rows) {
                    if(cancelArgs.Cancel) throw new OperationCanceledException();
                    // Matching is by employee code alone, so the same code found in two companies
                    // yields one Employee whose AssociatedCompanies holds both. The search is
                    // linear over the shared collection for every row.
                    var existing = Extensions.employees.FirstOrDefault(v => v.Codigo == Convert.ToString(row[0]));
                    if(existing != null) {
                        // The Contains check keeps a company from being listed twice when it is
                        // passed in more than once or the query returns repeated codes.
                        if(!existing.AssociatedCompanies.Contains(company)) {
                            existing.AssociatedCompanies.Add(company);
                        }
                    } else {
                        // A new employee starts with only the company whose query produced it;
                        // later companies are appended by the branch above.
                        Extensions.employees.Add(new Employee { Codigo = Convert.ToString(row[0]), Nome = Convert.ToString(row[1]), Categoria = Convert.ToString(row[2]), AssociatedCompanies = new List<Company> { company } });
                    }
                }
                // Progress is reported after each company with the companies done so far, e.g. 3
                // companies give 33, 66 and 100.
                progress.Invoke(this, new ProgressChangedEventArgs(++c * 100 / nc, company));
            }
            // The shared collection itself is returned and is not cleared here, so employees added
            // by earlier calls remain in it.
            return Extensions.employees;
        }

        /// <summary>
        /// Merges absence types from every company into a new list keyed by code, recording for
        /// each type the companies that define it.
        /// </summary>
        public virtual List<TipoAusencia> GetTiposAusencia(IEnumerable<Company> companies, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) {
            var companyCount = 0;
            var allTiposAusencia = new List<TipoAusencia>();
            foreach(var company in companies) {
                // The query has no database prefix, so which database it reads depends on the
                // connection that GetData opens for company.Codigo.
                foreach(DataRow row in this.GetData(company.Codigo, $"SELECT Ausencia, Descricao, TipoAusencia FROM TiposAusencia TA  ").Rows) {
                    var tipoAusencia = allTiposAusencia.FirstOrDefault(c => c.Codigo == Convert.ToString(row[0]));
                    if(tipoAusencia != null) {
                        // The company is appended without a duplicate check, unlike the employee
                        // merge above.
                        tipoAusencia.AssociatedCompanies.Add(company);
                    } else {
                        allTiposAusencia.Add(
                            new TipoAusencia { Codigo = Convert.ToString(row[0]), Descricao = Convert.ToString(row[1]), Tipo = Convert.ToInt32(row[2]), AssociatedCompanies = new List<Company> { company } }
                        );
                    }
                }
                // Cancellation is checked only after a company's rows have all been read, so a
                // cancel request still lets the current company finish.
                if(cancelArgs.Cancel) throw new OperationCanceledException();
                progress.Invoke(this, new ProgressChangedEventArgs(++companyCount * 100 / companies.Count(), company));
            }
            return allTiposAusencia;
        }

        /// <summary>
        /// Builds one LinhaProcLayoff per layoff-related payroll movement for the given year and
        /// fiscal month, restricted to the absence codes in ausencias. The boolean flags switch
        /// between calculation rules, and notes explaining each figure are written into
        /// linha.Notas.
        /// </summary>
        public virtual List<LinhaProcLayoff> GetLayoffProcessings(IEnumerable<Company> companies, int ano, int mes, IEnumerable<string> ausencias, bool propLimHorasCompleto, bool parciaisUsaRegraSS, bool usarRegrasCodTrab, bool fixFev28, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs, out string avisos) {
            var sbAvisos = new StringBuilder();
            var list = new List<LinhaProcLayoff>();
            LinhaProcLayoff linha = null;
            // Each company gets an equal share of the 0–100 progress range, e.g. 4 companies give
            // 25 each.
            var stepSize = 100d / companies.Count();
            var stepProgress = 0d;
            // Quotes are doubled and the codes joined with "','" so that they fit between the
            // outer quotes of the IN lists. For example ["F1", "O'X"] becomes F1','O''X, which
            // gives IN ('F1','O''X'). A null code becomes an empty string.
            var ausenciasSql = string.Join("','", ausencias.Select(aus => (aus ?? string.Empty).Replace("'", "''")));

            foreach(var company in companies) {
                // X counts the distinct processed absence dates that fall inside each movement's
                // date range, and gives their first and last day as FaltaInicial and FaltaFinal.
                // HorasHorario takes the latest schedule starting on or before DataFinal, falling
                // back to weekly or instrument hours and then 0. PercLayoff takes the first
                // complement band by NDiasInicial, using PercComplemento for the payment code and
                // PercAdiantamento otherwise. CAST(FLOOR(CAST(... AS FLOAT)) AS DATETIME) strips
                // the time of day so that dates compare as whole days.
                var query = $@"SELECT M.Funcionario, F.Nome, M.Valor, Dias = ISNull(X.Dias, 0.0), M.NumProc
, M.DomicilioFiscal
, TxSS = CASE WHEN ValorSujeitoSegSocial <> 0 THEN ValorSegSocialEntPatronal / ValorSujeitoSegSocial * 100 ELSE 0 END
, M.IdLinha, M.AnoReferencia, M.PeriodoReferencia
, RegimeParcial = CASE WHEN (SELECT TOP 1 RD.RegimeDuracao FROM {company.DBName}..FuncHorarios FH INNER JOIN {company.DBName}..HorariosTrabalho H ON FH.Horario = H.Horario INNER JOIN {company.DBName}..RegimesDuracaoTrab RD ON H.RegimeDTrab = RD.RegimeDTrab  WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC) = 2 THEN 1 ELSE 0 END
, HorasHorario = COALESCE((SELECT TOP 1 H.TotalHoras FROM {company.DBName}..FuncHorarios FH INNER JOIN {company.DBName}..HorariosTrabalho H ON FH.Horario = H.Horario WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC), (CASE WHEN F.NumHorasSemInstrumentos = 1 THEN F.HorasSemana ELSE I.NumHoras END), 0.0)
, HorasIRT = I.NumHoras
, S.Situacao, S.Tipo, F.PertenceOrgaosSoc
, M.DataInicial, M.DataFinal, FaltaInicial = X.Ini, FaltaFinal = X.Fim, P.DiasProcessamentoFixo30

, RetribuicaoNormal = ISNULL(
	(SELECT SUM(ValorIliquido)
	 FROM	{company.DBName}..MovimentosFuncionarios M1
            INNER JOIN {company.DBName}..ComplementosBaixaRem CBR ON M1.CodMov = CBR.Remuneracao AND CBR.Ausencia = M.Ausencia
	 WHERE	M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) AND M1.AnoReferencia = M.AnoReferencia AND M1.MesFiscalReferencia = M.MesFiscalReferencia 
			AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1
	), 0.0)
, PercLayoff = ISNULL(PC.PercComplemento, 0.0)
, M.CodMov
, TipoRem = CASE WHEN M.CodMov = A.RemPagamento THEN 0 ELSE 1 END

, DataAusIniEfetiva = (SELECT DataInicial FROM FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))
, DataAusFimEfetiva = (SELECT DataFinal FROM FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))
, PerInicial = P.DataInicio, PerFinal = P.DataFim
, M.Ausencia

FROM {company.DBName}..MovimentosFuncionarios M
    CROSS JOIN {company.DBName}..ParametrosRHP R
    INNER JOIN {company.DBName}..TiposAusencia A ON M.Ausencia = A.Ausencia AND M.CodMov IN (A.RemPagamento, A.RemAdiantamento)
    INNER JOIN {company.DBName}..PeriodoDetalhado P ON P.Periodo = M.Periodo and P.Ano = M.AnoReferencia and P.NumPeriodo = M.PeriodoReferencia 
	INNER JOIN {company.DBName}..Funcionarios F ON M.Funcionario = F.Codigo
    INNER JOIN {company.DBName}..Instrumentos I ON M.Instrumento = I.Instrumento
    INNER JOIN {company.DBName}..Situacoes S ON F.Situacao = S.Situacao
    LEFT JOIN (
		SELECT Ausencia, RN = ROW_NUMBER() OVER (PARTITION BY Ausencia ORDER BY NDiasInicial), PercComplemento, TipoRem = 0 FROM TiposAusenciaComplementos
		UNION ALL
		SELECT Ausencia, RN = ROW_NUMBER() OVER (PARTITION BY Ausencia ORDER BY NDiasInicial), PercAdiantamento, TipoRem = 1 FROM TiposAusenciaComplementos
	) PC ON PC.Ausencia = A.Ausencia AND PC.RN = 1 AND CASE WHEN M.CodMov = A.RemPagamento THEN 0 ELSE 1 END = PC.TipoRem

LEFT JOIN (
    SELECT M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario
        , Dias = COUNT(DISTINCT CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME))
        , Ini = MIN((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))
        , Fim = MAX((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))
      FROM {company.DBName}..MovimentosFuncionarios M 
		   INNER JOIN {company.DBName}..TiposAusencia TA ON M.CodMov IN (TA.RemPagamento, TA.RemAdiantamento) AND M.Ausencia = TA.Ausencia
		   INNER JOIN {company.DBName}..TiposAusenciaFaltas TAF ON TAF.Ausencia = TA.Ausencia
           INNER JOIN {company.DBName}..PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND PD.Ano = M.AnoReferencia AND PD.MesFiscal = M.MesFiscalReferencia
	       INNER JOIN {company.DBName}..CadastroFaltas CF ON CF.JaProcessado = 1 AND CF.Falta = TAF.Falta AND M.Funcionario = CF.Funcionario
                                        AND CF.NumProc = M.NumProc AND ((M.CalculoDiferidoActivo = 1 AND CF.DATA BETWEEN PD.DataInicio AND PD.DataFim) OR M.CalculoDiferidoActivo = 0)
										AND CF.DATA >= (CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME)) 
										AND CF.DATA < DATEADD(DAY, 1, (CAST(FLOOR(CAST(M.DataFinal AS FLOAT)) AS DATETIME)))
										AND (DAY(CF.DATA) < 31 OR CF.ValorDescontado > 0)
     WHERE M.Origem IN (7,11,21) AND TA.Ausencia IN ('{ausenciasSql}')
           
	GROUP BY M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario
	) X ON M.NumProc = X.NumProc AND M.IdLinha = X.IdLinha AND M.Funcionario = X.Funcionario AND M.CodMov = X.CodMov

WHERE M.Ano = {ano} AND M.Origem IN (11,7,21) AND M.MesFiscal = {mes} AND M.Ausencia IN ('{ausenciasSql}')";
                var dt = GetData(company.Codigo, query);

                // Spreads the company's progress share over its rows, e.g. a 25 share over 10 rows
                // advances 2.5 per row. With no rows the loop body never runs, so the resulting
                // infinity is never used.
                var lineStepSize = stepSize / dt.Rows.Count;
                var lineStepProgress = 0d;
                foreach(DataRow row in dt.Rows) {
                    // linha is kept in the list and then changed in place by the branches below,
                    // so every later assignment ends up in the returned entry. PercLayoff is
                    // turned from a percentage into a fraction, e.g. 40 becomes 0.4.
                    list.Add(linha = new LinhaProcLayoff { Empresa = company.Codigo, Funcionario = Convert.ToString(row["Funcionario"]),
                            Nome = Convert.ToString(row["Nome"]), ValorAtual = Convert.ToDouble(row["Valor"]),
                            NumProc = Convert.ToInt32(row["NumProc"]), TxSS = Math.Round(Convert.ToDouble(row["TxSS"]), 3), IdLinha = Convert.ToInt32(row["IdLinha"]), 
                            AnoRef = Convert.ToInt32(row["AnoReferencia"]), PeriodoRef = Convert.ToInt32(row["PeriodoReferencia"]), Parcial = Convert.ToInt32(row["RegimeParcial"]) == 1,
                            Situacao = Convert.ToString(row["Situacao"]), TipoSituacao = Convert.ToInt32(row["Tipo"]), MOE = Convert.ToBoolean(row["PertenceOrgaosSoc"]),
                            RMMG = DaRmmg(Convert.ToInt32(row["AnoReferencia"]), Convert.ToInt32(row["DomicilioFiscal"])),
                            Duracao = Convert.ToDouble(row["Dias"]), PercLayoff = Convert.ToDouble(row["PercLayoff"]) / 100, DiasPeriodo = Convert.ToDouble(row["DiasProcessamentoFixo30"]), Remuneracao = Convert.ToString(row["CodMov"]),
                            Tipo = (LinhaProcLayoff.eTipoRemuneracao)Convert.ToInt32(row["TipoRem"]) });

                    // HorasIRT is the instrument's hours, used as the full-time reference;
                    // HorasHorario is the employee's scheduled hours.
                    var horasHorario = Convert.ToDouble(row["HorasHorario"]); var horasIRT = Convert.ToDouble(row["HorasIRT"]);
                    // Lines of type Vencimento only get a note and a zero minimum retribution;
                    // none of the compensation fields below are computed for them.
                    if(linha.Tipo == LinhaProcLayoff.eTipoRemuneracao.Vencimento) {
                        linha.Notas = "(Vencimento Período)";
                        linha.RetribMin = 0;
                    } else if(linha.Parcial) {
                        if(parciaisUsaRegraSS) {
                            // SS: Interpreta que no caso dos parciais, deve-se refletir as faltas dentro da ausência como retribuições. Desconsidera dias adicionados.
                            bool validRow = true;
                            // FaltaInicial and FaltaFinal are null when X matched no processed
                            // absence days. An invalid row keeps the query's Dias as Duracao and
                            // still goes through the compensation formulas below.
                            if(DBNull.Value.Equals(row["FaltaInicial"]) || DBNull.Value.Equals(row["FaltaFinal"])) {
                                sbAvisos.AppendLine($"Não foi possivel determinar as faltas associadas à ausência do funcionário {linha.Funcionario} na empresa {company.Codigo}.");
                                validRow = false;
                            }
                            if(DBNull.Value.Equals(row["DataAusIniEfetiva"]) || DBNull.Value.Equals(row["DataAusFimEfetiva"])) {
                                sbAvisos.AppendLine($"Não foi possivel determinar a ausência total para o funcionário {linha.Funcionario} na empresa {company.Codigo}.");
                                validRow = false;
                            }
                            if(validRow) {
                                var inicio = Convert.ToDateTime(row["FaltaInicial"]).Date;
                                var fim = Convert.ToDateTime(row["FaltaFinal"]).Date;
                                // Add preceding of weekdays.
                                var initAusenciaEf = Convert.ToDateTime(row["DataAusIniEfetiva"]).Date;
                                var finalAusenciaEf = Convert.ToDateTime(row["DataAusFimEfetiva"]).Date;
                                // Extends the absence days to cover the adjacent weekend, but only
                                // while each added day stays inside both the effective absence and
                                // the processing period. For example, absence days Monday to
                                // Friday, with both surrounding weekends inside those bounds,
                                // become Saturday to Sunday: 9 days.
                                if(inicio.DayOfWeek == DayOfWeek.Monday) {
                                    var domingo = inicio.AddDays(-1);
                                    var perI = Convert.ToDateTime(row["PerInicial"]).Date;
                                    if(domingo >= initAusenciaEf && domingo >= perI) {
                                        inicio = domingo;
                                        var sabado = domingo.Date.AddDays(-1);
                                        if(sabado >= initAusenciaEf && sabado >= perI)
                                            inicio = sabado;
                                    }
                                }
                                if(fim.DayOfWeek == DayOfWeek.Friday) {
                                    var sabado = fim.Date.AddDays(1);
                                    var perF = Convert.ToDateTime(row["PerFinal"]).Date;
                                    if(sabado <= perF && sabado <= finalAusenciaEf.Date) {
                                        fim = sabado;
                                        var domingo = sabado.AddDays(1);
                                        if(domingo <= perF && domingo <= finalAusenciaEf.Date)
                                            fim = domingo;
                                    }
                                }
                                // Duration() makes the span positive whatever the order of the
                                // dates. The day count is capped at 30 before FixDuracao adjusts
                                // it for the reference period.
                                linha.Duracao = Extensions.FixDuracao(linha.AnoRef, linha.PeriodoRef, Math.Min(30, (fim - inicio).Duration().Days + 1));
                            }
                        } else {
                            if(horasIRT > 0) {
                                // The hours ratio is capped at 1, e.g. 20h scheduled against 40h
                                // IRT gives 0.5, while 45h against 40h gives 1.
                                linha.PercHorario = Math.Min(1, horasHorario / horasIRT);
                                linha.Notas += $"Coeficiente horário parcial vs completo {linha.PercHorario:0.###} = {horasHorario:0.###}h horário / {horasIRT}h IRT\n";
                            }
                            var numDias = 0.0; double dias;
                            // RecalculaLinhaParcial returns numDias and dias, and both are divided
                            // by 6 here. The duration is rounded to 2 decimals, with midpoints
                            // rounded away from zero.
                            RecalculaLinhaParcial(company, linha, Convert.ToDateTime(row["DataInicial"]), Convert.ToDateTime(row["DataFinal"]), Convert.ToString(row["Ausencia"]), out numDias, out dias);
                            linha.DiasPeriodo = numDias / 6;
                            // RMMG is scaled by the hours ratio, so the RMMG-based floor shrinks
                            // in proportion to the part-time schedule.
                            linha.RMMG = linha.RMMG * linha.PercHorario;
                            linha.Duracao = Extensions.FixDuracao(linha.AnoRef, linha.PeriodoRef, Math.Round((dias / 6), 2, MidpointRounding.AwayFromZero));
                        }
                        // The period's normal pay is spread per day and then multiplied back over
                        // the absence days. If DiasPeriodo is 0, the double division gives
                        // infinity or NaN rather than throwing.
                        linha.RetribNormalPorDia = Convert.ToDouble(row["RetribuicaoNormal"]) / linha.DiasPeriodo;
                        linha.RetribNormal = linha.RetribNormalPorDia * linha.Duracao;
                        linha.RetribParcial = linha.RetribNormal * (1 - linha.PercLayoff);

                        // A is two thirds of normal pay and B is RMMG prorated to the absence
                        // days, with C = 3B as the ceiling. The minimum is max(min(A, C), B).
                        var A = 2.0 / 3 * linha.RetribNormal;
                        // The comparison uses the raw period sum RetribuicaoNormal, not the
                        // prorated RetribNormal. Under the SS rule, a sum below RMMG makes normal
                        // pay itself the floor.
                        var B = parciaisUsaRegraSS && linha.RMMG > Convert.ToDouble(row["RetribuicaoNormal"]) ?
                            linha.RetribNormal : // Se a retribuicao normal for inferior à RMMG, usa-a, evitando assim compensação negativa.
                            (linha.RMMG / linha.DiasPeriodo * linha.Duracao);
                        var C = B * 3;
                        linha.RetribMin = Math.Max(Math.Min(A, C), B);
                        linha.Notas += $"Retribuição normal dia/período = Soma remunerações período {Convert.ToDouble(row["RetribuicaoNormal"])} / {linha.DiasPeriodo:0.##} dias período x {(linha.Duracao):0.##} dias ausência\n " +
                            $"Retribuição parcial/período = Retribuição normal período * {1 - linha.PercLayoff:P} trabalho\n" +
                            $"2/3 Remuneração normal no período = {A:0.##}\n" +
                            $"RMMG/período = {linha.RMMG:0.##} RMMG/{linha.DiasPeriodo:0.##} dias período x {linha.Duracao:0.##} dias\n";
                        if(parciaisUsaRegraSS && linha.RMMG > Convert.ToDouble(row["RetribuicaoNormal"])) {
                            linha.Notas += $"Limite mínimo {B:0.##} = considera retribuição normal por ser inferior ao RMMG.\n";
                        } else {
                            linha.Notas += $"Limite mínimo {Math.Min(A, C):0.##} = mínimo entre 2/3 Remuneração normal {A:0.##} e 3 RMMG {C:0.##}\n";
                        }
                        linha.Notas += $"Retribuição miníma período = maior entre limite minímo e RMMG por período\n" +
                            $"Compensação = diferença retribuição miníma no período e parcial.";
                        // Compensation is the shortfall of partial pay against the minimum, and
                        // never goes negative.
                        linha.NovoValor = Math.Max(0, linha.RetribMin - linha.RetribParcial);

                        // From reference year 2021, unless the labour-code rules are chosen, the
                        // total is topped up to min(RetribNormal, C). This happens only while
                        // compensation plus partial pay is below both of them.
                        if(linha.AnoRef >= 2021 && !usarRegrasCodTrab && linha.NovoValor + linha.RetribParcial < linha.RetribNormal && linha.NovoValor + linha.RetribParcial < C) {
                            linha.Notas += $"\nÀ compensação de {linha.NovoValor:C2}, foi adicionada a compensação adicional para cumprir a retribuição normal com limite de 3xRMMG.";
                            linha.CompensacaoRetribAdicional = Math.Min(linha.RetribNormal, C) - linha.RetribParcial - linha.NovoValor;
                            linha.NovoValor += linha.CompensacaoRetribAdicional;
                        }

                    } else {
                        // Full-time lines keep the query's distinct-day count as their base
                        // duration.
                        linha.Duracao = Extensions.FixDuracao(linha.AnoRef, linha.PeriodoRef, linha.Duracao);
                        if(fixFev28) {
                            String fevAlerta = null;
                            // The raw row values are passed, so FixDuracaoFev receives DBNull when
                            // X found no absence days. Its alert text, if any, is appended to the
                            // notes.
                            linha.Duracao = Extensions.FixDuracaoFev(row["FaltaInicial"], row["FaltaFinal"], linha.Duracao, out fevAlerta);
                            if(!string.IsNullOrWhiteSpace(fevAlerta))
                                linha.Notas += fevAlerta;
                        }
                        // Only with propLimHorasCompleto does a full-time line scale RMMG by its
                        // hours ratio.
                        if(propLimHorasCompleto && horasIRT > 0) {
                            // As in the part-time path, PercHorario keeps its default when
                            // horasIRT is 0.
                            linha.PercHorario = Math.Min(1, horasHorario / horasIRT);
                            linha.RMMG *= linha.PercHorario;
                        }
                        linha.RetribNormalPorDia = Convert.ToDouble(row["RetribuicaoNormal"]) / linha.DiasPeriodo;

                        linha.RetribNormal = linha.RetribNormalPorDia * linha.Duracao;
                        linha.RetribParcial = linha.RetribNormal * (1 - linha.PercLayoff);

                        // Worked example: a sum of 900 over 30 period days and 30 absence days
                        // gives RetribNormal 900, and PercLayoff 0.4 makes RetribParcial 540. With
                        // A = 600, RMMG 665 gives B = 665 and C = 1995, so RetribMin is max(600,
                        // 665) = 665.
                        var A = 2.0 / 3 * linha.RetribNormal;
                        var B = (linha.RMMG / linha.DiasPeriodo * linha.Duracao);
                        var C = B * 3;
                        linha.RetribMin = Math.Max(Math.Min(A, C), B);
                        linha.Notas += $"Retribuição normal dia/período = Soma remunerações período {Convert.ToDouble(row["RetribuicaoNormal"])} / {linha.DiasPeriodo} dias período x {linha.Duracao} dias ausência\n " +
                            $"Retribuição parcial/período = Retribuição normal período * {1 - linha.PercLayoff:P} trabalho\n" +
                            $"2/3 Remuneração normal no período = {A:0.##}\n" +
                            $"RMMG/período = {linha.RMMG:0.##} RMMG / {linha.DiasPeriodo} dias período * {linha.Duracao} dias\n" +
                            $"Limite mínimo {Math.Min(A, C):0.##} = mínimo entre 2/3 Remuneração normal {A:0.##} e 3 RMMG {C:0.##}\n" +
                            $"Retribuição miníma no período = maior entre limite minímo e RMMG por período\n" +
                            $"Compensação é a diferença entre retribuição miníma no período e parcial.";
                        // Continuing the example, NovoValor is 665 − 540 = 125.
                        linha.NovoValor = Math.Max(0, linha.RetribMin - linha.RetribParcial);

                        // Continuing the example, 125 + 540 = 665 is below both 900 and 1995. The
                        // top-up is min(900, 1995) − 540 − 125 = 235, so NovoValor becomes 360 and
                        // the total reaches 900.
                        if(linha.AnoRef >= 2021 && !usarRegrasCodTrab && linha.NovoValor + linha.RetribParcial < linha.RetribNormal && linha.NovoValor + linha.RetribParcial < C) {
                            linha.Notas += $"\nÀ compensação de {linha.NovoValor:C2}, foi adicionada a compensação adicional para cumprir a retribuição normal com limite de 3xRMMG.";
                            linha.CompensacaoRetribAdicional = Math.Min(linha.RetribNormal, C) - linha.RetribParcial - linha.NovoValor;
                            linha.NovoValor += linha.CompensacaoRetribAdicional;
                        }
                    }

                    // The post-increment reports the position before this row, so a company's
                    // first row reports the company's starting progress. The cast to int
                    // truncates, e.g. 32.5 becomes 32.
                    progress.Invoke(this, new ProgressChangedEventArgs((int)(stepProgress + lineStepSize * lineStepProgress++), company));
                }
                // After the rows, progress snaps to the company's full share, so fractional
                // per-row steps do not leave it short.
                stepProgress += stepSize;
                progress.Invoke(this, new ProgressChangedEventArgs((int)stepProgress, company));
                // Cancellation is checked only after a whole company is processed.
                if(cancelArgs.Cancel) throw new OperationCanceledException();

            }
            // Warnings are separated by line breaks; the result is empty when there are none.
            avisos = sbAvisos.ToString();
            return list;
        }
    }
}
