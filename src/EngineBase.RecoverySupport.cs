/*
 * Recalculates pay compensation for absence movements, one result line per movement row, across
 * every company in the parameters. For each company it runs a cross-database query for movements
 * of the chosen absence codes in the given year and fiscal month. It turns each row into a
 * LinhaProcApoioRetoma and checks its PNT reduction percentage against the limit for the selected
 * billing-drop bracket. It then derives duration, daily pay, a minimum floor and a ceiling, and
 * the compensation values; partial-time rows either stretch absence dates over weekends or get
 * their hours from RecalculaLinhaParcialInterno's day-by-day SQL loop. Warnings from all companies
 * gather into avisos, per-row working goes into Notas, and progress is reported to the handler.
 */
using DRAROTRO.HumanResources.SS2020.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace DRAROTRO.HumanResources.SS2020.Engines
{
    public abstract partial class EngineBase
    {
        #region Base

        /// <summary>
        /// Needs at least one company, and the progress handler must not be null. If cancellation
        /// is requested, an OperationCanceledException is thrown after the current company
        /// finishes, so the caller gets neither the lines nor avisos. The returned lines follow
        /// company order, then query row order.
        /// </summary>
        public virtual List<LinhaProcApoioRetoma> GetLinhasApoioRetorma(GetLinhasApoioRetomaParameters parameters, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs, out string avisos)
        {
            // Reassigned for every row to either 2/3 or 4/5, depending on the row's reference
            // period; it scales the pay for non-worked hours at the compensation step.
            Fraction fraction = null;

            // Collects warnings from every company and row, duplicates included, and becomes the
            // avisos out value only after all companies succeed.
            StringBuilder sb = new StringBuilder();

            string Codigo = parameters.Companies.FirstOrDefault().Codigo;

            List<LinhaProcApoioRetoma> result = new List<LinhaProcApoioRetoma>();

            LinhaProcApoioRetoma linha = null;
            // Each company gets an equal share of the 0–100 progress range; with 4 companies each
            // share is 25.
            double stepSize = 100d / parameters.Companies.Count();
            double stepProgress = 0;

            // Reused for every row and cleared at the start of each one; its text is copied into
            // that row's Notas before the next row clears it.
            StringBuilder extraData = new StringBuilder(512);

            foreach (var c in parameters.Companies)
            {
                // {0} is the company database prefix for cross-database names, {1} and {2} filter
                // the movement year and fiscal month, and {3} is the absence list. The X subquery
                // counts distinct processed absence days inside each movement's date range; day 31
                // counts only when something was deducted for it. Dias falls back to 0 when no
                // such days exist. Only movements with reference year*100+month at or above 202008
                // are returned.
                var query = string.Format(@"
SELECT 
  M.Funcionario, F.Nome
, M.Valor
, Dias = ISNull(X.Dias, 0.0)
, M.NumProc, M.IdLinha, M.AnoReferencia, M.PeriodoReferencia
, M.DomicilioFiscal 
, TxSS = CASE WHEN ValorSujeitoSegSocial <> 0 THEN ValorSegSocialEntPatronal / ValorSujeitoSegSocial * 100 ELSE 0 END
, RegimeParcial = CASE WHEN (SELECT TOP 1 RD.RegimeDuracao FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario INNER JOIN {0}..RegimesDuracaoTrab RD ON H.RegimeDTrab = RD.RegimeDTrab  WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC) = 2 THEN 1 ELSE 0 END
, HorasHorario = COALESCE((SELECT TOP 1 H.TotalHoras FROM {0}..FuncHorarios FH INNER JOIN {0}..HorariosTrabalho H ON FH.Horario = H.Horario WHERE FH.Funcionario = M.Funcionario AND FH.DataInicio <= M.DataFinal ORDER BY FH.DataInicio DESC), (CASE WHEN F.NumHorasSemInstrumentos = 1 THEN F.HorasSemana ELSE I.NumHoras END), 0.0)
, HorasIRT = I.NumHoras
, S.Situacao, S.Tipo, F.PertenceOrgaosSoc
, M.DataInicial, M.DataFinal, FaltaInicial = X.Ini, FaltaFinal = X.Fim, P.DiasProcessamentoFixo30

, RetribuicaoNormal = ISNULL(
	(SELECT SUM(ValorIliquido)
	 FROM	{0}..MovimentosFuncionarios M1
            INNER JOIN {0}..ComplementosBaixaRem CBR ON M1.CodMov = CBR.Remuneracao AND CBR.Ausencia = M.Ausencia
	 WHERE	M1.Funcionario = M.Funcionario AND M1.Origem IN (1, 3) AND M1.AnoReferencia = M.AnoReferencia AND M1.MesFiscalReferencia = M.MesFiscalReferencia 
			AND M1.CalculoDiferido = 0 AND M1.TipoVenc = 1 AND M1.TipoTabela = 1
	), 0.0)
, PercLayoff = ISNULL(PC.PercComplemento, 0.0) / 100
, M.CodMov
, DataAusIniEfetiva = (SELECT DataInicial FROM FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))
, DataAusFimEfetiva = (SELECT DataFinal FROM FuncComplementosBaixa WHERE Funcionario = M.Funcionario AND Ausencia = M.Ausencia AND CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME) BETWEEN CAST(FLOOR(CAST(DataInicial AS FLOAT)) AS DATETIME) and CAST(FLOOR(CAST(DataFinal AS FLOAT)) AS DATETIME))
, PerInicial = P.DataInicio, PerFinal = P.DataFim
, M.Ausencia

FROM {0}..MovimentosFuncionarios M
    CROSS JOIN {0}..ParametrosRHP R
    INNER JOIN {0}..TiposAusencia A ON M.Ausencia = A.Ausencia AND M.CodMov = A.RemPagamento
    INNER JOIN {0}..PeriodoDetalhado P ON P.Periodo = M.Periodo and P.Ano = M.AnoReferencia and P.NumPeriodo = M.PeriodoReferencia 
	INNER JOIN {0}..Funcionarios F ON M.Funcionario = F.Codigo
    INNER JOIN {0}..Instrumentos I ON M.Instrumento = I.Instrumento
    INNER JOIN {0}..Situacoes S ON F.Situacao = S.Situacao
    LEFT JOIN (
		SELECT Ausencia, RN = ROW_NUMBER() OVER (PARTITION BY Ausencia ORDER BY NDiasInicial), PercComplemento, TipoRem = 0 FROM TiposAusenciaComplementos
	) PC ON PC.Ausencia = A.Ausencia AND PC.RN = 1 AND CASE WHEN M.CodMov = A.RemPagamento THEN 0 ELSE 1 END = PC.TipoRem

LEFT JOIN (
    SELECT M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario
        , Dias = COUNT(DISTINCT CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME))
        , Ini = MIN((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))
        , Fim = MAX((CAST(FLOOR(CAST(CF.Data AS FLOAT)) AS DATETIME)))
      FROM {0}..MovimentosFuncionarios M 
		   INNER JOIN {0}..TiposAusencia TA ON M.CodMov = TA.RemPagamento AND M.Ausencia = TA.Ausencia
		   INNER JOIN {0}..TiposAusenciaFaltas TAF ON TAF.Ausencia = TA.Ausencia
           INNER JOIN {0}..PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND PD.Ano = M.AnoReferencia AND PD.MesFiscal = M.MesFiscalReferencia
	       INNER JOIN {0}..CadastroFaltas CF ON CF.JaProcessado = 1 AND CF.Falta = TAF.Falta AND M.Funcionario = CF.Funcionario
                                        AND CF.NumProc = M.NumProc AND ((M.CalculoDiferidoActivo = 1 AND CF.DATA BETWEEN PD.DataInicio AND PD.DataFim) OR M.CalculoDiferidoActivo = 0)
										AND CF.DATA >= (CAST(FLOOR(CAST(M.DataInicial AS FLOAT)) AS DATETIME)) 
										AND CF.DATA < DATEADD(DAY, 1, (CAST(FLOOR(CAST(M.DataFinal AS FLOAT)) AS DATETIME)))
										AND (DAY(CF.DATA) < 31 OR CF.ValorDescontado > 0)
     WHERE M.Origem IN (7,11,21) AND TA.Ausencia IN ('{3}')
           
	GROUP BY M.NumProc, M.IdLinha, M.CodMov, M.Ausencia, M.Funcionario
	) X ON M.NumProc = X.NumProc AND M.IdLinha = X.IdLinha AND M.Funcionario = X.Funcionario AND M.CodMov = X.CodMov

WHERE M.Ano = {1} AND M.Origem IN (11,7,21) AND M.MesFiscal = {2} AND M.Ausencia IN ('{3}') AND M.AnoReferencia * 100 + M.MesFiscalReferencia >= 202008 ",
                    /*0*/c.DBName,
                    /*1*/parameters.Ano,
                    /*2*/parameters.Mes,
                    /*3*/string.Join("','", parameters.Ausencias.Select(aus => (aus ?? string.Empty).Replace("'", "''")))
                );

                // Rows come back in the query's order, one per matching movement. The same
                // employee can appear in several rows when they have several movements or
                // reference periods.
                DataTable data = GetData(c.Codigo, query);

                // Splits the company's progress share across its rows: a 25-point share over 5
                // rows moves 5 points per row. When there are no rows the loop never runs, so this
                // quotient is never used.
                double lineStepSize = stepSize / data.Rows.Count;
                double lineStepProgress = 0;

                foreach (DataRow row in data.Rows)
                {
                    extraData.Clear();
                    // Duracao and DiasPeriodo are capped at 30 days. RMMG comes from DaRmmg for
                    // the reference year and tax domicile. TxSS is the employer's social security
                    // value over the amount subject to it, times 100, rounded to 3 decimals.
                    // PercLayoff comes back from the query already divided by 100, so 0.5 means
                    // 50%.
                    result.Add(linha = new LinhaProcApoioRetoma()
                    {
                        Empresa = c.Codigo,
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
                        RMMG = DaRmmg(Convert.ToInt32(row["AnoReferencia"]), Convert.ToInt32(row["DomicilioFiscal"])),
                        Duracao = Math.Min(30, Convert.ToDouble(row["Dias"])),
                        PercLayoff = Convert.ToDouble(row["PercLayoff"]).Arredonda(4),
                        DiasPeriodo = Math.Min(30, Convert.ToDouble(row["DiasProcessamentoFixo30"])),
                        Remuneracao = Convert.ToString(row["CodMov"]),
                        RendMensal = Convert.ToDouble(row["RetribuicaoNormal"])
                    });

                    // The encoded value is AnoRef*100+PeriodoRef, so reference periods up to
                    // 202009 use 2/3 of the non-worked-hours pay and later ones use 4/5.
                    if (linha.AnoRef * 100 + linha.PeriodoRef <= 202009)
                    {
                        fraction = new Fraction(2, 3);
                    }
                    else
                    {
                        fraction = new Fraction(4, 5);
                    }

                    // PercLayoff limits per bracket. Up to 202009, NaoIndicado and
                    // IgualOuSuperior75 always warn, 40 allows 0.5 and 60 allows 0.7. After that,
                    // NaoIndicado allows 0.33, 40 allows 0.4 and 60 allows 0.6. For 75, the limit
                    // is 0.75 from 202106 and 1 before it. These checks only warn; the row is
                    // still computed.
                    if (linha.AnoRef * 100 + linha.PeriodoRef <= 202009)
                    {
                        if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.NaoIndicado || parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior75)
                        {
                            // This message is added once for every row in the range, so many rows
                            // produce repeated lines in avisos.
                            sb.AppendLine("A percentagem de quebra de faturação selecionada só deverá ser utilizada a partir de Outubro.");
                        }
                        else if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior40)
                        {
                            if (linha.PercLayoff > 0.5)
                            {
                                // The month name comes from a DateTime built from AnoRef and
                                // PeriodoRef, so PeriodoRef must be between 1 and 12 or the
                                // constructor throws.
                                sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                            }
                        }
                        else
                        {
                            if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior60 && linha.PercLayoff > 0.7)
                            {
                                sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                            }
                        }
                    }
                    else
                    {
                        if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.NaoIndicado)
                        {
                            if (linha.PercLayoff > 0.33)
                            {
                                sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                            }
                        }
                        else
                        {
                            if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior40)
                            {
                                if (linha.PercLayoff > 0.4)
                                {
                                    sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                                }
                            }
                            else if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior60)
                            {
                                if (linha.PercLayoff > 0.6)
                                {
                                    sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                                }
                            }
                            else if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior75)
                            {
                                if (linha.AnoRef * 100 + linha.PeriodoRef >= 202106)
                                {
                                    if (linha.PercLayoff > 0.75)
                                    {
                                        sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada, exceto para os setores de bares, discotecas, parques recreativos e fornecimento de eventos, onde o PNT pode ser reduzido até 100%, e para os restantes setores se a redução PNT indicada abranger apenas até 75% dos trabalhadores ao serviço, pode ser reduzido até 100%.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                                    }
                                }
                                else
                                {
                                    if (linha.PercLayoff > 1)
                                    {
                                        sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o funcionário {1} é superior à permitida em {2} considerando a quebra de faturação indicada.", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                                    }
                                }

                                // An extra check that applies only to members of social bodies in
                                // reference year 2021 or later, with the 75% bracket. It can add a
                                // second warning for the same row, alongside the general one.
                                if (linha.AnoRef >= 2021 && linha.MOE)
                                {
                                    if (linha.PercLayoff > 0.6)
                                    {
                                        sb.AppendLine(string.Format("A percentagem de redução PNT {0:P} para o MOE {1} é superior à permitida em {2} (máx. 60%).", linha.PercLayoff, linha.Funcionario, new DateTime(linha.AnoRef, linha.PeriodoRef, 1).ToString("MMMM")));
                                    }
                                }
                            }
                        }
                    }

                    double valorHorasNaoTrabalhadas;
                    // HorasHorario is the weekly total of the latest schedule in force by the
                    // movement's end date; when there is none it falls back to the employee's
                    // weekly hours or the instrument's hours, and then to 0.
                    double horasSemana = Convert.ToDouble(row["HorasHorario"]);
                    double horasFT = Convert.ToDouble(row["HorasIRT"]);
                    // Partial-time status comes from the query: the latest schedule's working
                    // regime equals 2.
                    if (linha.Parcial)
                    {

                        // With the SS rule, the duration is taken from the first and last absence
                        // dates, stretched over adjacent weekends. Without it, duration and period
                        // days are rebuilt from scheduled hours.
                        if (parameters.ParciaisUsaRegraSS)
                        {
                            bool valida = true;
                            // Either missing date pair adds a warning and leaves Duracao at the
                            // query's day count, which is still passed to FixDuracao below.
                            if (DBNull.Value.Equals(row["FaltaInicial"]) || DBNull.Value.Equals(row["FaltaFinal"]))
                            {
                                sb.AppendLine(string.Format("Não foi possivel determinar as faltas associadas à ausência do funcionário {0} na empresa {1}.", linha.Funcionario, c.Codigo));
                                valida = false;
                            }
                            if (DBNull.Value.Equals(row["DataAusIniEfetiva"]) || DBNull.Value.Equals(row["DataAusFimEfetiva"]))
                            {
                                sb.AppendLine(string.Format("Não foi possivel determinar a ausência total para o funcionário {0} na empresa {1}.", linha.Funcionario, c.Codigo));
                                valida = false;
                            }

                            if (valida)
                            {
                                //verifica se dias das faltas(FaltaInicial e FaltaFinal) são efetivamente os dias que marcam o início/fim da ausência efetiva do funcionário
                                //e caso não sejam altera-os para considerar o fim-de-semana caso as datas iniciais e/ou finais estejam incluídos no mesmo
                                DateTime inicio = Convert.ToDateTime(row["FaltaInicial"]).Date;
                                // Only the date part is kept, so comparisons with the effective
                                // absence and period bounds work on whole days.
                                DateTime fim = Convert.ToDateTime(row["FaltaFinal"]).Date;
                                DateTime initAusenciaEf = Convert.ToDateTime(row["DataAusIniEfetiva"]).Date;
                                DateTime finalAusenciaEf = Convert.ToDateTime(row["DataAusFimEfetiva"]).Date;
                                // Example: absence days run Monday to Friday of one week, and both
                                // the effective absence and the processing period cover the
                                // weekends around it. The start moves back to the prior Saturday,
                                // the end moves forward to the next Sunday, and the duration
                                // becomes 9 days instead of 5.
                                if (inicio.DayOfWeek == DayOfWeek.Monday)
                                {
                                    //O inicio das faltas é uma segunda então recuamos até ao sábado anterior

                                    DateTime domingo = inicio.AddDays(-1), perI = Convert.ToDateTime(row["PerInicial"]).Date;
                                    // The Sunday is taken only if it lies within both the
                                    // effective absence and the processing period. The Saturday is
                                    // tried only after the Sunday is accepted, so the start never
                                    // skips a day.
                                    if (domingo >= initAusenciaEf && domingo >= perI)
                                    {
                                        inicio = domingo;

                                        DateTime sabado = domingo.Date.AddDays(-1);
                                        if (sabado >= initAusenciaEf && sabado >= perI)
                                        {
                                            inicio = sabado;
                                        }
                                    }
                                }

                                if (fim.DayOfWeek == DayOfWeek.Friday)
                                {
                                    //O fim das faltas é uma sexta então avançamos até ao domingo seguinte

                                    DateTime sabado = fim.Date.AddDays(1), perF = Convert.ToDateTime(row["PerFinal"]).Date;
                                    // The mirror rule for the end: the Saturday, then the Sunday,
                                    // must each be on or before both the period end and the
                                    // effective absence end.
                                    if (sabado <= perF && sabado <= finalAusenciaEf.Date)
                                    {
                                        fim = sabado;

                                        DateTime domingo = sabado.AddDays(1);
                                        if (domingo <= perF && domingo <= finalAusenciaEf.Date)
                                        {
                                            fim = domingo;
                                        }
                                    }
                                }

                                // Inclusive day count: Saturday to the Sunday eight days later is
                                // 8 + 1 = 9. Duration() makes it positive even if the end is
                                // earlier than the start, and the result is capped at 30.
                                linha.Duracao = Math.Min(30, (fim - inicio).Duration().Days + 1);
                            }
                        }
                        else
                        {
                            if (horasFT > 0)
                            {
                                // This is the share of a full-time week: 20 scheduled hours
                                // against a 40-hour IRT week gives 0.5. It is capped at 1. When
                                // horasFT is not positive, PercHorario keeps whatever value the
                                // line already holds.
                                linha.PercHorario = Math.Min(1, horasSemana / horasFT);

                                extraData.AppendLine(string.Format("Coeficiente horário parcial vs completo {0:0.###} = {1:0.###}h horário / {2}h IRT", linha.PercHorario, horasSemana, horasFT));
                            }

                            double horasMes = 0, horasAusencia = 0;
                            // The movement's own start and end dates limit which absence days
                            // count toward horasAusencia.
                            RecalculaLinhaParcialInterno(c, linha.Funcionario, linha.AnoRef, linha.PeriodoRef, linha.NumProc, Convert.ToDateTime(row["DataInicial"]), Convert.ToDateTime(row["DataFinal"]), Convert.ToString(row["Ausencia"]), out horasMes, out horasAusencia);
                            // Hours are turned into days at 6 hours per day: 90 scheduled hours in
                            // the month become 15 period days, and 27 absence hours become 4.5
                            // days, rounded to 2 decimals.
                            linha.DiasPeriodo = horasMes / 6;
                            // The minimum wage is scaled to the partial schedule before it feeds
                            // the floor and the three-times ceiling below.
                            linha.RMMG = linha.RMMG * linha.PercHorario;
                            linha.Duracao = Math.Round(horasAusencia / 6, 2, MidpointRounding.AwayFromZero);
                        }

                        // Both partial branches pass through the same FixDuracao adjustment, which
                        // uses the reference year and period.
                        linha.Duracao = Extensions.FixDuracao(linha.AnoRef, linha.PeriodoRef, linha.Duracao);
                    }
                    else
                    {
                        linha.Duracao = Extensions.FixDuracao(linha.AnoRef, linha.PeriodoRef, linha.Duracao);
                        // FixDuracaoFev receives the raw FaltaInicial and FaltaFinal cells, which
                        // may be DBNull. Any note it returns is added to the row's explanation.
                        if (parameters.FixFev28)
                        {
                            string nota = null;
                            linha.Duracao = Extensions.FixDuracaoFev(row["FaltaInicial"], row["FaltaFinal"], linha.Duracao, out nota);
                            if (!string.IsNullOrWhiteSpace(nota))
                            {
                                extraData.AppendLine(nota);
                            }
                        }

                        // Full-time rows are scaled by schedule hours only when this option is set
                        // and the schedule's weekly hours differ from the IRT hours; the ratio is
                        // capped at 1, as for partial rows.
                        if (parameters.PropLimHorasCompleto && horasSemana != horasFT)
                        {
                            linha.PercHorario = Math.Min(1, horasSemana / horasFT);
                            linha.RMMG = linha.RMMG * linha.PercHorario;

                            extraData.AppendLine(string.Format("Coeficiente horário = {0:0.###}h horário / {1}h IRT = {2:P}", horasSemana, horasFT, linha.PercHorario));
                        }
                    }

                    // Daily pay is monthly pay over period days: 1000 over 30 days is 33.33 per
                    // day, so 15 absence days give a normal pay of 500.
                    linha.RetribNormalPorDia = linha.RendMensal / linha.DiasPeriodo;
                    linha.RetribNormal = linha.RetribNormalPorDia * linha.Duracao;

                    // The floor is the minimum wage pro-rated to the absence: with an RMMG of 600,
                    // 30 period days and 15 days of duration, it is 300.
                    linha.LimiteMin = linha.RMMG / linha.DiasPeriodo * linha.Duracao;

                    extraData.AppendLine(string.Format("Retribuição normal por dia = Rendimentos / dias do período = {0:C2} / {1} = {2:C2}", linha.RendMensal, linha.DiasPeriodo, linha.RetribNormalPorDia));
                    extraData.AppendLine(string.Format("Retribuição normal = Retribuição normal por dia * Duração = {0:C2} * {1} = {2:C2}", linha.RetribNormalPorDia, linha.Duracao, linha.RetribNormal));

                    extraData.AppendLine(string.Format("Limite mínimo (ou RMMG proporcional) considerado = RMMG / dias do período * duração = {0:C2} / {1} * {2} = {3:C2}", linha.RMMG, linha.DiasPeriodo, linha.Duracao, linha.LimiteMin));

                    // The ceiling is three times the floor and is taken before the floor is
                    // lowered below. It therefore stays based on the minimum wage even when the
                    // normal pay is smaller.
                    double limMax = linha.LimiteMin * 3d;

                    if (linha.LimiteMin > linha.RetribNormal)
                    {
                        linha.LimiteMin = linha.RetribNormal;
                        extraData.AppendLine(string.Format("NOTA: COMO RETRIBUICAO NORMAL É MENOR QUE O RMMG ENTÃO LIMITE MINIMO CONSIDERADO É O VALOR DA RETRIBUIÇÃO NORMAL = {0:C2}", linha.LimiteMin));
                    }

                    // The part of normal pay for hours still worked: with a pay of 1000 and
                    // PercLayoff 0.5, this is 500.
                    linha.RetribHorasTrab = linha.RetribNormal * (1 - linha.PercLayoff);
                    extraData.AppendLine(string.Format("Vencimento de horas trabalhadas = Retribuição normal * % tempo trabalhado = {0:C2} * {1:P} = {2:C2}", linha.RetribNormal, (1 - linha.PercLayoff), linha.RetribHorasTrab));

                    // Continuing: 1000 * 0.5 * 4/5 = 400 for non-worked hours, or 333.33 with 2/3.
                    valorHorasNaoTrabalhadas = linha.RetribNormal * linha.PercLayoff * fraction.ToDouble();
                    extraData.AppendLine(string.Format("Valor correspondente a {0} das horas não trabalhadas = Retribuição normal * % lay-off * fração de horas trabalhadas = {1:C2} * {2:P} * {0} = {3:C2}", fraction.ToString(), linha.RetribNormal, linha.PercLayoff, valorHorasNaoTrabalhadas));

                    // The compensation is the non-worked-hours value, capped at the three-times
                    // ceiling.
                    linha.CompensacaoRetributiva = Math.Min(valorHorasNaoTrabalhadas, limMax);
                    extraData.AppendLine(string.Format("Compensação retributiva = Valor correspondente a {0} das horas não trabalhadas até ao máximo de 3 RMMG = Menor de {1:C2} e {2:C2} = {3:C2}", fraction.ToString(), valorHorasNaoTrabalhadas, limMax, linha.CompensacaoRetributiva));

                    double vencTotalXCompensacao = linha.RetribHorasTrab + linha.CompensacaoRetributiva;
                    extraData.AppendLine(string.Format("Valor total de horas trabalhadas + compensação horas não trabalhadas = {0:C2} + {1:C2} = {2:C2}", linha.RetribHorasTrab, linha.CompensacaoRetributiva, vencTotalXCompensacao));

                    double compMinima = 0;
                    // The top-up raises worked pay plus compensation to the floor: with a floor of
                    // 300 and a total of 250, compMinima is 50. Otherwise it stays 0.
                    if (vencTotalXCompensacao < linha.LimiteMin)
                    {
                        compMinima = linha.LimiteMin - vencTotalXCompensacao;
                        extraData.AppendLine(string.Format("Como valor anterior é menor que salário mínimo então é adicionada compensação da diferença => {0:C2} - {1:C2} = {2:C2}", linha.LimiteMin, vencTotalXCompensacao, compMinima));
                    }

                    #region CompensaçãoAdicional
                    // Reset for every row, since only one of the branches below may set it.
                    linha.CompensacaoRetribAdicional = 0;
                    // For reference year 2020, the extra amount applies only to the 75% bracket
                    // with PercLayoff above 0.6. Example: pay 1000, PercLayoff 0.7, 2/3 fraction,
                    // floor 300, ceiling 900. Worked pay is 300, compensation is 466.67, and the
                    // total is 766.67. The gap to 88% of pay is 880 - 766.67 = 113.33, and the
                    // room under the ceiling is 900 - 466.67 = 433.33, so 113.33 is added.
                    if (linha.AnoRef == 2020)
                    {
                        if (parameters.PercentagemQuebraFaturacao == PercentagemQuebraFaturacaoEnumeration.IgualOuSuperior75)
                        {
                            if (linha.PercLayoff > 0.6)
                            {
                                // Both gaps are floored at 0 and rounded to 2 decimals, so the
                                // extra amount is never negative.
                                double compAte88 = Math.Max((linha.RetribNormal * 0.88) - (vencTotalXCompensacao + compMinima), 0).Arredonda(2);

                                double compAteLimMax = Math.Max(limMax - linha.CompensacaoRetributiva - compMinima, 0).Arredonda(2);

                                linha.CompensacaoRetribAdicional = Math.Min(compAte88, compAteLimMax).Arredonda(2);

                                if (linha.CompensacaoRetribAdicional > 0)
                                {
                                    extraData.AppendLine(string.Format("Como quebra faturação é igual ou superior a 75% e redução do PNT > 60 então foi considerada compensação adicional de {0:C2} para cumprir 88% do vencimento ({1:C2}) até ao máximo de 3 RMMG.", linha.CompensacaoRetribAdicional, linha.RetribNormal * 0.88));
                                }
                            }
                        }
                    }
                    else if (linha.AnoRef >= 2021)
                    {
                        // From 2021 on, the target is the normal pay, capped at the ceiling.
                        // Example: pay 1000, PercLayoff 0.5, 4/5 fraction, ceiling 1800. The total
                        // is 500 + 400 = 900, so 100 is added to reach 1000. Years before 2020 get
                        // no extra amount.
                        double valorMaximoAlcancar = Math.Min(limMax, linha.RetribNormal);

                        if ((vencTotalXCompensacao + compMinima) < valorMaximoAlcancar)
                        {
                            linha.CompensacaoRetribAdicional = (valorMaximoAlcancar - (vencTotalXCompensacao + compMinima)).Arredonda(2);
                        }

                        if (linha.CompensacaoRetribAdicional > 0)
                        {
                            extraData.AppendLine(string.Format("Foi considerada compensação adicional de {0:C2} para cumprir a retribuição normal iliquída até 3 RMMG.", linha.CompensacaoRetribAdicional));
                        }
                    }
                    #endregion

                    // The new value leaves out the pay for worked hours: in the 2021 example, 400
                    // + 0 + 100 = 500.
                    linha.NovoValor = linha.CompensacaoRetributiva + compMinima + linha.CompensacaoRetribAdicional;

                    linha.Notas = extraData.ToString();
                    // Per-row progress within this company's share. The row counter
                    // lineStepProgress is post-incremented, so the first row reports the company's
                    // starting percentage.
                    progress(this, new ProgressChangedEventArgs((int)(stepProgress + (lineStepSize * lineStepProgress++)), c));
                }

                // After each company, progress snaps to the end of that company's share, which
                // corrects any rounding from the per-row reports.
                stepProgress += stepSize;
                progress(this, new ProgressChangedEventArgs((int)stepProgress, c));

                // Cancellation is only checked between companies, so a company's rows are all
                // processed before a request takes effect.
                if (cancelArgs.Cancel)
                {
                    throw new OperationCanceledException();
                }
            }

            // Warnings are only published here, after every company has finished, because an out
            // parameter must be assigned before the method returns.
            avisos = sb.ToString();

            return result;
        }

        /// <summary>
        /// Adapter over RecalculaLinhaParcialInterno for LinhaProcLayoff lines: it passes the
        /// line's employee, reference year, period and process number, and the hour totals come
        /// back through the out parameters.
        /// </summary>
        private void RecalculaLinhaParcial(Company company, LinhaProcLayoff linha, DateTime DataInicioAus, DateTime DataFimAus, string ausencia, out double horasMes, out double horasFalta)
        {
            RecalculaLinhaParcialInterno(company, linha.Funcionario, linha.AnoRef, linha.PeriodoRef, linha.NumProc, DataInicioAus, DataFimAus, ausencia, out horasMes, out horasFalta);
        }

        /// <summary>
        /// Runs a T-SQL script against the company database that walks every day of the reference
        /// month. It adds that day's scheduled hours to the month total, and to the absence total
        /// when an origin-11 absence of this type exists for the employee and process on a day
        /// inside the absence range. AnoRef and PeriodoRef must form a valid month for the start
        /// date to convert.
        /// </summary>
        private void RecalculaLinhaParcialInterno(Company company, string Funcionario, int AnoRef, int PeriodoRef, int NumProc, DateTime DataInicioAus, DateTime DataFimAus, string ausencia, out double horasMes, out double horasFalta)
        {
            // The start date is built as dd-mm-yyyy with style 105. The loop runs while the month
            // is unchanged, so it covers 28 to 31 days. DATEPART(DW) depends on the session's
            // DATEFIRST setting; with 7, value 1 is Sunday, which maps to Horas7, and Horas1 to
            // Horas6 then cover Monday to Saturday. Text values have single quotes doubled so they
            // sit inside the quoted literals.
            var sqlParcial = string.Format(@"
DECLARE @Ano INT;           SET @Ano = {1};
DECLARE @Mes INT;           SET @Mes = {2};
DECLARE @Func NVARCHAR(50); SET @Func = '{3}';
DECLARE @AusIni DATETIME;   SET @AusIni = '{4}';
DECLARE @AusFim DATETIME;   SET @AusFim = '{5}';
DECLARE @NProc INT;         SET @NProc = {6};
DECLARE @Aus NVARCHAR(20);  SET @Aus = '{7}'

DECLARE @Data DATETIME;     SET @Data = CONVERT(datetime, ('01-' + CAST(@Mes AS varchar) + '-' + CAST(@Ano AS varchar)), 105)
DECLARE @Horario NVARCHAR(6);

DECLARE @HorasDIA FLOAT;
DECLARE @Horas FLOAT;       SET @Horas = 0;
DECLARE @HorasFalta FLOAT;  SET @HorasFalta = 0;

WHILE MONTH(@Data) = @Mes
BEGIN
	IF @Horario IS NULL SET @Horario = (SELECT TOP 1 FH.HORARIO FROM {0}..FuncHorarios FH WHERE FH.Funcionario = @Func AND FH.DataInicio <= @Data ORDER BY FH.DataInicio DESC)
	SET @HorasDIA = ISNULL((SELECT CASE DATEPART(DW, @Data) WHEN 1 THEN Horas7 WHEN 2 THEN Horas1 WHEN 3 THEN Horas2 WHEN 4 THEN Horas3 WHEN 5 THEN Horas4 WHEN 6 THEN Horas5 WHEN 7 THEN Horas6 ELSE TotalHoras / 5 END FROM {0}..HorariosTrabalho H WHERE H.Horario = @Horario), 0)
	SET @Horas = @Horas + @HorasDIA
	IF EXISTS(SELECT * FROM {0}..CadastroFaltas CF INNER JOIN {0}..TiposAusenciaFaltas TAF ON CF.Falta = TAF.Falta AND TAF.Ausencia = @Aus WHERE CF.Funcionario = @Func AND CF.NumProc = @NProc AND CF.ORIGEM = 11 AND CF.Data = @Data AND CF.DATA BETWEEN @AusIni AND @AusFim )
	BEGIN
		SET @HorasFalta = @HorasFalta + @HorasDIA
	END
	SET @Data = DATEADD(DAY, 1, @Data)
END
SELECT HorasMes = @Horas, HorasFalta = @HorasFalta 
",
               /*0*/company.DBName,
               /*1*/AnoRef,
               /*2*/PeriodoRef,
               /*3*/(Funcionario ?? string.Empty).Replace("'", "''"),
               /*4*/DataInicioAus.ToSql(),
               /*5*/DataFimAus.ToSql(),
               /*6*/NumProc,
               /*7*/(ausencia ?? string.Empty).Replace("'", "''")
               );

            var dtParcial = GetData(company.Codigo, sqlParcial);
            // The script always ends with a single SELECT, so one row is expected. HorasMes sums
            // the scheduled hours for every day of the month, and HorasFalta sums only the days
            // with an origin-11 absence inside the absence range. The schedule is the one in force
            // on the first day of the month; days before a later first schedule count no hours.
            DataRow row = dtParcial.Rows[0];
            // The values are read by position: column 0 is HorasMes and column 1 is HorasFalta,
            // matching the final SELECT.
            horasMes = Convert.ToDouble(row[0]);
            horasFalta = Convert.ToDouble(row[1]);
        }
        #endregion
    }
}
