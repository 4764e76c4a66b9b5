/*
 * Checks the engine's read jobs, which query each company's database and merge the rows into one
 * list of codes, employees or absence types. Each test builds an engine with one database per
 * company code, primes it with Answer for a fragment of the expected SQL, calls a Get method and
 * then checks the merged result, the progress percentages and the SQL recorded in Queries. Rows
 * sharing a code across companies become one entry that keeps the first company's values and lists
 * every company in AssociatedCompanies. Cancellation goes through a CancelEventArgs that the
 * progress handler can set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using Xunit;
using static DRAROTRO.HumanResources.SS2020.Tests.TestData;

namespace DRAROTRO.HumanResources.SS2020.Tests
{
    /// <summary>
    /// The jobs that read codes, employees and absences from the companies.
    /// </summary>
    public class ReadJobsTests
    {
        [Fact]
        public void GetRemuneracoesProcessadasMergesUpperCasedCodesAcrossCompanies()
        {
            var engine = Engine("A", "B");
            engine.Databases["A"].Answer("FROM Remuneracoes R", Table("Remuneracao,Descricao", new object[] { "r1", "Rem 1" }, new object[] { "R2", "Rem 2" }));
            // B's R1 equals A's r1 once upper-cased, so both become one code R1 that keeps A's
            // description "Rem 1", because A is read first, and lists both companies.
            engine.Databases["B"].Answer("FROM Remuneracoes R", Table("Remuneracao,Descricao", new object[] { "R1", "Outra" }));
            var progress = new List<int>();

            var codes = engine.GetRemuneracoesProcessadas(Companies("A", "B"), 2021, 3, Progress(progress), new CancelEventArgs());

            Assert.Equal(new[] { "R1", "R2" }, codes.Select(c => c.Codigo));
            Assert.Equal("Rem 1", codes[0].Descricao);
            Assert.Equal(new[] { "A", "B" }, codes[0].AssociatedCompanies.Select(c => c.Codigo));
            Assert.Equal(new[] { "A" }, codes[1].AssociatedCompanies.Select(c => c.Codigo));
            // There is one report per company, as a share of the company count: 1 of 2 gives 50
            // and 2 of 2 gives 100.
            Assert.Equal(new[] { 50, 100 }, progress);
            // The year and fiscal month are written into the query text as literals.
            Assert.Contains("M.Ano = 2021 AND M.MesFiscal = 3", engine.Databases["A"].Queries.Single());
        }

        [Fact]
        public void GetRemuneracoesProcessadasStopsAfterTheCompanyInProgressWhenCancelled()
        {
            var engine = Engine("A", "B");
            engine.Databases["A"].Answer("FROM Remuneracoes R", Table("Remuneracao,Descricao", new object[] { "R1", "Rem 1" }));
            var cancel = new CancelEventArgs();

            // The handler cancels on the first progress report, which comes after A is read, so
            // A's codes are still returned and B is never queried.
            var codes = engine.GetRemuneracoesProcessadas(Companies("A", "B"), 2021, 3, (s, e) => cancel.Cancel = true, cancel);

            Assert.Equal("R1", codes.Single().Codigo);
            Assert.Empty(engine.Databases["B"].Queries);
        }

        [Fact]
        public void GetDescontosKeepsTheCompanysCodesAsTheyAre()
        {
            var engine = Engine("A");
            // Unlike remuneration codes, deductions come from a single company and keep their case
            // ("ss") and the database's row order.
            engine.Databases["A"].Answer("FROM Descontos", Table("Desconto,Descricao", new object[] { "ss", "Segurança Social" }, new object[] { "IRS", "Retenção" }));

            var descontos = engine.GetDescontos(Company("A"));

            Assert.Equal(new[] { "ss", "IRS" }, descontos.Select(d => d.Codigo));
            Assert.Equal("Segurança Social", descontos[0].Descricao);
        }

        [Fact]
        public void GetEmployeesMergesEmployeesByCodeIntoTheSharedList()
        {
            var engine = Engine("A", "B");
            engine.Databases["A"].Answer("..Funcionarios F", Table("Funcionario,Nome,Categoria", new object[] { "001", "Ana", "C1" }));
            engine.Databases["B"].Answer("..Funcionarios F", Table("Funcionario,Nome,Categoria", new object[] { "001", "Ana", "C1" }, new object[] { "002", "Rui", "C2" }));
            var progress = new List<int>();
            // Extensions.employees is a static list shared between calls, so it is cleared to keep
            // employees left by other tests out of this result.
            Extensions.employees.Clear();

            var result = engine.GetEmployees(Companies("A", "B"), new DateTime(2021, 3, 1), new DateTime(2021, 3, 31), Progress(progress), new CancelEventArgs());

            // GetEmployees returns the shared list itself, not a new one.
            Assert.Same(Extensions.employees, result);
            var employees = result.ToList();
            Assert.Equal(new[] { "001", "002" }, employees.Select(e => e.Codigo));
            Assert.Equal(new[] { "A", "B" }, employees[0].AssociatedCompanies.Select(c => c.Codigo));
            Assert.Equal("Rui", employees[1].Nome);
            Assert.Equal(new[] { 50, 100 }, progress);
            // Only the end of the period limits the admission date, written as yyyy-MM-dd, and the
            // table is reached through the company's DBName ("DBA").
            Assert.Contains("FROM DBA..Funcionarios F WHERE DataAdmissao <= '2021-03-31'", engine.Databases["A"].Queries.Single());
        }

        [Fact]
        public void GetTiposAusenciaMergesTypesByCode()
        {
            var engine = Engine("A", "B");
            engine.Databases["A"].Answer("FROM TiposAusencia", Table("Ausencia,Descricao,TipoAusencia", new object[] { "LO", "Lay-off", 3 }));
            // LO appears in both companies, so A's description and type 3 win over B's, and AF,
            // found only in B, is appended after it.
            engine.Databases["B"].Answer("FROM TiposAusencia", Table("Ausencia,Descricao,TipoAusencia", new object[] { "LO", "Outra", 1 }, new object[] { "AF", "Apoio família", 2 }));

            var tipos = engine.GetTiposAusencia(Companies("A", "B"), NoProgress, new CancelEventArgs());

            Assert.Equal(new[] { "LO", "AF" }, tipos.Select(t => t.Codigo));
            Assert.Equal("Lay-off", tipos[0].Descricao);
            Assert.Equal(3, tipos[0].Tipo);
            Assert.Equal(new[] { "A", "B" }, tipos[0].AssociatedCompanies.Select(c => c.Codigo));
        }

        [Fact]
        public void GetFuncionariosGivesOneEmployeeWithItsAbsencesInThePeriod()
        {
            var engine = Engine("A");
            const string columns = "Codigo,Nome,Est,Dep,TPes,Cat,Ausencia,DataInicial,DataFinal,EstadoDesc,PertenceOrgaosSoc,NISS";
            // One row per employee and absence: 001 has two absences and 002 has none, so its
            // absence columns are NULL.
            engine.Databases["A"].Answer("FROM DBA..Funcionarios F", Table(columns,
                new object[] { "001", "Ana", "E1", "D1", "T1", "C1", "LO", new DateTime(2021, 3, 1), new DateTime(2021, 3, 10), "Introduzida", true, "123" },
                new object[] { "001", "Ana", "E1", "D1", "T1", "C1", "AF", new DateTime(2021, 3, 20), new DateTime(2021, 3, 25), "Terminada", true, "123" },
                new object[] { "002", "Rui", "E1", "D2", "T1", "C2", null, null, null, "<Nenhum>", false, "456" }));

            var funcionarios = engine.GetFuncionarios(Companies("A"), new DateTime(2021, 3, 1), new DateTime(2021, 3, 31), NoProgress, new CancelEventArgs()).ToList();

            Assert.Equal(new[] { "001", "002" }, funcionarios.Select(f => f.Funcionario));
            // An employee with absences in the period starts unselected, and PertenceOrgaosSoc set
            // to true gives MOE.
            Assert.False(funcionarios[0].Selected);
            Assert.True(funcionarios[0].MOE);
            // Both of 001's rows collapse into one employee whose AusenciaPeriodo holds one line
            // per absence, joined with '\n'.
            Assert.Equal(2, funcionarios[0].AusenciaPeriodo.Split('\n').Length);
            Assert.StartsWith("'LO' Introduzida de ", funcionarios[0].AusenciaPeriodo);
            Assert.Contains("'AF' Terminada de ", funcionarios[0].AusenciaPeriodo);
            Assert.True(funcionarios[1].Selected);
            Assert.Equal("<Inexistente>", funcionarios[1].AusenciaPeriodo);
            Assert.Equal("A", funcionarios[1].Empresa);
            // The period end reaches the query as '20210331 00:00:00', in the yyyyMMdd HH:mm:ss
            // form.
            Assert.Contains("> '20210331 00:00:00' OR", engine.Databases["A"].Queries.Single());
        }

        [Fact]
        public void CheckCreateValorISSFieldAddsBothFieldsWhenMissing()
        {
            var engine = Engine("A");

            engine.CheckCreateValorISSField("A");

            // No answer is primed, so neither field is found and both ALTER statements go out
            // together as one query.
            var batch = engine.Databases["A"].Queries.Single();
            Assert.Contains("ALTER TABLE MovimentosFuncionarios ADD CDU_ValorISSEP FLOAT", batch);
            Assert.Contains("ALTER TABLE MovimentosFuncionarios ADD CDU_ValorISSEPAF FLOAT", batch);
        }
    }
}
