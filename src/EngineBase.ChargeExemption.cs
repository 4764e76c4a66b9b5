/*
 * Recomputes employer social-security charges on payroll movements and the matching
 * social-security registry lines for one fiscal month. RemoveEncargosSegSocial groups the given
 * movements by company and then by worker. For each worker it rewrites each movement's charge at
 * the full or reduced rate, shifts amounts between registry lines, drops empty lines, and
 * refreshes the summary rows from the summed movement charges, all in one batch. After a company's
 * workers it calls FixEncargosCBL for that company alone. Both methods report progress, check the
 * cancel flag after each unit of work, and gather company failures into one exception raised at
 * the end.
 */
using DRAROTRO.HumanResources.SS2020.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DRAROTRO.HumanResources.SS2020.Engines
{
    public abstract partial class EngineBase
    {
        /// <summary>
        /// For each company, runs one summary refresh for the given year and month. A failing
        /// company is recorded and the loop goes on; the collected messages are thrown together
        /// once all companies are done.
        /// </summary>
        public virtual void FixEncargosCBL(List<Company> companies, int year, int month, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            StringBuilder errors = new StringBuilder();
            int errorCount = 0;
            // Integer division: 3 companies give a step of 33, so the last report is 99; more than
            // 100 companies give 0. An empty list throws DivideByZeroException here.
            var quantity = (int)(100 / companies.Count);
            double progressValue = 0;
            foreach (var company in companies)
            {
                try
                {

                    // Sets both value columns of each TipoTabela 3 row whose CodMov is the first
                    // CodSegSocial in ParametrosRHP. The new value is the rounded sum of
                    // ValorSegSocialEntPatronal from TipoTabela below 3 rows with the same worker,
                    // NumProc, TipoVenc and reference month. Deferred rows are bucketed by
                    // AnoReferencia and MesFiscalReferencia. Rows with no match get 0. Only rows
                    // whose rounded value differs are touched, and only for workers who have a
                    // movement dated on or before it with a non-null Ausencia, Ano from 2020 and
                    // AlteradoVBA set.
                    UpdateData(company, string.Format(@"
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
AND EXISTS(SELECT * FROM MovimentosFuncionarios MX WHERE MX.DataMov <= M.DataMov AND MX.Ausencia IS NOT NULL AND MX.Ano >= 2020 AND MX.Funcionario = M.Funcionario AND MX.AlteradoVBA = 1)
AND ROUND(IsNull(Encargos.Encargos,0),2) <> ROUND(M.ValorSegSocialEntPatronal,2)
AND M.Ano = {0} AND M.MesFiscal = {1}", year, month));
                }
                catch (Exception ex)
                {
                    errors.AppendLine(string.Format("{0} - Erro ao efetuar correção: {1}.", company.Codigo, ex.Message));
                    errorCount++;
                }

                progressValue += quantity;

                if (progress != null)
                    progress(this, new ProgressChangedEventArgs((int)progressValue, company));

                // This check sits outside the try, so cancellation is not collected as a company
                // error and stops the remaining companies.
                if (cancelArgs != null && cancelArgs.Cancel)
                    throw new OperationCanceledException();
            }

            if (errorCount > 0)
                throw new Exception(errors.ToString());
        }

        public virtual void RemoveEncargosSegSocial(UpdateIsencoesParameters parameters, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
        {
            // Step is per movement count but is added once per worker, so the bar usually ends
            // well short of 100.
            var quantidade = 100.0 / parameters.Movimentos.Count();
            StringBuilder errors = new StringBuilder();
            int errorCount = 0;
            double progressValue = 0;
            // Registry month key, for example March 2021 becomes "202103"; the same format is used
            // for mesReferencia and mesRem.
            var mesMapa = string.Format("{0:0000}{1:00}", parameters.DataDRI.Year, parameters.DataDRI.Month);

            foreach (var cm in parameters.Movimentos.GroupBy(m => m.Empresa))
            {
                // Only the code is filled in, so this Company carries just enough to target
                // UpdateData and the other calls at that company.
                var company = new Company
                {
                    Codigo = cm.Key
                };

                try
                {
                    // Agrupamento por funcionario
                    foreach (var fm in cm.GroupBy(m => m.Funcionario))
                    {
                        try
                        {

                            var sbQuery = new StringBuilder();
                            // Registry lines are loaded once per worker and changed in memory by
                            // each movement below before being written back in one go.
                            var linhasCadastro = ListaLinhasCadastro(company, fm.Key, mesMapa);

                            foreach (var movFunc in fm)
                            {
                                var mesReferencia = string.Format("{0:0000}{1:00}", movFunc.AnoRef, movFunc.MesRef);
                                double valorEncargo;

                                if (movFunc.TemDesconto)
                                {
                                    LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhasCadastro, mesReferencia, movFunc.Natureza, movFunc.PercEncargo, parameters.Taxa, movFunc.VencPropLayoff, movFunc.DiasPropLayoff, parameters.PPAPerAnteriores);
                                    // Only the part of ValorSujeito outside the layoff share is
                                    // charged at the movement's own rate: ValorSujeito 1000,
                                    // VencPropLayoff 400 and PercEncargo 20 give 600 * 20 / 100 =
                                    // 120.
                                    valorEncargo = ((movFunc.ValorSujeito - movFunc.VencPropLayoff) * (double)movFunc.PercEncargo / 100);
                                }
                                else
                                {
                                    LinhaCadastroSegSocial.MoveValorParaTaxaReduzida(linhasCadastro, mesReferencia, movFunc.Natureza, movFunc.PercEncargo, parameters.Taxa, movFunc.ValorSujeito, 0, parameters.PPAPerAnteriores);
                                    // The whole subject value is moved with zero days and charged
                                    // at the reduced rate: ValorSujeito 1000 with Taxa 10 gives
                                    // 100. The result is not rounded here.
                                    valorEncargo = ((movFunc.ValorSujeito) * (double)parameters.Taxa / 100);
                                }


                                // InvariantCulture keeps the decimal point as "." in the SQL
                                // literal whatever the machine's culture.
                                sbQuery.AppendLine(string.Format(CultureInfo.InvariantCulture, "UPDATE MovimentosFuncionarios SET ValorSegSocialEntPatronal = {0} WHERE NumProc = {1} AND IdLinha = {2};", valorEncargo, movFunc.NumProc, movFunc.IdLinha));
                            }

                            var mesRem = string.Format("{0:0000}{1:00}", parameters.Ano, parameters.Mes);

                            // Remover linhas de cadastro com valor zerado
                            foreach (var linhaCadastro in linhasCadastro)
                            {
                                // Regra normal remover se valorRem=0 and diasTrabalho = 0
                                if (linhaCadastro.ValorRem == 0 && linhaCadastro.DiasTrabalho == 0)
                                {
                                    // An empty line is kept only when it belongs to the processing
                                    // month and its Natureza is not "P"; every other empty line is
                                    // marked deleted.
                                    if (linhaCadastro.DataRemuneracao != mesRem || linhaCadastro.Natureza == "P")
                                    {
                                        linhaCadastro.SetDeleted();
                                    }
                                }
                            }
                            
                            sbQuery.AppendLine(LinhaCadastroSegSocial.GetListUpdate(linhasCadastro, mesMapa, parameters.IsV10));
                            // Recomputes the worker contribution on every registry line of this
                            // month key after the amounts moved above. The worker code has its
                            // quotes doubled for the SQL literal.
                            sbQuery.AppendLine(string.Format("UPDATE CadastroSegSocial SET ValorContribFuncionario = ValorRem * TaxaFuncionario / 100 WHERE MesMapa = '{0}' And Funcionario = '{1}'", mesMapa, (fm.Key ?? string.Empty).Replace("'", "''")));

                            // Same summary refresh as FixEncargosCBL, but limited to this worker
                            // and without the absence-movement condition.
                            var queryChaveEncargos = string.Format(@"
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
AND M.Ano = {0} AND M.Mesfiscal = {1} AND M.Funcionario = '{2}'", parameters.Ano, parameters.Mes, (fm.Key ?? string.Empty).Replace("'", "''"));

                            sbQuery.AppendLine(queryChaveEncargos);

                            // The batch runs in order, so the per-movement charges are written
                            // before the summary query sums them.
                            UpdateData(company, sbQuery.ToString());

                            if (parameters.AgrupaMovDRi)
                            {
                                AgrupaMovimentosDri(company, parameters.Ano, parameters.Mes, false, fm.Key);
                            }

                            progressValue += quantidade;

                            if (progress != null)
                                progress(this, new ProgressChangedEventArgs((int)progressValue, company.Codigo));

                            if (cancelArgs != null && cancelArgs.Cancel)
                                throw new OperationCanceledException();
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            Trace.TraceError(string.Format("Erro ao remover encargos na empresa {0} para o funcionário {1}: {2}", company.Codigo, fm.Key, ex.Message));
                            // Any worker failure stops the remaining workers of this company and is
                            // reported as a company error; later companies still run. Cancellation
                            // passes through both catches and ends the run.
                            throw new Exception(string.Format("Funcionário {0}: {1}.", fm.Key, ex.Message), ex);
                        }
                    }

                    // With a one-company list, its step is 100, so the shared handler then
                    // receives 100 with the Company object rather than its code as user state. Its
                    // errors arrive as one exception and are caught as this company's error.
                    FixEncargosCBL(new List<Company>() { company }, parameters.Ano, parameters.Mes, progress, cancelArgs);

                    Trace.TraceInformation(string.Format("{0} - UpdateEncargosSS", company.Codigo));
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    errors.AppendLine(string.Format("{0} - Erro ao efetuar correção: {1}.", company.Codigo, ex.Message));
                    errorCount++;
                }
            }

            // Raised only after every company has been tried, listing one line per failed company.
            if (errorCount > 0)
                throw new Exception("Não foi possivel atualizar em todas em empresas: " + errors.ToString());
            
        }
    }
}
