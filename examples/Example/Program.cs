/*
 * Runs the lay-off charge reduction for two companies, A and B, for March 2021. Main first gives
 * each company's database canned answers keyed by query text. It then calls the engine in a fixed
 * order: GetLinhasIsentar lists the lines, RemoveEncargosSegSocial receives only the selected
 * ones, GetLinhasGerarDR gathers totals and GerarDR writes the declaration file from those totals.
 * At the end it prints the statements each database kept and the text of the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using DRAROTRO.HumanResources.SS2020.Stubs;

namespace DRAROTRO.HumanResources.SS2020.Example
{
    /// <summary>
    /// Reduces the employer charges of March 2021 in proportion to the lay-off of two companies on
    /// the stand-in engine, then generates their declaration.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Builds a table with one object-typed column per comma-separated name and fills each
        /// row's values by position. A row with more values than columns makes Rows.Add throw, so
        /// each array below must follow its column list in order.
        /// </summary>
        private static DataTable Table(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(','))
                table.Columns.Add(column, typeof(object));
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }

        private static void Main()
        {
            var engine = new StubEngine();
            // Codigo is the key under which each company's database is registered here and looked
            // up again when the statements are printed.
            var companies = new List<Company> { new Company { Codigo = "A", DBName = "DBA" }, new Company { Codigo = "B", DBName = "DBB" } };
            foreach (var company in companies)
            {
                // Each Answer text is a fragment: a query that contains it gets a copy of the
                // table, and the first registered fragment that matches wins. A query that matches
                // no fragment gets an empty table.
                engine.Databases.Add(company.Codigo)
                    .Answer("INTO #TMPIS", Table("Funcionario,Nome,NumProc,IdLinha,CodMov,ValorIliquido,ValorSujeitoSegSocial,Natureza,PercentagemEmpresa,Chave,AnoReferencia,MesFiscalReferencia,TipoVenc"
                        + ",ValorSegSocialEntPatronal,CalculoDiferidoActivo,Origem,TemDesconto,ValorDescontado,ValorPago,DuracaoTrabLayoff",
                        new object[] { "001", "Ana " + company.Codigo, 7, (short)1, "R01", 1000.0, 1000.0, "R", 23.75, 0, (short)2021, (short)3, (short)1, 237.5, false, 1, true, 600.0, 400.0, 11.8 }))
                    .Answer("SELECT Chave, DataRemuneracao", Table("Chave,DataRemuneracao,DiasTrabalho,Natureza,ValorRem,TaxaEmpresa,ValorContribEmpresa,SinalDias,TaxaFuncionario,ValorIsentoSubsAlim",
                        new object[] { 10, "202103", 30.0, "R", 1000.0, 23.75, 237.5, "0", 11.0, 0.0 }))
                    .Answer("TotalReduzido = SUM", Table("Funcionario,EncargoReduzido,EncargoNormal,TotalReduzido,TotalNormal,TotalRem,LinhasReduzidas",
                        new object[] { 110.0, 190.1, 237.5, 300.1, 347.5, 1000.0, 1 }));
            }

            // Receives the warnings of three calls in turn. Each out assignment replaces the
            // previous text, and only the first call's warnings are printed.
            string avisos;
            var linhas = engine.GetLinhasIsentar(new GetLinhasIsentarParameters
            {
                Companies = companies, Ano = 2021, Mes = 3, Operacao = TipoOperacaoIsentar.Proporcional,
                Remuneracoes = new[] { "R01" }, Ausencias = new[] { "LO" }, FiltroAusencas = new string[0]
            }, out avisos, null, null);
            Console.WriteLine("Lines to reduce:");
            foreach (var linha in linhas)
                Console.WriteLine("  {0} {1} {2}: base {3}, lay-off pay {4} over {5} days, selected {6}", linha.Empresa, linha.Funcionario, linha.Remuneracao, linha.ValorSujeito, linha.VencPropLayoff, linha.DiasPropLayoff, linha.Selected);
            // An empty warning text prints as none; a null one would print as nothing, since
            // string concatenation treats null as empty.
            Console.WriteLine("Warnings: " + (avisos == string.Empty ? "none" : avisos));

            // Movimentos gets a deferred Where, so Selected is read when the engine enumerates the
            // lines, not at this point.
            engine.RemoveEncargosSegSocial(new UpdateIsencoesParameters
            {
                Movimentos = linhas.Where(l => l.Selected), Ano = 2021, Mes = 3, DataDRI = new DateTime(2021, 3, 1), Taxa = 11.9M
            }, null, null);

            var totais = engine.GetLinhasGerarDR(new GetLinhasGerarDR { Companies = companies, Ano = 2021, Mes = 3 }, out avisos, null, null);
            var file = Path.Combine(Path.GetTempPath(), "DR_202103.txt");
            // File.Delete does nothing when the file is absent, so the first run needs no existing
            // file.
            File.Delete(file);
            // With Commit on, statements that a database holds back inside a transaction are added
            // to its Statements when the transaction ends. With Commit off they are dropped and
            // never printed below.
            var parameters = new GerarDRParameters { Movimentos = totais, Ano = 2021, Mes = 3, Commit = true };
            // With SingleFile set, FolderOrFileName names the one file shared by both companies,
            // not a folder.
            parameters.FileOptions.SingleFile = true;
            parameters.FileOptions.FolderOrFileName = file;
            engine.GerarDR(parameters, null, null, out avisos);

            foreach (var company in companies)
            {
                Console.WriteLine("Statements that reached company {0}:", company.Codigo);
                foreach (var statement in engine.Databases[company.Codigo].Statements)
                    Console.WriteLine("  " + statement.Trim().Replace(Environment.NewLine, Environment.NewLine + "  "));
            }
            Console.WriteLine("Declaration {0}:", file);
            Console.Write(File.ReadAllText(file));
        }
    }
}
