/*
 * Holds the plain data that the engine's jobs take and return: companies, employees and absence
 * types, the payroll and lay-off lines each query fills, and one parameter object per job. Lines
 * flow between the jobs. GetLinhasIsentar yields LinhaProcIsentar items whose selected ones become
 * UpdateIsencoesParameters.Movimentos, and GetLinhasGerarDR yields LinhaGerarDR items that become
 * GerarDRParameters.Movimentos. Apart from two derived getters and Fraction, the classes hold no
 * logic and do no validation. Unset members keep their type's default, so enums start at their
 * first member, flags at false and references at null.
 */
using System;
using System.Collections.Generic;

namespace DRAROTRO.HumanResources.SS2020.Entities
{
    /// <summary>
    /// Identifies a company by Codigo, which the example also uses to register and find the
    /// company's database.
    /// </summary>
    public class Company
    {
        public string Codigo { get; set; }
        /// <summary>
        /// Database name that the queries put before ".." to reach the company's tables.
        /// </summary>
        public string DBName { get; set; }
    }

    /// <summary>
    /// A code and description together with the companies it belongs to.
    /// </summary>
    public class ParCodigoDescricao
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public List<Company> AssociatedCompanies { get; set; }
    }

    /// <summary>
    /// An employee as GetEmployees (merged by Codigo) and GetFuncionarios (one per company) give it.
    /// </summary>
    public class Employee
    {
        public string Codigo { get; set; }
        public string Nome { get; set; }
        public string Categoria { get; set; }
        /// <summary>
        /// Like every AssociatedCompanies list here, it starts null rather than empty, so a reader
        /// must check it before enumerating.
        /// </summary>
        public List<Company> AssociatedCompanies { get; set; }

        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Estabelecimento { get; set; }
        public string Departamento { get; set; }
        public string TipoPessoal { get; set; }
        public bool MOE { get; set; }
        public string NISS { get; set; }
        public bool Selected { get; set; }
        public string AusenciaPeriodo { get; set; }
    }

    public class TipoAusencia
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public int Tipo { get; set; }
        public List<Company> AssociatedCompanies { get; set; }
    }

    /// <summary>
    /// Has only ApoioFamilia, which is therefore also the value 0 that every new Processamento
    /// starts with.
    /// </summary>
    public enum OrigemLinha
    {
        ApoioFamilia
    }

    /// <summary>
    /// One family-support line of GetProcAF2021.
    /// </summary>
    public class Processamento
    {
        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Nome { get; set; }
        public double ValorAtual { get; set; }
        public int NumProc { get; set; }
        public double TxSS { get; set; }
        public int IdLinha { get; set; }
        public int AnoRef { get; set; }
        public int PeriodoRef { get; set; }
        public bool Parcial { get; set; }
        public string Situacao { get; set; }
        public int TipoSituacao { get; set; }
        public bool MOE { get; set; }
        public int DiasProc30 { get; set; }
        public double RMMG { get; set; }
        public double RMMGDia { get; set; }
        public double Duracao { get; set; }
        public string Remuneracao { get; set; }
        public double RetribNormal { get; set; }
        public double RetribNormalDezAnoAnt { get; set; }
        public OrigemLinha OrigemLinha { get; set; }
        public string Notas { get; set; }
        public double ValorParcial30 { get; set; }
        public double RetribNormalDia { get; set; }
        public double NovoValor { get; set; }
        public double LimMin { get; set; }
        public double LimMax { get; set; }
        public double CompensacaoRetribAdicional { get; set; }
    }

    /// <summary>
    /// One lay-off movement of GetLayoffProcessings.
    /// </summary>
    public class LinhaProcLayoff
    {
        /// <summary>
        /// The query's TipoRem: 0 for the absence's payment code, 1 for its advance code.
        /// </summary>
        public enum eTipoRemuneracao
        {
            /// <summary>The compensation line.</summary>
            Compensacao = 0,
            /// <summary>The period's pay line, which gets no compensation.</summary>
            Vencimento = 1
        }

        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Nome { get; set; }
        public double ValorAtual { get; set; }
        public int NumProc { get; set; }
        public double TxSS { get; set; }
        public int IdLinha { get; set; }
        public int AnoRef { get; set; }
        public int PeriodoRef { get; set; }
        public bool Parcial { get; set; }
        public string Situacao { get; set; }
        public int TipoSituacao { get; set; }
        public bool MOE { get; set; }
        public double RMMG { get; set; }
        public double Duracao { get; set; }
        public double PercLayoff { get; set; }
        public double DiasPeriodo { get; set; }
        public string Remuneracao { get; set; }
        /// <summary>
        /// Starts as Compensacao, the 0 member, until the caller sets it.
        /// </summary>
        public eTipoRemuneracao Tipo { get; set; }
        public string Notas { get; set; }
        /// <summary>
        /// Starts at 1 while every other number starts at 0, so a line that never sets it carries
        /// 1.
        /// </summary>
        public double PercHorario { get; set; } = 1;
        public double RetribMin { get; set; }
        public double RetribNormalPorDia { get; set; }
        public double RetribNormal { get; set; }
        public double RetribParcial { get; set; }
        public double NovoValor { get; set; }
        public double CompensacaoRetribAdicional { get; set; }
    }

    /// <summary>
    /// One recovery-support line of GetLinhasApoioRetorma.
    /// </summary>
    public class LinhaProcApoioRetoma
    {
        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Nome { get; set; }
        public double ValorAtual { get; set; }
        public int NumProc { get; set; }
        public double TxSS { get; set; }
        public int IdLinha { get; set; }
        public int AnoRef { get; set; }
        public int PeriodoRef { get; set; }
        public bool Parcial { get; set; }
        public string Situacao { get; set; }
        public int TipoSituacao { get; set; }
        public bool MOE { get; set; }
        public double RMMG { get; set; }
        public double Duracao { get; set; }
        public double PercLayoff { get; set; }
        public double DiasPeriodo { get; set; }
        public string Remuneracao { get; set; }
        public double RendMensal { get; set; }
        /// <summary>
        /// As in LinhaProcLayoff, starts at 1 rather than 0.
        /// </summary>
        public double PercHorario { get; set; } = 1;
        public double RetribNormalPorDia { get; set; }
        public double RetribNormal { get; set; }
        public double LimiteMin { get; set; }
        public double RetribHorasTrab { get; set; }
        public double CompensacaoRetributiva { get; set; }
        public double CompensacaoRetribAdicional { get; set; }
        public double NovoValor { get; set; }
        public string Notas { get; set; }
    }

    /// <summary>
    /// One payroll line of GetLinhasIsentar, the input of RemoveEncargosSegSocial.
    /// </summary>
    public class LinhaProcIsentar
    {
        /// <summary>
        /// Starts false; the example passes on to RemoveEncargosSegSocial only the lines where this
        /// is set.
        /// </summary>
        public bool Selected { get; set; }
        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Remuneracao { get; set; }
        public string Nome { get; set; }
        public int NumProc { get; set; }
        public int IdLinha { get; set; }
        public double ValorBruto { get; set; }
        public double ValorSujeito { get; set; }
        public string Natureza { get; set; }
        /// <summary>
        /// Held as decimal while the amounts around it are double, so arithmetic that mixes them
        /// needs an explicit conversion.
        /// </summary>
        public decimal PercEncargo { get; set; }
        public int ChaveSS { get; set; }
        public int AnoRef { get; set; }
        public int MesRef { get; set; }
        public int TipoVencimento { get; set; }
        public double ValorEncargo { get; set; }
        public bool TemDesconto { get; set; }
        public double ValorDescontado { get; set; }
        /// <summary>
        /// ValorSujeitoNovo subtracts this from ValorSujeito: a base of 1000 with 400 here leaves
        /// 600. A value above ValorSujeito gives a negative result.
        /// </summary>
        public double VencPropLayoff { get; set; }
        public double DiasPropLayoff { get; set; }
        /// <summary>
        /// The base still charged at the normal rate: ValorSujeito less VencPropLayoff.
        /// </summary>
        public double ValorSujeitoNovo { get { return ValorSujeito - VencPropLayoff; } }
    }

    /// <summary>
    /// One payroll line of GetLinhasIsentarIncExtra, the input of RemoveEncargosSegSocialIncExtra.
    /// </summary>
    public class LinhaProcIsentarIncExtra
    {
        public bool Selected { get; set; }
        public string Empresa { get; set; }
        public string Funcionario { get; set; }
        public string Remuneracao { get; set; }
        public string Nome { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        /// <summary>
        /// Amounts in this class are decimal, unlike the doubles of LinhaProcIsentar; only
        /// ValorFaltasOutrosMeses is a double.
        /// </summary>
        public decimal Valor { get; set; }
        public decimal ValorSujeito { get; set; }
        public decimal PercEncargoAtual { get; set; }
        public decimal ValorEncargoAtual { get; set; }
        public int NumProc { get; set; }
        public int IdLinha { get; set; }
        public string Natureza { get; set; }
        public int AnoRef { get; set; }
        public int MesRef { get; set; }
        public int TipoVencimento { get; set; }
        public double ValorFaltasOutrosMeses { get; set; }
        public int Duracao { get; set; }
        public decimal Fracao { get; set; }
        public decimal ValorSujeitoReducao { get; set; }
        public decimal PercEncargoReduz { get; set; }
        public decimal ValorEncargoReduz { get; set; }
        public decimal ValorEncargoNormal { get; set; }
        public decimal NovoEncargoTotal { get; set; }
    }

    /// <summary>
    /// One company's DR totals of GetLinhasGerarDR, the input of GerarDR.
    /// </summary>
    public class LinhaGerarDR
    {
        public Company Company { get; set; }
        /// <summary>
        /// Reads through Company, so Company must be set first; while Company is null, this getter
        /// throws NullReferenceException.
        /// </summary>
        public string Empresa { get { return Company.Codigo; } }
        /// <summary>
        /// Typed double, unlike the string Funcionario of the other line classes.
        /// </summary>
        public double Funcionario { get; set; }
        public double TotalRem { get; set; }
        public double EncargoReduzido { get; set; }
        public double EncargoNormal { get; set; }
        public double TotalReduzido { get; set; }
        public double TotalNormal { get; set; }
        public int NumLinhasReduzidas { get; set; }
    }

    /// <summary>
    /// An exact ratio of two ints, fixed at construction and never reduced, so 2/4 stays 2/4.
    /// </summary>
    public class Fraction
    {
        private readonly int numerator;
        private readonly int denominator;

        public Fraction(int numerator, int denominator)
        {
            this.numerator = numerator;
            this.denominator = denominator;
        }

        public double ToDouble()
        {
            // Converts the numerator first so the division is done in floating point: 1 over 3
            // gives 0.333 rather than the integer 0. A zero denominator gives infinity, or NaN for
            // 0/0, instead of throwing.
            return (double)numerator / denominator;
        }

        public override string ToString()
        {
            // Writes numerator and denominator as they were given, e.g. 3/30.
            return string.Format("{0}/{1}", numerator, denominator);
        }
    }

    /// <summary>
    /// NaoIndicado is 0, the value an unset PercentagemQuebraFaturacao starts with.
    /// </summary>
    public enum PercentagemQuebraFaturacaoEnumeration
    {
        NaoIndicado,
        IgualOuSuperior40,
        IgualOuSuperior60,
        IgualOuSuperior75
    }

    /// <summary>
    /// Isentar is 0, so a parameter object whose Operacao is left unset asks for Isentar; the
    /// example sets Proporcional.
    /// </summary>
    public enum TipoOperacaoIsentar
    {
        Isentar,
        Proporcional,
        ProporcionalSubsidios
    }

    public class GetLinhasApoioRetomaParameters
    {
        public IEnumerable<Company> Companies { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        public IEnumerable<string> Ausencias { get; set; }
        public PercentagemQuebraFaturacaoEnumeration PercentagemQuebraFaturacao { get; set; }
        public bool ParciaisUsaRegraSS { get; set; }
        public bool PropLimHorasCompleto { get; set; }
        public bool FixFev28 { get; set; }
    }

    public class GetLinhasIsentarParameters
    {
        public IEnumerable<Company> Companies { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        public TipoOperacaoIsentar Operacao { get; set; }
        public IEnumerable<string> Remuneracoes { get; set; }
        public IEnumerable<string> Ausencias { get; set; }
        public bool FiltrarAusencias { get; set; }
        /// <summary>
        /// The example passes an empty array here rather than leaving it null.
        /// </summary>
        public IEnumerable<string> FiltroAusencas { get; set; }
        public bool MostrarApenasComValorSujeito { get; set; }
        public bool AgruparSubsidios { get; set; }
        public bool PPAPerAnteriores { get; set; }
    }

    public class GetLinhasIsentarIncExtraParameters
    {
        public IEnumerable<Company> Companies { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        public IEnumerable<string> Ausencias { get; set; }
        public bool AgruparSubsidios { get; set; }
        public bool MostrarApenasComValorSujeito { get; set; }
        public bool PPAAcertos { get; set; }
        /// <summary>
        /// Share of the current employer rate that is taken off, e.g. 50 halves it.
        /// </summary>
        public decimal Percentagem { get; set; }
    }

    /// <summary>
    /// A parameter object despite its name. The example passes it to the engine method of the same
    /// name, which returns the LinhaGerarDR lines.
    /// </summary>
    public class GetLinhasGerarDR
    {
        public IEnumerable<Company> Companies { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
    }

    public class UpdateIsencoesParameters
    {
        /// <summary>
        /// Can be a deferred query. The example passes a Where over Selected, which is evaluated
        /// again each time it is enumerated.
        /// </summary>
        public IEnumerable<LinhaProcIsentar> Movimentos { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        /// <summary>
        /// Month of the declaration (MesMapa) whose lines are changed.
        /// </summary>
        public DateTime DataDRI { get; set; }
        /// <summary>
        /// The reduced employer rate.
        /// </summary>
        public decimal Taxa { get; set; }
        /// <summary>
        /// These three flags start false when not set.
        /// </summary>
        public bool PPAPerAnteriores { get; set; }
        public bool IsV10 { get; set; }
        public bool AgrupaMovDRi { get; set; }
    }

    public class RemoveIsencoesIncExtraParameters
    {
        public IEnumerable<LinhaProcIsentarIncExtra> Movimentos { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        public bool IsV10 { get; set; }
    }

    public class GerarDRParameters
    {
        public class DRFileOptions
        {
            /// <summary>
            /// All companies go to the one file FolderOrFileName; otherwise each gets a file of its
            /// own in the folder FolderOrFileName.
            /// </summary>
            public bool SingleFile { get; set; }
            public string FolderOrFileName { get; set; }
        }

        public IEnumerable<LinhaGerarDR> Movimentos { get; set; }
        public int Ano { get; set; }
        public int Mes { get; set; }
        public bool ReporApenasRetoma { get; set; }
        /// <summary>
        /// Off, the run is a trial: every data change is rolled back.
        /// </summary>
        public bool Commit { get; set; }
        /// <summary>
        /// Created together with the object, so callers can set SingleFile and FolderOrFileName
        /// directly without building options first, as the example does.
        /// </summary>
        public DRFileOptions FileOptions { get; set; } = new DRFileOptions();
    }

    // Types that only appear in the signatures of abstract members that no job calls.
    public class ErpUser { }
    public class ClientList { }
    public interface ILinhaProcessamento { }
    public class LinhaSS { }
    public class UpdateSSParameters { }
    public class CreateAbsencesParameters { }
    public class CreateMonthyChangesParameters { }
}
