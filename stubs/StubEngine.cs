// Stand-in for an ERP's engine: EngineBase's data access goes to the CompanyDatabases stand-in,
// the declaration is written as one line of totals a company, and the licence check refuses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using DRAROTRO.HumanResources.SS2020.Engines;
using DRAROTRO.HumanResources.SS2020.Entities;

namespace DRAROTRO.HumanResources.SS2020.Stubs
{
    public class StubEngine : EngineBase
    {
        public CompanyDatabases Databases { get; } = new CompanyDatabases();

        public override DataTable GetData(string company, string query) { return Databases.GetData(company, query); }
        public override void UpdateData(Company company, string query) { Databases[company.Codigo].UpdateData(query); }
        public override int UpdateDataEx(Company company, string query) { return Databases[company.Codigo].UpdateData(query); }
        public override void BeginTransaction() { Databases.BeginTransaction(); }
        public override void RollBackTransaction() { Databases.EndTransaction(false); }
        public override void CommitTransaction() { Databases.EndTransaction(true); }

        /// <summary>
        /// Writes the company's totals to the declaration: appended to the file folderOrFileName
        /// when appendToFile, else to a file of the company's own in the folder folderOrFileName.
        /// </summary>
        public override bool GerarDrEmpresa(LinhaGerarDR parameters, int Ano, int Mes, bool appendToFile, string folderOrFileName, out string avisos)
        {
            var file = appendToFile ? folderOrFileName : Path.Combine(folderOrFileName, string.Format("DR_{0}_{1:0000}{2:00}.txt", parameters.Empresa, Ano, Mes));
            File.AppendAllText(file, string.Format(CultureInfo.InvariantCulture, "{0};{1:0000}{2:00};{3};{4};{5};{6};{7};{8};{9}" + Environment.NewLine,
                parameters.Empresa, Ano, Mes, parameters.TotalRem, parameters.Funcionario, parameters.EncargoNormal, parameters.EncargoReduzido,
                parameters.TotalNormal, parameters.TotalReduzido, parameters.NumLinhasReduzidas));
            avisos = string.Empty;
            return true;
        }

        /// <summary>A licence check's stand-in: it always refuses.</summary>
        public override bool TemLicencaGabinetes() { return false; }

        // No job calls these.
        public override ErpUser ValidateLogin(string user, string pwd, bool WinAuth) { throw new NotSupportedException(); }
        public override IEnumerable<Company> GetCompanies(ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override IEnumerable<ClientList> GetClientLists(IEnumerable<Company> companies, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override List<ParCodigoDescricao> GetRemuneracoes(List<Company> companies, bool ApenasAssociadasAusencias, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override List<ParCodigoDescricao> GetFaltas(string company) { throw new NotSupportedException(); }
        public override List<ParCodigoDescricao> GetAusencias(string company) { throw new NotSupportedException(); }
        public override List<ParCodigoDescricao> GetAusencias(List<Company> companies, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override List<ParCodigoDescricao> GetRemuneracoes(string company) { throw new NotSupportedException(); }
        public override List<Processamento> GetProcessamentos(List<Company> companies, int Ano, int mes, IEnumerable<string> ausencias, bool propLimHorasCompleto, bool parciaisUsaRegraSS, bool usarRegrasCodTrab, bool fixFev28, out string avisos, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override void AtualizaProcessamento(IEnumerable<ILinhaProcessamento> processamentos, bool aplicaLimite, decimal PercSS, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override List<LinhaSS> GetLinhasSS(List<Company> companies, int Ano, int mes, IEnumerable<string> ausencias, bool PPAAcertoFPA, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override void AtualizaSS(UpdateSSParameters parameters, ProgressChangedEventHandler progress, CancelEventArgs cancelArgs) { throw new NotSupportedException(); }
        public override void ReplicaRemuneracao(Company source, IEnumerable<Company> targets, string remuneracao) { throw new NotSupportedException(); }
        public override void ReplicaFalta(Company source, IEnumerable<Company> targets, string falta) { throw new NotSupportedException(); }
        public override void ReplicaAusencia(Company source, IEnumerable<Company> targets, string ausencia) { throw new NotSupportedException(); }
        public override void ReplicaDesconto(Company source, IEnumerable<Company> targets, string desconto) { throw new NotSupportedException(); }
        public override void CreateAbsenceForEmployee(CreateAbsencesParameters parameters) { throw new NotSupportedException(); }
        public override void CreateMonthlyChange(Company company, CreateMonthyChangesParameters parameters) { throw new NotSupportedException(); }
    }
}
