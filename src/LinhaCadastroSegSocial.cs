using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DRAROTRO.HumanResources.SS2020.Entities
{
    /// <summary>
    /// One line of the monthly declaration (table CadastroSegSocial). A line with a Chave came from
    /// the table; one without was made in memory.
    /// </summary>
    public class LinhaCadastroSegSocial
    {
        // The values written by GetListUpdate, each with the first value it was given.
        private double valorRem, diasTrabalho;
        private string natureza;
        private decimal taxa;
        private double? valorRemLido, diasTrabalhoLido;
        private string naturezaLida;
        private decimal? taxaLida;
        private bool apagada;
        // Chave of the table row whose other columns an added line copies.
        private int chaveOrigem;

        public int Chave { get; set; }
        /// <summary>
        /// Reference month, as yyyyMM.
        /// </summary>
        public string DataRemuneracao { get; set; }
        public double ValorIsentoSubsAlim { get; set; }
        public decimal TaxaFuncionario { get; set; }

        public double ValorRem
        {
            get { return valorRem; }
            set { valorRem = value; valorRemLido = valorRemLido ?? value; }
        }

        /// <summary>
        /// Days, negative where the table's SinalDias is '-'.
        /// </summary>
        public double DiasTrabalho
        {
            get { return diasTrabalho; }
            set { diasTrabalho = value; diasTrabalhoLido = diasTrabalhoLido ?? value; }
        }

        public string Natureza
        {
            get { return natureza; }
            set { natureza = value; naturezaLida = naturezaLida ?? value; }
        }

        /// <summary>
        /// The employer rate (TaxaEmpresa).
        /// </summary>
        public decimal Taxa
        {
            get { return taxa; }
            set { taxa = value; taxaLida = taxaLida ?? value; }
        }

        public DataRowState State
        {
            get
            {
                if (apagada)
                    return DataRowState.Deleted;
                if (Chave == 0)
                    return DataRowState.Added;
                return valorRem != (valorRemLido ?? valorRem) || diasTrabalho != (diasTrabalhoLido ?? diasTrabalho) || natureza != (naturezaLida ?? natureza) || taxa != (taxaLida ?? taxa)
                    ? DataRowState.Modified : DataRowState.Unchanged;
            }
        }

        public void SetDeleted()
        {
            apagada = true;
        }

        /// <summary>
        /// Moves valor and dias of the reference month and natureza from the line at the normal
        /// rate to the line at the reduced rate, adding either line when the list has none.
        /// </summary>
        public static void MoveValorParaTaxaReduzida(List<LinhaCadastroSegSocial> linhas, string mesReferencia, string natureza, decimal taxaNormal, decimal taxaReduzida, double valor, double dias, bool ppaPerAnteriores)
        {
            var normal = DaLinha(linhas, mesReferencia, natureza, taxaNormal);
            var reduzida = DaLinha(linhas, mesReferencia, natureza, taxaReduzida);
            normal.ValorRem -= valor;
            normal.DiasTrabalho -= dias;
            reduzida.ValorRem += valor;
            reduzida.DiasTrabalho += dias;
        }

        private static LinhaCadastroSegSocial DaLinha(List<LinhaCadastroSegSocial> linhas, string mesReferencia, string natureza, decimal taxa)
        {
            var linha = linhas.FirstOrDefault(l => l.DataRemuneracao == mesReferencia && l.Natureza == natureza && l.Taxa == taxa);
            if (linha == null)
            {
                // Split from the table row of the same month and nature, else from any of the
                // employee's table rows.
                var origem = linhas.FirstOrDefault(l => l.Chave != 0 && l.DataRemuneracao == mesReferencia && l.Natureza == natureza)
                    ?? linhas.FirstOrDefault(l => l.Chave != 0);
                linhas.Add(linha = new LinhaCadastroSegSocial
                {
                    DataRemuneracao = mesReferencia,
                    Natureza = natureza,
                    Taxa = taxa,
                    TaxaFuncionario = origem == null ? 0 : origem.TaxaFuncionario,
                    chaveOrigem = origem == null ? 0 : origem.Chave
                });
            }
            return linha;
        }

        // The columns GetListUpdate writes, each with its value in the arguments it formats.
        private static readonly string[] colunas = { "ValorRem", "ValorRemTxt", "SinalRem", "DiasTrabalho", "SinalDias", "Natureza", "TaxaEmpresa", "ValorContribEmpresa" };
        private static readonly string[] valores = { "{0}", "REPLACE(STR(ABS({0}) * 100, 9, 0),' ','0')", "CASE WHEN {0} < 0 THEN '-' ELSE '0' END",
            "{1}", "'{2}'", "'{3}'", "{4}", "{0} * {4} / 100" };
        // The columns an added line copies from the row it was split from.
        private const string copiadas = "SegSocial, TiposProcessamento, Estabelecimento, NumContribuinteEstab, Funcionario, Nome, DataNascimento, TipoBeneficiario, NumBeneficiario"
            + ", Ano, DescargaCC, CodEstabSS, CodigoTaxaSS, IDApolice, Profissao, Editado";

        /// <summary>
        /// The SQL that writes the lines' changes to CadastroSegSocial of month mesMapa: DELETE of
        /// the deleted table rows, UPDATE of the modified ones and INSERT of the added ones. The
        /// DELETEs come last, so that an added line can still copy the row it was split from. Values
        /// are written in the invariant culture and texts with their quotes doubled.
        /// </summary>
        public static string GetListUpdate(List<LinhaCadastroSegSocial> linhas, string mesMapa, bool isV10)
        {
            var sql = new StringBuilder();
            foreach (var linha in linhas.OrderBy(l => l.State == DataRowState.Deleted))
            {
                string comando = null;
                if (linha.State == DataRowState.Deleted && linha.Chave != 0)
                    comando = "DELETE FROM CadastroSegSocial WHERE Chave = {5} AND MesMapa = '{6}';";
                else if (linha.State == DataRowState.Modified)
                    comando = "UPDATE CadastroSegSocial SET " + string.Join(", ", colunas.Select((c, i) => c + " = " + valores[i])) + " WHERE Chave = {5} AND MesMapa = '{6}';";
                else if (linha.State == DataRowState.Added)
                    comando = "INSERT INTO CadastroSegSocial (" + copiadas + ", " + string.Join(", ", colunas) + ", MesMapa, DataRemuneracao, TaxaFuncionario, ValorContribFuncionario, ValorIsentoSubsAlim, NumDiasIsento, ValorSeguros)"
                        + " SELECT " + copiadas + ", " + string.Join(", ", valores) + ", '{6}', '{7}', {8}, {0} * {8} / 100, {9}, 0, 0 FROM CadastroSegSocial WHERE Chave = {10};";
                if (comando != null)
                    sql.AppendLine(string.Format(CultureInfo.InvariantCulture, comando, linha.ValorRem, Math.Abs(linha.DiasTrabalho), linha.DiasTrabalho < 0 ? "-" : "0",
                        (linha.Natureza ?? string.Empty).Replace("'", "''"), linha.Taxa, linha.Chave, mesMapa.Replace("'", "''"), (linha.DataRemuneracao ?? string.Empty).Replace("'", "''"),
                        linha.TaxaFuncionario, linha.ValorIsentoSubsAlim, linha.chaveOrigem));
            }
            return sql.ToString();
        }
    }
}
