/*
 * Abstract base for the engines that read and write payroll data for a product line. Initialize
 * records the line, instance and version; those three properties have private setters, so outside
 * the class they change only through Initialize. DaRmmg returns a fixed amount for a year and
 * fiscal domicile. The two shared queries run through GetData, which takes a company code and SQL
 * text. All other operations, including transaction control, are abstract and left to each engine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using DRAROTRO.HumanResources.SS2020.Helpers;
using System.ComponentModel;
using DRAROTRO.HumanResources.SS2020.Helpers.Enums;

namespace DRAROTRO.HumanResources.SS2020.Engines
{
	public abstract partial class EngineBase
	{
		/// <summary>
		/// Clamps the int, then hands it to the enum overload, so both overloads index the same
		/// tables.
		/// </summary>
		protected double DaRmmg(int ano, int domicilioFiscal)
		{
			// Values above Madeira fall back to Continente; negative values are passed on
			// unchanged, and the array lookup below then throws IndexOutOfRangeException.
			if (domicilioFiscal > (int)DomicilioFiscal.Madeira)
			{
				domicilioFiscal = (int)DomicilioFiscal.Continente;
			}
			return DaRmmg(ano, (DomicilioFiscal)domicilioFiscal);
		}
		/// <summary>
		/// The enum's integer value is the array index, so each year's three amounts must stay in
		/// the enum's order; for example, year 2021 with value 2 returns 682.00.
		/// </summary>
		protected double DaRmmg(int ano, DomicilioFiscal domicilioFiscal)
		{
			switch (ano)
			{
				case 2020: return new double[] { 635.00, 666.75, 650.88 }[(int)domicilioFiscal];
				case 2021: return new double[] { 665.00, 698.25, 682.00 }[(int)domicilioFiscal];
				case 2022: return new double[] { 705.00, 740.25, 723.00 }[(int)domicilioFiscal];
				case 2023: return new double[] { 760.00, 798.00, 785.00 }[(int)domicilioFiscal];
				// Any year other than 2020 to 2023 throws rather than reusing the nearest year's
				// amounts.
				default: throw new ArgumentOutOfRangeException("ano");
			}
		}


		/************************ALL PROPERTIES*********************************/
		#region ALL PROPERTIES

		public int ErpVersion { get; private set; }
		public LinhaProdutos Line { get; private set; }
		public string Instance { get; private set; }
		public string ErpInstallPath { get; set; }

		public string UserName { get; set; }
		public string Password { get; set; }


		#endregion
		/************************ALL PROPERTIES********************************/

		/************************ALL METHODS************************************/
		#region ALL METHODS
		public virtual bool Initialize(LinhaProdutos line, string instance, int version)
		{
			this.Line = line;
			this.Instance = instance;
			this.ErpVersion = version;
			return true;
		}
		/// <summary>
		/// Returns false here; an engine overrides it to report true.
		/// </summary>
		public virtual bool IsPublicSector()
		{
			return false;
		}

		/// <summary>
		/// Merges the remunerations processed in the given year and fiscal month across all
		/// companies into one list keyed by code. A code seen again in a later company only gains
		/// that company in AssociatedCompanies, and the first description read is kept.
		/// </summary>
		public virtual List<ParCodigoDescricao> GetRemuneracoesProcessadas(List<Company> companies, int ano, int mes, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs)
		{
			// string.Format fills {0} with ano and {1} with mes; only movements with TipoTabela 1
			// are joined.
			string query = "SELECT DISTINCT R.Remuneracao, R.Descricao FROM Remuneracoes R " +
				"INNER JOIN MovimentosFuncionarios M ON R.Remuneracao = M.CodMov " +
				"WHERE M.TipoTabela = 1 AND M.Ano = {0} AND M.MesFiscal = {1}" +
				"ORDER BY R.Remuneracao";
			var remunerations = new List<ParCodigoDescricao>();
			var i = 0;
			foreach (var company in companies)
			{
				foreach (DataRow dr in GetData(company.Codigo, string.Format(query, ano, mes)).Rows)
				{
					// Codes are uppercased before matching, so codes that differ only in case
					// merge into one entry.
					var codRem = Convert.ToString(dr[0]).ToUpper();
					var rem = remunerations.FirstOrDefault(l => l.Codigo == codRem);
					if (rem != null)
					{
						rem.AssociatedCompanies.Add(company);
					}
					else
					{
						remunerations.Add(new ParCodigoDescricao()
						{
							Codigo = codRem,
							Descricao = Convert.ToString(dr[1]),
							AssociatedCompanies = new List<Company>() { company }
						});
					}
				}
				i++;
				// Percent of companies done, e.g. after 2 of 3 companies (int)(200.0 / 3) gives
				// 66.
				progress.Invoke(this, new ProgressChangedEventArgs((int)(i * 100.0 / companies.Count), company));
				// Cancel is checked only after a company's rows are merged, so the list returned
				// on cancel holds whole companies only.
				if (cancelArgs.Cancel) break;
			}
			return remunerations;
		}

		/// <summary>
		/// Reads one company's discount codes as stored, with no case change and no
		/// AssociatedCompanies filled in.
		/// </summary>
		public virtual List<ParCodigoDescricao> GetDescontos(Company company)
		{
			var list = new List<ParCodigoDescricao>();
			string query = "SELECT Desconto, Descricao FROM Descontos ORDER BY Desconto";
			foreach (DataRow dr in GetData(company.Codigo, query).Rows)
			{
				list.Add(new ParCodigoDescricao()
				{
					Codigo = Convert.ToString(dr["Desconto"]),
					Descricao = Convert.ToString(dr["Descricao"]),
				});
			}
			return list;
		}

		/// <summary>
		/// Members from here on have no body here; each engine supplies its own.
		/// </summary>
		public abstract ErpUser ValidateLogin(String user, String pwd, bool WinAuth);
		public abstract IEnumerable<Company> GetCompanies(ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract bool TemLicencaGabinetes();
		public abstract IEnumerable<ClientList> GetClientLists(IEnumerable<Company> companies, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract List<ParCodigoDescricao> GetRemuneracoes(List<Company> companies, bool ApenasAssociadasAusencias, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract List<ParCodigoDescricao> GetFaltas(string company);
		public abstract List<ParCodigoDescricao> GetAusencias(string company);
		public abstract List<ParCodigoDescricao> GetAusencias(List<Company> companies, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract List<ParCodigoDescricao> GetRemuneracoes(string company);
		/// <summary>
		/// Besides the list, returns any warnings through the out parameter avisos.
		/// </summary>
		public abstract List<Processamento> GetProcessamentos(List<Company> companies, int Ano, int mes, IEnumerable<string> ausencias, bool propLimHorasCompleto, bool parciaisUsaRegraSS, bool usarRegrasCodTrab, bool fixFev28, out string avisos, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract void AtualizaProcessamento(IEnumerable<ILinhaProcessamento> processamentos, bool aplicaLimite, decimal PercSS, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract List<LinhaSS> GetLinhasSS(List<Company> companies, int Ano, int mes, IEnumerable<string> ausencias, bool PPAAcertoFPA, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract void AtualizaSS(UpdateSSParameters parameters, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs);
		public abstract void ReplicaRemuneracao(Company source, IEnumerable<Company> targets, String remuneracao);
		public abstract void ReplicaFalta(Company source, IEnumerable<Company> targets, String falta);
		public abstract void ReplicaAusencia(Company source, IEnumerable<Company> targets, String ausencia);
		public abstract void ReplicaDesconto(Company source, IEnumerable<Company> targets, string desconto);

		public abstract void CreateAbsenceForEmployee(CreateAbsencesParameters parameters);

		public abstract void CreateMonthlyChange(Company company, CreateMonthyChangesParameters parameters);

		/// <summary>
		/// Returns a Boolean and passes warnings back through avisos.
		/// </summary>
		public abstract Boolean GerarDrEmpresa(LinhaGerarDR parameters, Int32 Ano, Int32 Mes, Boolean appendToFile, String folderOrFileName, out string avisos);

		/// <summary>
		/// Begin, roll back and commit are declared separately; each engine defines what they
		/// cover.
		/// </summary>
		public abstract void BeginTransaction();
		public abstract void RollBackTransaction();
		public abstract void CommitTransaction();
		#endregion

		/************************ALL METHODS***********************************/
	}
}
