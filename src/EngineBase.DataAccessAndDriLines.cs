/*
 * Reads payroll data per company through the abstract GetData, UpdateData and UpdateDataEx, which
 * each concrete engine supplies. GetLinhasIsentarIncExtra builds one SQL text, formats it for each
 * company, and turns every returned row into a line with its reduced employer charge worked out.
 * AgrupaMovimentosDri merges duplicate CadastroSegSocial rows of a month, and GetLinhasGerarDR
 * sums that table into one total line per company. The two readers add a company's failure to the
 * avisos text and go on to the next company, while a cancellation request ends the run with
 * OperationCanceledException. Progress is reported as an integer percentage split evenly across
 * the companies.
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
    /// <summary>
    /// Classe abstracta para implementar providers de dados
    /// </summary>
    public abstract partial class EngineBase
    {
        /// <summary>
        /// Retorna os dados da query indicada
        /// </summary>
        /// <param name="company">Empresa onde vai correr a query</param>
        /// <param name="query">Query a correr na empresa indicada</param>
        /// <returns>Dados resultantes da query passada</returns>
        public abstract DataTable GetData(string company, string query);
        /// <summary>
        /// Executa a query na empresa indicada
        /// </summary>
        /// <param name="company">Empresa onde vai ser corrida a query</param>
        /// <param name="query">Query a ser corrida na empresa indicada</param>
        public abstract void UpdateData(Company company, string query);
        /// <summary>
        /// Executa a query na empresa indicada
        /// </summary>
        /// <param name="company">Empresa onde vai ser corrida a query</param>
        /// <param name="query">Query a ser corrida na empresa indicada</param>
        public abstract int UpdateDataEx(Company company, string query);

        /// <summary>
        /// Retorna as linhas com os parameters passados
        /// </summary>
        /// <param name="parameters">Parametros para obter as linhas</param>
        /// <param name="progress">Quando indicado indica o progresso de leitura dos registos</param>
        /// <param name="cancelArgs">Quando indicado permite cancelar a leitura de dados</param>
        /// <returns>Retorna as linhas com os parameters passados</returns>
        public virtual List<LinhaProcIsentarIncExtra> GetLinhasIsentarIncExtra(GetLinhasIsentarIncExtraParameters parameters, out string avisos, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            // Holds the lines of every company, in company order and then in the query's
            // Funcionario order.
            List<LinhaProcIsentarIncExtra> linhas = new List<LinhaProcIsentarIncExtra>();
            // Format string: {0} year, {1} month, {2} the 0/1 subsidy flag, {3} the quoted absence
            // list. Inicio and Fim are where the period overlaps the absence;
            // @Ano*10000+@Mes*100+1 gives the yyyymmdd text of the month's first day, which style
            // 112 parses, and SSTX keeps the newest rate applied by then. FaltasOutrosMeses is the
            // discount from earlier months, FL, and is 0 for deferred calculation.
            string query = @"
DECLARE @Ano INT
DECLARE @Mes INT
DECLARE @SubMag INT
DECLARE @MostraValorZero BIT
SET @Ano = {0}; SET @Mes = {1}; SET @SubMag = {2};

SELECT	M.Funcionario, F.Nome
	, Inicio = CASE WHEN PD.DataInicio > FCB.DataInicial THEN PD.DataInicio ELSE FCB.DataInicial END
	, Fim = CASE WHEN PD.DataFim > FCB.DataFinal THEN FCB.DataFinal ELSE PD.DataFim END
	, M.NumProc, M.IdLinha, M.CodMov
	, M.SegSocial, PercentagemEmpresa = SSTX.PercEmpresa
	, PercentagemFuncionario = SSTX.PercFuncionario
	, M.Valor, M.ValorSujeitoSegSocial, M.ValorSegSocialEntPatronal
	, M.TipoVenc, Natureza = CASE WHEN @SubMag = 0 THEN R.MagneticoSegSocialVencimento ELSE CASE M.TipoVenc WHEN 2 THEN 'F' WHEN 3 THEN 'N' ELSE R.MagneticoSegSocialVencimento END END
	, R.LinhaIndividual, M.Origem
	, M.Ano, M.MesFiscal, M.AnoReferencia, M.MesFiscalReferencia
	, M.CalculoDiferido
    , FaltasOutrosMeses = CASE WHEN M.CalculoDiferidoActivo = 0 THEN ROUND(ISNULL(FL.ValorDescontado, 0) + ISNULL(FL2.ValorDescontado, 0) - ROUND(ISNULL(FL2.ValorDescontado, 0), 2), 2) ELSE 0 END

FROM	MovimentosFuncionarios M
        INNER JOIN Funcionarios F ON M.Funcionario = F.Codigo
		INNER JOIN PeriodoDetalhado PD ON M.Periodo = PD.Periodo AND M.AnoReferencia = PD.Ano AND M.MesFiscalReferencia = PD.MesFiscal AND PD.NumPeriodo = M.PeriodoReferencia  
		INNER JOIN FuncComplementosBaixa FCB ON M.Funcionario = FCB.Funcionario AND NOT(FCB.DataFinal < PD.DataInicio OR FCB.DataInicial > PD.DataFim) AND FCB.Ausencia IN  ('{3}')
		INNER JOIN (SELECT Remuneracao, MagneticoSegSocialVencimento, TipoTabela = 1, LinhaIndividual
					  FROM Remuneracoes R 
					UNION ALL 
					SELECT HorasExtra, MagneticoSegSocialVencimento, TipoTabela = 2, LinhaIndividual = 0
					FROM HorasExtras R
					) R ON R.Remuneracao = M.CodMov AND M.TipoTabela = R.TipoTabela
		INNER JOIN
            (
			    SELECT SegSocial, PercEmpresa, PercFuncionario, ROWNO = ROW_NUMBER() OVER (PARTITION BY SegSocial ORDER BY DataAplicacao DESC)
			    FROM SegSocialDescontos 
			    WHERE DataAplicacao <= CONVERT(DATETIME, CAST(@Ano * 10000 + @Mes * 100 + 1 AS NVARCHAR(8)), 112)
			) SSTX ON SSTX.ROWNO = 1 AND M.SegSocial = SSTX.SegSocial
		LEFT JOIN (
				SELECT Funcionario, NumProc, IdLinhaProc, CodMov, ValorDescontado = SUM(ValorDescontado)
				FROM   ValoresDescontadosFaltas VDF
					   CROSS JOIN ParametrosRHP P
					   INNER JOIN RemuneracoesDescontos RD ON VDF.CodMov = RD.Remuneracao AND RD.Desconto = P.CodSegSocial
				WHERE  YEAR(Data) * 100 + MONTH(Data) < @Ano * 100 + @Mes
				GROUP BY Funcionario, NumProc, IdLinhaProc, CodMov
				) FL ON M.NumProc = FL.NumProc AND M.IdLinha = FL.IdLinhaProc AND M.CodMov = FL.CodMov AND M.Funcionario = FL.Funcionario
		LEFT JOIN (
				SELECT Funcionario, NumProc, IdLinhaProc, CodMov, ValorDescontado = SUM(ValorDescontado)
				FROM   ValoresDescontadosFaltas VDF
					   CROSS JOIN ParametrosRHP P
					   INNER JOIN RemuneracoesDescontos RD ON VDF.CodMov = RD.Remuneracao AND RD.Desconto = P.CodSegSocial
				WHERE  YEAR(Data) * 100 + MONTH(Data) = @Ano * 100 + @Mes
				GROUP BY Funcionario, NumProc, IdLinhaProc, CodMov
				) FL2 ON M.NumProc = FL2.NumProc AND M.IdLinha = FL2.IdLinhaProc AND M.CodMov = FL2.CodMov AND M.Funcionario = FL2.Funcionario

WHERE M.Ano = @Ano AND M.MesFiscal = @Mes";
            // The appended branch adds one reversing row for each earlier month with absence
            // discounts on a movement line. It must keep the first branch's 23 columns in the same
            // order, since the first branch's names are the ones the row reader uses.
            if (parameters.PPAAcertos)
            {
                // Example: a 100 discount on a line with Valor 1000, ValorSujeitoSegSocial 800 and
                // PercEmpresa 23.75 gives Valor -100, ValorSujeito -80 and a charge of -19. When
                // Valor is 0 the divisor is 1. IdLinha is -1, and the reference year and month
                // come from the discount's date.
                query += @"
UNION ALL

SELECT	M.Funcionario, F.Nome
	, Inicio = CASE WHEN PD.DataInicio > FCB.DataInicial THEN PD.DataInicio ELSE FCB.DataInicial END
	, Fim = CASE WHEN PD.DataFim > FCB.DataFinal THEN FCB.DataFinal ELSE PD.DataFim END
	, M.NumProc, -1 -- M.IdLinha
	, M.CodMov
	, M.SegSocial, PercentagemEmpresa = SSTX.PercEmpresa
	, PercentagemFuncionario = SSTX.PercFuncionario
	, Valor = Round(FL.ValorDescontado, 2) * -1, ValorSujeitoSegSocial = Round(FL.ValorDescontado * M.ValorSujeitoSegSocial / (CASE WHEN M.Valor <> 0 THEN M.Valor ELSE 1 END), 2) * -1
    , ValorSegSocialEntPatronal = Round(FL.ValorDescontado * M.ValorSujeitoSegSocial / (CASE WHEN M.Valor <> 0 THEN M.Valor ELSE 1 END) * -1 * SSTX.PercEmpresa / 100, 2)
	, M.TipoVenc, Natureza = CASE WHEN @SubMag = 0 THEN R.MagneticoSegSocialVencimento ELSE CASE M.TipoVenc WHEN 2 THEN 'F' WHEN 3 THEN 'N' ELSE R.MagneticoSegSocialVencimento END END
	, R.LinhaIndividual, M.Origem
	, M.Ano, M.MesFiscal, Fl.Ano, Fl.Mes
	, M.CalculoDiferido, FaltasOutrosMeses = 0

FROM	MovimentosFuncionarios M
		INNER JOIN (
				SELECT Funcionario, NumProc, IdLinhaProc, YEAR(Data) Ano, MONTH(Data) Mes, CodMov, ValorDescontado = SUM(ValorDescontado)
				FROM   ValoresDescontadosFaltas VDF
					   CROSS JOIN ParametrosRHP P
					   INNER JOIN RemuneracoesDescontos RD ON VDF.CodMov = RD.Remuneracao AND RD.Desconto = P.CodSegSocial
				GROUP BY Funcionario, NumProc, IdLinhaProc, CodMov, YEAR(Data), MONTH(Data)
				) FL ON M.NumProc = FL.NumProc AND M.IdLinha = FL.IdLinhaProc AND M.CodMov = FL.CodMov AND M.Funcionario = FL.Funcionario
        INNER JOIN Funcionarios F ON M.Funcionario = F.Codigo
		INNER JOIN (SELECT Periodo, Ano, MesFiscal,  DataInicio = MIN(DataInicio), DataFim = MAX(DataFim), DiasProcessamentoFixo30 = SUM(DiasProcessamentoFixo30)
					FROM PeriodoDetalhado
					GROUP BY Periodo, Ano, MesFiscal
					) PD ON M.Periodo = PD.Periodo AND FL.Ano = PD.Ano AND FL.Mes = PD.MesFiscal
		INNER JOIN FuncComplementosBaixa FCB ON M.Funcionario = FCB.Funcionario AND NOT(FCB.DataFinal < PD.DataInicio OR FCB.DataInicial > PD.DataFim) AND FCB.Ausencia IN  ('{3}')
		INNER JOIN Remuneracoes R ON R.Remuneracao = M.CodMov
		INNER JOIN
            (
			    SELECT SegSocial, PercEmpresa, PercFuncionario, ROWNO = ROW_NUMBER() OVER (PARTITION BY SegSocial ORDER BY DataAplicacao DESC)
			    FROM SegSocialDescontos 
			    WHERE DataAplicacao <= CONVERT(DATETIME, CAST(@Ano * 10000 + @Mes * 100 + 1 AS NVARCHAR(8)), 112)
			) SSTX ON SSTX.ROWNO = 1 AND M.SegSocial = SSTX.SegSocial

WHERE M.CalculoDiferidoActivo = 0 AND M.Ano = @Ano AND M.MesFiscal = @Mes AND FL.Ano * 100 + FL.Mes < @Ano * 100 + @Mes ";
            }
            // Appended last so that it orders the whole UNION ALL rather than one branch.
            query += " ORDER BY Funcionario ";

            int num = parameters.Companies.Count();
            int n = 0;
            // Each company's share of the bar: with 4 companies, 25. With no companies the decimal
            // division throws DivideByZeroException before any query runs.
            decimal barVal = 100M / num;


            StringBuilder sbErros = new StringBuilder();

            foreach (var company in parameters.Companies)
            {
                try
                {
                    // Single quotes inside each code are doubled and a null code becomes empty,
                    // then the codes are joined with ',' so that IN ('{3}') reads 'A','B'.
                    // AgruparSubsidios sets @SubMag to 1, which maps TipoVenc 2 to F and 3 to N.
                    string queryCompany = string.Format(query, parameters.Ano, parameters.Mes, parameters.AgruparSubsidios ? 1 : 0, string.Join("','", parameters.Ausencias.Select(ausencia => (ausencia ?? string.Empty).Replace("'", "''"))));

                    // GetData takes the company code, while the update methods take the Company
                    // object.
                    var data = GetData(company.Codigo, queryCompany);
                    int numRows = data.Rows.Count;
                    int countRow = 0;

                    foreach (DataRow row in data.Rows)
                    {
                        // The direct casts need the exact column types (NumProc int, TipoVenc
                        // smallint, dates as DateTime), so a NULL or another type throws and that
                        // company is reported in avisos.
                        LinhaProcIsentarIncExtra linha = new LinhaProcIsentarIncExtra()
                        {
                            Empresa = company.Codigo,
                            Funcionario = (string)row["Funcionario"],
                            Remuneracao = (string)row["CodMov"],
                            Nome = (string)row["Nome"],
                            DataInicial = (DateTime)row["Inicio"],
                            DataFinal = (DateTime)row["Fim"],
                            Valor = Convert.ToDecimal(row["Valor"]),
                            ValorSujeito = Convert.ToDecimal(row["ValorSujeitoSegSocial"]),
                            PercEncargoAtual = Math.Round(Convert.ToDecimal(row["PercentagemEmpresa"]), 3),
                            ValorEncargoAtual = Convert.ToDecimal(row["ValorSegSocialEntPatronal"]),
                            NumProc = (int)row["NumProc"],
                            IdLinha = Convert.ToInt32(row["IdLinha"]),
                            Natureza = Convert.ToString(row["Natureza"]),
                            AnoRef = Convert.ToInt32(row["AnoReferencia"]),
                            MesRef = Convert.ToInt32(row["MesFiscalReferencia"]),
                            TipoVencimento = (short)row["TipoVenc"]
                        };

                        if (parameters.PPAAcertos)
                        {
                            // FaltasOutrosMeses is present in both query forms but is read only
                            // when the reversing branch was requested.
                            linha.ValorFaltasOutrosMeses = Convert.ToDouble(row["FaltasOutrosMeses"]);
                        }

                        // With MostrarApenasComValorSujeito set, rows with zero ValorSujeito are
                        // dropped. They still count toward progress.
                        if (!parameters.MostrarApenasComValorSujeito || linha.ValorSujeito != 0)
                        {
                            linha.Duracao = linha.DataInicial.Date.DaDuracaoPeriodo30(linha.DataFinal.Date);
                            // Fracao is Duracao over 30: for example, 15 gives 0.5.
                            linha.Fracao = (decimal)linha.Duracao / 30.0M;
                            // Example: ValorSujeito 1000 with Fracao 0.5 gives a reduced base of
                            // 500.
                            linha.ValorSujeitoReducao = Convert.ToDecimal(((double)(linha.ValorSujeito * linha.Fracao)).Arredonda(2));
                            // PercEncargoAtual 23.75 with Percentagem 20 gives 23.75 - 4.75 =
                            // 19.0.
                            linha.PercEncargoReduz = Convert.ToDecimal(((double)(linha.PercEncargoAtual - (linha.PercEncargoAtual * parameters.Percentagem / 100.00M))).Arredonda(1));
                            // Reduced charge on the reduced base: 500 × 19 / 100 = 95.
                            linha.ValorEncargoReduz = Convert.ToDecimal(((double)(linha.ValorSujeitoReducao * linha.PercEncargoReduz / 100.00M)).Arredonda(2));
                            // The rest of the base keeps the current rate: (1000 - 500) × 23.75 /
                            // 100 = 118.75, so NovoEncargoTotal becomes 213.75.
                            linha.ValorEncargoNormal = Convert.ToDecimal(((double)((linha.ValorSujeito - linha.ValorSujeitoReducao) * linha.PercEncargoAtual / 100.00M)).Arredonda(2));
                            linha.NovoEncargoTotal = linha.ValorEncargoNormal + linha.ValorEncargoReduz;

                            int origem = Convert.ToInt32(row["Origem"]);
                            // Natureza P changes to 6 only when the reference month comes before
                            // the processed month and Origem is 1 or 2. A MesRef outside 1 to 12
                            // makes new DateTime throw, and that company is reported.
                            if (linha.Natureza == "P" && new DateTime(linha.AnoRef, linha.MesRef, 1) < new DateTime(parameters.Ano, parameters.Mes, 1))
                            {
                                if (origem == 2 || origem == 1)
                                {
                                    linha.Natureza = "6";
                                }
                            }

                            // Lines start selected only when they have a subject value.
                            linha.Selected = linha.ValorSujeito != 0;

                            linhas.Add(linha);
                        }

                        countRow++;

                        // Company n's slice plus this row's share of it: barVal 25, n 1, 200 rows
                        // and row 100 give 25 + 12.5, so 37.
                        if (progress != null)
                            progress(this, new ProgressChangedEventArgs((int)((barVal * n) + (barVal / numRows) * countRow), company.Codigo));

                        // Checked after every row. The exception passes the catch filter, so the
                        // method ends without returning the lines.
                        if (cancelArgs != null && cancelArgs.Cancel)
                            throw new OperationCanceledException();
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // A failure is recorded in avisos and the loop goes on to the next company;
                    // lines already added for that company stay in the list. Cancellation ends
                    // the run.
                    sbErros.AppendLine(string.Format("Ocorreu um erro ao ler os dados para a empresa {0}: {1}.", company.Codigo, ex.Message));
                }

                // Advances even after a failed company, so the later slices stay aligned.
                n++;
            }

            // Empty when every company was read.
            avisos = sbErros.ToString();
            return linhas;
        }

        /// <summary>
        /// Agrupa os movimentos duplicados de todos os movimentos de todos os funcionários para um determinado mês e ano das empresas indicadas
        /// </summary>
        /// <param name="companies">Empresas onde terão de ser efetuados os agrupamentos</param>
        /// <param name="ano">Ano de onde vão ser retirados os movimentos para agrupar</param>
        /// <param name="mes">Mês de onde vão ser retirados os movimentos para agrupar</param>
        /// <param name="progress">Quando indicado indica o progresso dos agrupamentos efetuados</param>
        /// <param name="cancelArgs">Quando indicado permite cancelar os agrupamentos</param>
        public void AgrupaMovimentosDri(List<Company> companies, int ano, int mes, bool all, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs, string funcionario = null)
        {
            StringBuilder sbErros = new StringBuilder();

            int erros = 0;
            // Each company adds this share once its call has finished or failed: with 3 companies,
            // about 33.3 each.
            double barVal = 100.0 / companies.Count;
            double valor = 0;

            foreach (Company company in companies)
            {
                try
                {
                    // Errors are collected so that the remaining companies are still grouped.
                    AgrupaMovimentosDri(company, ano, mes, all, funcionario);
                }
                catch (Exception ex)
                {
                    sbErros.AppendLine(string.Format("{0} - Erro ao efetuar agrupamento: {1}.", company.Codigo, ex.Message));
                    erros++;
                }

                valor += barVal;

                if (progress != null)
                    progress(this, new ProgressChangedEventArgs((int)valor, company.Codigo));

                // Cancelling skips the combined error exception below for companies that already
                // failed.
                if (cancelArgs != null && cancelArgs.Cancel)
                    throw new OperationCanceledException();
            }

            // Every failure is raised together, after the companies that succeeded have already
            // been changed.
            if (erros > 0)
                throw new Exception(sbErros.ToString());
        }

        public virtual void AgrupaMovimentosDri(Company company, int ano, int mes, bool all, string funcionario = null)
        {
            // When all is false, only one employee's rows are touched, so the code is required.
            if (!all && string.IsNullOrWhiteSpace(funcionario))
                throw new InvalidOperationException("Para agrupar movimentos de um funcionário é necessário indicar o código do funcionário.");

            // Recomputes the employee contribution from ValorRem and TaxaFuncionario before the
            // merge sums it: 1000 at 11 gives 110. The formats pad the year to four digits and the
            // month to two. This first part is formatted now, so the later string.Format finds no
            // other braces in it.
            string query = string.Format("UPDATE CadastroSegSocial SET ValorContribFuncionario = ValorRem * TaxaFuncionario / 100 WHERE MesMapa = '{0:0000}{1:00}' ", ano, mes);
            if (!all)
                query += string.Format(" AND Funcionario = '{0}'", funcionario.Replace("'", "''"));
            // Merges rows that agree on every grouped column. The row with the lowest Chave
            // receives the sums, then the delete keeps only ROWNO 1 of each partition. ROW_NUMBER
            // orders by Chave after the partition columns, so ROWNO 1 is that same lowest-Chave
            // row, and the GROUP BY and PARTITION BY lists must stay identical. @@ROWCOUNT is read
            // right after the merge UPDATE, so the delete runs only when some group had more than
            // one row. DiasTrabalho is summed with its sign and stored as an absolute value capped
            // at 30, with the sign in SinalDias: 20 and a '-' 5 give 15 with sign '0'. A ValorRem
            // of 1234.56 is written to ValorRemTxt as 000123456, and one of -1234.56 the same, with
            // its sign in SinalRem.
            query += @"
UPDATE C SET
	C.ValorRem					= A.ValorRem,
	C.ValorRemTxt				= REPLACE(STR(ABS(A.ValorRem) * 100, 9, 0),' ','0'),
	C.ValorContribFuncionario	= A.ValorContribFuncionario,
	C.ValorContribEmpresa		= A.ValorContribEmpresa,
	C.NumDiasIsento				= A.NumDiasIsento,
	C.ValorIsentoSubsAlim		= A.ValorIsentoSubsAlim,
	C.ValorSeguros				= A.ValorSeguros,
	C.DiasTrabalho				= CASE WHEN ABS(A.DiasTrabalho) > 30 THEN 30 ELSE ABS(A.DiasTrabalho) END,
	C.SinalDias					= CASE WHEN A.DiasTrabalho < 0 THEN '-' ELSE '0' END,
	C.SinalRem					= CASE WHEN A.ValorRem < 0 THEN '-' ELSE '0' END,
	C.Editado					= A.Editado 
FROM CadastroSegSocial C
	INNER JOIN 
		(SELECT Chave = MIN(Chave)
			, ValorRem = ROUND(SUM(ValorRem),5)
			, ValorContribFuncionario = ROUND(SUM(ValorContribFuncionario),5)
			, ValorContribEmpresa = ROUND(SUM(ValorContribEmpresa),5)
			, NumDiasIsento = SUM(NumDiasIsento)
            , ValorIsentoSubsAlim = ROUND(SUM(ValorIsentoSubsAlim),5)
			, ValorSeguros = ROUND(SUM(ValorSeguros),5)
			, DiasTrabalho = SUM(DiasTrabalho * CASE WHEN SinalDias = '-' THEN -1 ELSE 1 END)
			, Editado = MAX(CASE WHEN Editado = 1 THEN 1 ELSE 0 END) 
		FROM CadastroSegSocial
        {0}
		GROUP BY SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome
		  , DataNascimento, TipoBeneficiario, NumBeneficiario, MesMapa, DataRemuneracao, Natureza, TaxaFuncionario
		  , TaxaEmpresa,  Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao
		HAVING COUNT(*) > 1
	) AS A ON A.Chave = C.Chave

IF @@ROWCOUNT > 0
DELETE S 
FROM   CadastroSegSocial S 
	   INNER JOIN (
		SELECT ROWNO = ROW_NUMBER() 
			OVER (
				PARTITION BY SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome
							,DataNascimento, TipoBeneficiario, NumBeneficiario, MesMapa, DataRemuneracao, Natureza, TaxaFuncionario
							,TaxaEmpresa,  Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao
					ORDER BY SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome
							,DataNascimento, TipoBeneficiario, NumBeneficiario, MesMapa, DataRemuneracao, Natureza, TaxaFuncionario
							,TaxaEmpresa,  Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao
							,Chave
				)
		  , Chave
		FROM CadastroSegSocial C
		{0}
		) X ON S.Chave = X.Chave AND X.ROWNO > 1";

            // The same filter is placed in both {0} spots, so the GROUP BY and the ROW_NUMBER pass
            // see the same rows. Otherwise the delete could remove rows that were never summed.
            string filtro = $"\t\tWHERE Ano = {ano} And MesMapa = '{ano:0000}{mes:00}'";

            if (!all)
                filtro += string.Format(" AND Funcionario = '{0}'", funcionario.Replace("'", "''"));

            // queryFinal runs the contribution update, the merge and the delete as one batch.
            string queryFinal = string.Format(query, filtro);
            UpdateData(company, queryFinal);

            // Merged, edited P rows with no working days become Natureza 6. Natureza is a grouping
            // column, so this can create new duplicates with rows that are already 6.
            query = string.Format("UPDATE CadastroSegSocial SET Natureza = '6' WHERE MesMapa = '{0:0000}{1:00}' AND DiasTrabalho = 0 AND Editado = 1 AND Natureza = 'P' ", ano, mes);
            if (!all)
                query += string.Format(" AND Funcionario = '{0}'", funcionario.Replace("'", "''"));

            // When UpdateDataEx returns a positive count, the whole batch runs again to merge
            // those new duplicates and to recompute their contributions.
            if (UpdateDataEx(company, query) > 0)
            {
                UpdateData(company, queryFinal);
            }
        }

        /// <summary>
        /// Retorna as linhas com os parameters passados
        /// </summary>
        /// <param name="parameters">Parametros para obter as linhas</param>
        /// <param name="progress">Quando indicado indica o progresso de leitura dos registos</param>
        /// <param name="cancelArgs">Quando indicado permite cancelar a leitura de dados</param>
        /// <returns>Retorna as linhas com os parameters passados</returns>
        public virtual List<LinhaGerarDR> GetLinhasGerarDR(GetLinhasGerarDR parameters, out string avisos, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            // {0} is the year and {1} the month. TaxaNormal is the newest SegSocialDescontos rate
            // at the first day of DataRemuneracao, or TaxaEmpresa if there is none. Rows at or
            // before the fixed cutoff use TaxaEmpresa for both rates and have Act 0. Example:
            // ValorRem 1000 at employee rate 11, TaxaEmpresa 11.9 and TaxaNormal 23.75 gives
            // Funcionario 110, EncargoReduzido 119, EncargoNormal 237.5, TotalReduzido 229 and
            // TotalNormal 347.5. Grouping by the constant Grp folds every rate group into one row,
            // and a month with no rows returns none.
            string query = @"
SELECT Funcionario = SUM(ValorFuncionario)
	 , EncargoReduzido = SUM(ValorEncargoReduzido)
     , EncargoNormal = SUM(ValorEncargoNormal)
 	 , TotalReduzido = SUM(ValorFuncionario) + SUM(ValorEncargoReduzido)
	 , TotalNormal = SUM(ValorFuncionario) + SUM(ValorEncargoNormal)
	 , TotalRem = SUM(ValorRem)
     , LinhasReduzidas = SUM(CASE WHEN TaxaNormal > TaxaEmpresa THEN Linhas ELSE 0 END)
FROM (
	SELECT ValorFuncionario = TaxaFuncionario / 100 * SUM(ValorRem)
		, ValorEncargoReduzido = TaxaEmpresa / 100 * SUM(ValorRem)
		, ValorEncargoNormal = TaxaNormal / 100 * SUM(ValorRem)
        , TaxaEmpresa, TaxaNormal
		, ValorRem = SUM(ValorRem)
        , Linhas = SUM(CASE WHEN Act = 1 AND TaxaEmpresa < TaxaNormal THEN 1 ELSE 0 END), Grp = 0
FROM (
		SELECT CSS.TaxaEmpresa
			 , TaxaNormal = IsNull((SELECT TOP 1 SSD.PercEmpresa
						FROM SegSocialDescontos SSD
						WHERE SSD.SegSocial = CSS.SegSocial AND SSD.DataAplicacao <= CONVERT(DATETIME, CAST(DataRemuneracao + '01' AS NVARCHAR(8)), 112) 
						ORDER BY DataAplicacao DESC), CSS.TaxaEmpresa)
			 , CSS.ValorRem
			 , CSS.TaxaFuncionario
			 , Act = 1
		FROM CadastroSegSocial CSS
		WHERE CSS.Ano = {0} AND CSS.MesMapa = '{0:0000}{1:00}'
			  AND CAST(CSS.DataRemuneracao AS int) > CAST('202007' AS int)
		UNION ALL
		SELECT CSS.TaxaEmpresa
			 , CSS.TaxaEmpresa
			 , CSS.ValorRem
			 , CSS.TaxaFuncionario
			 , Act = 0
		FROM CadastroSegSocial CSS
		WHERE CSS.Ano = {0} AND CSS.MesMapa = '{0:0000}{1:00}'
			 AND CAST(CSS.DataRemuneracao AS int) <=  CAST('202007' AS int)
	) T 
GROUP By TaxaEmpresa, TaxaNormal, TaxaFuncionario
) T GROUP By Grp
";
            List<LinhaGerarDR> res = new List<LinhaGerarDR>();

            int num = parameters.Companies.Count();
            decimal n = 0;
            // With no companies the decimal division throws before any query.
            decimal barVal = 100M / num;

            StringBuilder sbErros = new StringBuilder();

            foreach (var company in parameters.Companies)
            {
                try
                {
                    string queryCompany = string.Format(query, parameters.Ano, parameters.Mes);

                    var data = GetData(company.Codigo, queryCompany);

                    // Normally one row per company, the folded totals; zero rows adds no line.
                    foreach (DataRow row in data.Rows)
                    {
                        LinhaGerarDR linha = new LinhaGerarDR()
                        {
                            Company = company,
                            Funcionario = Convert.ToDouble(row["Funcionario"]),
                            TotalRem = Convert.ToDouble(row["TotalRem"]),
                            EncargoReduzido = Convert.ToDouble(row["EncargoReduzido"]),
                            EncargoNormal = Convert.ToDouble(row["EncargoNormal"]),
                            TotalReduzido = Convert.ToDouble(row["TotalReduzido"]),
                            TotalNormal = Convert.ToDouble(row["TotalNormal"]),
                            NumLinhasReduzidas = Convert.ToInt32(row["LinhasReduzidas"])
                        };

                        res.Add(linha);
                    }

                    // The increment sits inside the try, so only companies that were read move the
                    // bar.
                    n += barVal;

                    if (progress != null)
                        progress(this, new ProgressChangedEventArgs((int)n, company.Codigo));

                    // Tested once per company after its rows are added. OperationCanceledException
                    // passes the catch filter and ends the run.
                    if (cancelArgs != null && cancelArgs.Cancel)
                        throw new OperationCanceledException();
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    sbErros.AppendLine(string.Format("Ocorreu um erro ao ler os dados para a empresa {0}: {1}.", company.Codigo, ex.Message));
                }
            }

            // Lists one message for each company whose query or conversion failed.
            avisos = sbErros.ToString();
            return res;
        }
    }
}
