/*
 * Prepares a monthly Social Security declaration for each company in a batch, and offers helpers
 * that list employees and patch company databases. For each company, GerarDR runs a fixed sequence
 * of SQL updates on the map month's CadastroSegSocial rows inside one transaction. The sequence
 * restores employer rates on marked rows, restores names from Funcionarios, groups movements and
 * caps 'P' days at 30, then calls GerarDrEmpresa, which receives the file options and returns
 * warnings. The transaction is then committed or rolled back according to the Commit flag.
 * GerarDR, the list form of LimpaNomeFuncionariosDRI and GetFuncionarios all report integer
 * percentage progress per company, and each throws OperationCanceledException once the caller has
 * set Cancel.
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
        /// <summary>
        /// Processes each map in parameters.Movimentos in turn, each in its own company
        /// transaction, and concatenates every company's warnings into avisos. A failure rolls back
        /// only the current company and stops the batch. Companies already processed keep whatever
        /// their Commit setting left.
        /// </summary>
        public virtual void GerarDR(GerarDRParameters parameters, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs, out string avisos)
        {
            // A single output file needs a name up front. With one file per company,
            // FolderOrFileName is passed on unchecked.
            if (parameters.FileOptions.SingleFile && string.IsNullOrWhiteSpace(parameters.FileOptions.FolderOrFileName))
                throw new ArgumentOutOfRangeException("FileOptions.FileName", "Não foi indicado o nome do ficheiro");

            avisos = string.Empty;

            // With three maps each step is 33.33, reported as 33, 66 and 100 after truncation. An
            // empty list makes the step infinite, but the loop then never runs.
            double stepSize = 100.0 / parameters.Movimentos.Count(); // Dividir em 100 para ficar a percentagem
            double progressValue = 0; // Acumulador para pérmitir valores decimais


            foreach (var mapa in parameters.Movimentos)
            {               
                // Restores the employer rate to the latest PercEmpresa for the row's scheme dated
                // on or before the first day of its remuneration month, then recomputes the
                // contribution: a rate of 23.75 on 1000 gives 237.5. Only rows of the map month
                // with a remuneration month after 202007 and a rate below that figure change. In
                // the format string, {0} is the year and '{0:0000}{1:00}' builds MesMapa, so 2021
                // and 3 give '202103'.
                string repor30DiasEmpresaSql = @"UPDATE CS 
    SET CS.TaxaEmpresa = T.TaxaNormal, CS.ValorContribEmpresa = T.TaxaNormal / 100 * CS.ValorRem 
FROM CadastroSegSocial CS
INNER JOIN
	(SELECT CSS.Chave, CSS.TaxaEmpresa, 
	TaxaNormal = (SELECT TOP 1 SSD.PercEmpresa
					FROM SegSocialDescontos SSD
					WHERE SSD.SegSocial = CSS.SegSocial AND SSD.DataAplicacao <= CONVERT(DATETIME, CAST(DataRemuneracao + '01' AS NVARCHAR(8)), 112) 
					ORDER BY DataAplicacao DESC
	)
	FROM CadastroSegSocial CSS
	WHERE CSS.Ano = {0} AND CSS.MesMapa = '{0:0000}{1:00}'
          AND CAST(CSS.DataRemuneracao AS int) > CAST('202007' AS int)
	) T ON CS.Chave = T.Chave
WHERE CS.TaxaEmpresa < T.TaxaNormal";
                
                // Appended to the outer WHERE, so only rows whose Nome starts with '®' are
                // restored.
                if (parameters.ReporApenasRetoma)
                    repor30DiasEmpresaSql += " AND Nome LIKE '®%'";

                string repor10DiasEmpresaSql = String.Empty;
                // Before December 2021 the '¶' rows get half the normal rate rounded to one
                // decimal, so 23.75 becomes 11.9. From that month on they get the full latest
                // rate, and the query is otherwise the same.
                if (new DateTime(parameters.Ano, parameters.Mes, 1) < new DateTime(2021, 12, 1))
                {
                    repor10DiasEmpresaSql = @"UPDATE CS 
    SET CS.TaxaEmpresa = T.TaxaReduzida, CS.ValorContribEmpresa = T.TaxaReduzida / 100 * CS.ValorRem 
FROM CadastroSegSocial CS
INNER JOIN
	(SELECT CSS.Chave, CSS.TaxaEmpresa, 
	TaxaReduzida = ROUND((SELECT TOP 1 SSD.PercEmpresa
					FROM SegSocialDescontos SSD
					WHERE SSD.SegSocial = CSS.SegSocial AND SSD.DataAplicacao <= CONVERT(DATETIME, CAST(DataRemuneracao + '01' AS NVARCHAR(8)), 112) 
					ORDER BY DataAplicacao DESC
	) / 2, 1)
	FROM CadastroSegSocial CSS
	WHERE CSS.Ano = {0} AND CSS.MesMapa = '{0:0000}{1:00}'
          AND CAST(CSS.DataRemuneracao AS int) > CAST('202007' AS int)
	) T ON CS.Chave = T.Chave
WHERE CS.TaxaEmpresa < T.TaxaReduzida AND Nome LIKE '¶%'";
                }
                else
                {
                    repor10DiasEmpresaSql = @"UPDATE CS 
    SET CS.TaxaEmpresa = T.TaxaReduzida, CS.ValorContribEmpresa = T.TaxaReduzida / 100 * CS.ValorRem 
FROM CadastroSegSocial CS
INNER JOIN
	(SELECT CSS.Chave, CSS.TaxaEmpresa, 
	TaxaReduzida = (SELECT TOP 1 SSD.PercEmpresa
					FROM SegSocialDescontos SSD
					WHERE SSD.SegSocial = CSS.SegSocial AND SSD.DataAplicacao <= CONVERT(DATETIME, CAST(DataRemuneracao + '01' AS NVARCHAR(8)), 112) 
					ORDER BY DataAplicacao DESC
	)
	FROM CadastroSegSocial CSS
	WHERE CSS.Ano = {0} AND CSS.MesMapa = '{0:0000}{1:00}'
          AND CAST(CSS.DataRemuneracao AS int) > CAST('202007' AS int)
	) T ON CS.Chave = T.Chave
WHERE CS.TaxaEmpresa < T.TaxaReduzida AND Nome LIKE '¶%'";

                }
                // A trivial query against the company database, run before the transaction is
                // opened.
                this.GetData(mapa.Company.Codigo, @"SELECT TOP 1 1");

                BeginTransaction();
                try
                {
                    // Order matters: employer rates are reset before names are rewritten, because
                    // both rate updates pick their rows by the '®' or '¶' prefix on Nome, and
                    // that prefix is lost once names are copied back from Funcionarios.
                    UpdateData(mapa.Company, string.Format(repor30DiasEmpresaSql, parameters.Ano, parameters.Mes));
                    UpdateData(mapa.Company, string.Format(repor10DiasEmpresaSql, parameters.Ano, parameters.Mes));

                    // Overwrites every map-month name with the employee's name from Funcionarios,
                    // which replaces any '®' or '¶' prefix.
                    LimpaNomeFuncionariosDRI(mapa.Company, parameters.Ano, parameters.Mes);

                    UpdateData(mapa.Company, string.Format("UPDATE CSS SET CSS.Nome = SUBSTRING(F.Nome, 0, 50) FROM CadastroSegSocial CSS INNER JOIN Funcionarios F ON CSS.Funcionario = F.Codigo WHERE CSS.MesMapa = '{0:0000}{1:00}'", parameters.Ano, parameters.Mes));
                    AgrupaMovimentosDri(mapa.Company, parameters.Ano, parameters.Mes, true, null);

                    // Runs inside the same transaction, so the day cap is undone along with the
                    // rest when Commit is off.
                    Fix30Dias(mapa.Company, parameters.Ano, parameters.Mes);

                    string avisosEmpresa = string.Empty;
                    GerarDrEmpresa(mapa, parameters.Ano, parameters.Mes, parameters.FileOptions.SingleFile, parameters.FileOptions.FolderOrFileName, out avisosEmpresa);
                    // The warnings are prefixed with a line such as 'Empresa 001:' and followed by
                    // a line break, so each company's block stays separate.
                    if (!string.IsNullOrWhiteSpace(avisosEmpresa))
                        avisos += string.Format("Empresa {0}: {1}{2}", mapa.Company.Codigo, Environment.NewLine, avisosEmpresa + Environment.NewLine);

                    // With Commit off, the run is a dry run: the rate, name and day updates are
                    // undone after GerarDrEmpresa has run.
                    if (parameters.Commit)
                        CommitTransaction();
                    else
                        RollBackTransaction();
                }
                catch (Exception ex)
                {
                    // Rolls back only the current company. The wrapped message names the company
                    // and keeps the original exception as InnerException.
                    RollBackTransaction();
                    throw new Exception(string.Format("Ocorreu um erro ao gerar a declaração na empresa {0}: {1}", mapa.Company.Codigo, ex.Message), ex);
                }

                progressValue += stepSize;
                if (progress != null)
                    progress(this, new ProgressChangedEventArgs((int)progressValue, mapa.Empresa));

                // Checked only after a company has been committed or rolled back, so cancelling
                // never undoes companies that are already done.
                if (cancelArgs != null && cancelArgs.Cancel)
                    throw new OperationCanceledException();
            }
            
        }


        /// <summary>
        /// Runs the name reset for each company, collecting failures instead of stopping. Once all
        /// companies have been tried, it throws one exception listing every failed company.
        /// Progress is reported after each company, whether it failed or not.
        /// </summary>
        public void LimpaNomeFuncionariosDRI(List<Company> companies, int ano, int mes, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            var erros = new StringBuilder();
            int numErros = 0;

            double stepSize = 100.0 / companies.Count; // Dividir em 100 para ficar a percentagem
            double progressValue = 0; // Acumulador para pérmitir valores decimais

            foreach (var company in companies)
            {
                try
                {
                    LimpaNomeFuncionariosDRI(company, ano, mes);
                }
                catch (Exception ex)
                {                    
                    erros.AppendLine(string.Format("{0} - Erro ao efetuar nome do funcionário: {1}.", company.Codigo, ex.Message));
                    numErros++;
                }

                progressValue += stepSize;
                if (progress != null)
                    progress(this, new ProgressChangedEventArgs((int)progressValue, company.Codigo));

                // Cancelling throws straight away and discards the error messages collected so
                // far.
                if (cancelArgs != null && cancelArgs.Cancel)
                    throw new OperationCanceledException();
            }

            if (numErros > 0)
                throw new Exception(erros.ToString());
        }


        public virtual void LimpaNomeFuncionariosDRI(Company company, int ano, int mes)
        {
            // SQL Server's SUBSTRING, starting at 0 with length 50, keeps at most the first 49
            // characters of F.Nome. Rows with no matching employee keep their current name.
            UpdateData(company, string.Format("UPDATE CSS SET CSS.Nome = SUBSTRING(F.Nome, 0, 50) FROM CadastroSegSocial CSS INNER JOIN Funcionarios F ON CSS.Funcionario = F.Codigo WHERE CSS.MesMapa = '{0:0000}{1:00}'", ano, mes));          
        }
        

        /// <summary>
        /// Where the 'P' rows of one employee and remuneration month add up to more than 30 days,
        /// counting '-' rows as negative, the excess is subtracted from the 'P' row with the most
        /// days. Rows of 22 and 12 days (34) become 18 and 12. Totals of 30 or less are left alone.
        /// </summary>
        private void Fix30Dias(Company company, int ano, int mes)
        {
            // LM finds the groups whose total exceeds 30, and Keys picks the 'P' row with the
            // largest signed day count in each group. Only rows found by both get 30 minus the
            // total added. Ties on the largest count have no fixed winner, because the other ORDER
            // BY terms are constant within a partition.
            UpdateData(company, string.Format(@" UPDATE CSS
SET CSS.DiasTrabalho = CSS.DiasTrabalho + (30 - LM.Dias)
FROM CadastroSegSocial CSS
INNER JOIN (SELECT Funcionario, DataRemuneracao, Dias = SUM(CASE WHEN SinalDias = '-' THEN -1 ELSE 1 END * DiasTrabalho)
			FROM	CadastroSegSocial
			WHERE	MesMapa = '{0:0000}{1:00}' AND Natureza = 'P'
			GROUP BY Funcionario, DataRemuneracao
			HAVING SUM(CASE WHEN SinalDias = '-' THEN -1 ELSE 1 END * DiasTrabalho) > 30) LM ON CSS.Funcionario = LM.Funcionario AND CSS.DataRemuneracao = LM.DataRemuneracao 
INNER JOIN (
	SELECT *
	FROM (
		SELECT Funcionario, DataRemuneracao, Chave, DiasTrabalho
				, RowNo = ROW_NUMBER() OVER (PARTITION BY Funcionario, DataRemuneracao ORDER BY Funcionario, DataRemuneracao, CASE WHEN SinalDias = '-' THEN -1 ELSE 1 END * DiasTrabalho DESC)
		FROM	CadastroSegSocial 
		WHERE	MesMapa = '{0:0000}{1:00}' AND Natureza = 'P'
	) x WHERE RowNo = 1 ) Keys ON CSS.Funcionario = Keys.Funcionario AND CSS.DataRemuneracao = Keys.DataRemuneracao AND CSS.Chave = Keys.Chave
WHERE CSS.MesMapa = '{0:0000}{1:00}' ", ano, mes));
        }

        public enum DomicilioFiscal
        {
            Continente,
            Açores,
            Madeira
        }


        /// <summary>
        /// An iterator, so no query runs until enumeration reaches each company. Only employees
        /// whose situation type is below 2 are listed. An absence counts when it overlaps
        /// dataInicio to dataFim by date, with times dropped through the FLOOR cast.
        /// </summary>
        public IEnumerable<Employee> GetFuncionarios(IEnumerable<Company> companies, DateTime dataInicio, DateTime dataFim, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            int workDone = 0;

            foreach (var company in companies)
            {
                // Tables are prefixed with company.DBName, so the query reads that company's
                // database by name. An employee with several overlapping absences comes back as
                // one row per absence.
                DataTable dtEmployees = this.GetData(company.Codigo, string.Format(@"SELECT F.Codigo, F.Nome, Est = E.Estabelecimento + ' - ' + E.Nome
, Dep = CASE WHEN D.Departamento IS NULL THEN '<Indefinido>' ELSE  D.Departamento + ' - ' + D.Descricao END
, TPes = CASE WHEN P.Tipo IS NULL THEN '<Indefinido>' ELSE P.Tipo + ' - ' + P.Descricao END
, Cat = CASE WHEN C.Categoria IS NULL THEN '<Indefinido>' ELSE C.Categoria + ' - ' + C.Descricao END
, FCB.Ausencia, FCB.DataInicial, FCB.DataFinal, EstadoDesc = ISNULL(CASE FCB.Estado WHEN 1 THEN 'Introduzida' WHEN 2 THEN 'Prorrogada' WHEN 3 THEN 'Terminada' END, '<Nenhum>')
, F.PertenceOrgaosSoc, NISS = F.NumBeneficiario
FROM {0}..Funcionarios F
	 INNER JOIN {0}..Situacoes S ON F.Situacao = S.Situacao AND S.Tipo < 2
	 LEFT JOIN {0}..Estabelecimentos E ON F.CodEstabelecimento = E.Estabelecimento
	 LEFT JOIN {0}..Departamentos D ON F.CodDepartamento = D.Departamento
	 LEFT JOIN {0}..TiposPessoal P ON F.TipoPessoal = P.Tipo
	 LEFT JOIN {0}..Categorias C ON F.Categoria = C.Categoria
     LEFT JOIN {0}..FuncComplementosBaixa FCB ON F.Codigo = FCB.Funcionario AND NOT(CAST(FLOOR(CAST(FCB.DataInicial AS float)) AS datetime) > '{2}' OR CAST(FLOOR(CAST(FCB.DataFinal AS float)) AS datetime) < '{1}')
ORDER BY F.Codigo
", company.DBName, dataInicio.ToSql(), dataFim.ToSql()));

                Employee employee = null;
                // Rows are ordered by F.Codigo, so an employee's rows are consecutive and a change
                // of code marks a new employee. Because employee is declared per company, the same
                // code in another company starts a new object.
                foreach (DataRow row in dtEmployees.Rows)
                {
                    // Novo Funcionario
                    if (employee == null || employee.Funcionario != Convert.ToString(row[0]))
                    {
                        employee = new Employee()
                        {
                            Empresa = company.Codigo,
                            Funcionario = Convert.ToString(row[0]),
                            Nome = Convert.ToString(row[1]),
                            Estabelecimento = Convert.ToString(row[2]),
                            Departamento = Convert.ToString(row[3]),
                            TipoPessoal = Convert.ToString(row[4]),
                            Categoria = Convert.ToString(row[5]),
                            MOE = Convert.ToBoolean(row["PertenceOrgaosSoc"]),
                            NISS = Convert.ToString(row["NISS"]),
                            Selected = true
                        };
                        // Column 6 is FCB.Ausencia, and DBNull means the left join found no
                        // overlapping absence. Estado 2 reads 'Prorrogada', and an unknown or null
                        // state reads '<Nenhum>'. Any absence unselects the employee.
                        if (!DBNull.Value.Equals(row[6]))
                        {
                            employee.AusenciaPeriodo = string.Format("'{0}' {1} de {2} a {3}", Convert.ToString(row["Ausencia"]), Convert.ToString(row["EstadoDesc"]), Convert.ToDateTime(row["DataInicial"]).ToShortDateString(), Convert.ToDateTime(row["DataFinal"]).ToShortDateString());
                            employee.Selected = false;
                        }
                        else
                            employee.AusenciaPeriodo = "<Inexistente>";

                        // The object is yielded on its first row, yet later rows of the same
                        // employee still update it. AusenciaPeriodo and Selected are complete only
                        // once enumeration moves past that employee.
                        yield return employee;
                        continue;
                    }

                    // Mesmo funcionario
                    if (!DBNull.Value.Equals(row[6]))
                    {
                        employee.AusenciaPeriodo += string.Format("\n'{0}' {1} de {2} a {3}", Convert.ToString(row["Ausencia"]), Convert.ToString(row["EstadoDesc"]), Convert.ToDateTime(row["DataInicial"]).ToShortDateString(), Convert.ToDateTime(row["DataFinal"]).ToShortDateString());
                        employee.Selected = false;
                    }
                }

                // Seen only after a whole company has been yielded.
                if (cancelArgs.Cancel)
                    throw new OperationCanceledException();

                // Integer division: with three companies, progress reads 33, 66, then 100. The
                // user state is the Company object, and companies.Count() enumerates the sequence
                // again on every call.
                if (progress != null)
                    progress(this, new ProgressChangedEventArgs((++workDone) * 100 / companies.Count(), company));
            }
        }

        /// <summary>
        /// Ensures MovimentosFuncionarios has the CDU_ValorISSEP and CDU_ValorISSEPAF fields. Each
        /// field is registered in StdCamposVar if absent, and added as a FLOAT NOT NULL column
        /// defaulting to 0 when STD_FieldExists reports it missing, so repeat calls change nothing.
        /// The trailing SELECT gives the batch a result for GetData, but the returned table is not
        /// read.
        /// </summary>
        public virtual void CheckCreateValorISSField(string company)
        {
            this.GetData(company, @"
SET NOCOUNT ON;
IF NOT EXISTS(SELECT * FROM StdCamposVar WHERE Tabela = 'MovimentosFuncionarios' AND Campo = 'CDU_ValorISSEP')
BEGIN
	INSERT INTO StdCamposVar(Tabela, Campo, Descricao, Texto, Visivel, Ordem, Pagina, ValorDefeito, Query, ExportarTTE, DadosSensiveis)
	VALUES('MovimentosFuncionarios', 'CDU_ValorISSEP', 'ValorISSEP', 'ValorISSEP', 0, 0, 0, '0', '',0,0)
END

IF (dbo.STD_FieldExists('MovimentosFuncionarios','CDU_ValorISSEP') = 0)
BEGIN
	ALTER TABLE MovimentosFuncionarios ADD CDU_ValorISSEP FLOAT NOT NULL CONSTRAINT MovimentosFuncionarios_ValorISSEP_DF DEFAULT (0)
END

IF NOT EXISTS(SELECT * FROM StdCamposVar WHERE Tabela = 'MovimentosFuncionarios' AND Campo = 'CDU_ValorISSEPAF')
BEGIN
	INSERT INTO StdCamposVar(Tabela, Campo, Descricao, Texto, Visivel, Ordem, Pagina, ValorDefeito, Query, ExportarTTE, DadosSensiveis)
	VALUES('MovimentosFuncionarios', 'CDU_ValorISSEPAF', 'CDU_ValorISSEPAF', 'CDU_ValorISSEPAF', 0, 0, 0, '0', '',0,0)
END

IF (dbo.STD_FieldExists('MovimentosFuncionarios','CDU_ValorISSEPAF') = 0)
BEGIN
	ALTER TABLE MovimentosFuncionarios ADD CDU_ValorISSEPAF FLOAT NOT NULL CONSTRAINT MovimentosFuncionarios_ValorISSEPAF_DF DEFAULT (0)
END

SET NOCOUNT OFF;
SELECT @@ROWCOUNT");
        }

        
    }
}
