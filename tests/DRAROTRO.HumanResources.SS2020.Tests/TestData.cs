using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using DRAROTRO.HumanResources.SS2020.Entities;
using DRAROTRO.HumanResources.SS2020.Stubs;

namespace DRAROTRO.HumanResources.SS2020.Tests
{
    /// <summary>
    /// Builds the stand-in engine, its companies and the rows their databases return.
    /// </summary>
    internal static class TestData
    {
        public static StubEngine Engine(params string[] companies)
        {
            var engine = new StubEngine();
            foreach (var company in companies)
                engine.Databases.Add(company);
            return engine;
        }

        public static Company Company(string codigo)
        {
            return new Company { Codigo = codigo, DBName = "DB" + codigo };
        }

        public static List<Company> Companies(params string[] codigos)
        {
            return codigos.Select(Company).ToList();
        }

        /// <summary>
        /// A table whose columns keep the values' own types, as a query's columns do; null is NULL.
        /// </summary>
        public static DataTable Table(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(','))
                table.Columns.Add(column.Trim(), typeof(object));
            foreach (var row in rows)
                table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>
        /// A table of rows given as column/value pairs; the columns are the first row's.
        /// </summary>
        public static DataTable Rows(params object[][] rows)
        {
            var table = new DataTable();
            for (var i = 0; i < rows[0].Length; i += 2)
                table.Columns.Add((string)rows[0][i], typeof(object));
            foreach (var row in rows)
                table.Rows.Add(Enumerable.Range(0, row.Length / 2).Select(i => row[2 * i + 1] ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>A copy of a row of column/value pairs with some values changed.</summary>
        public static object[] With(object[] row, params object[] changes)
        {
            var copy = (object[])row.Clone();
            for (var i = 0; i < changes.Length; i += 2)
                for (var j = 0; j < copy.Length; j += 2)
                    if ((string)copy[j] == (string)changes[i])
                        copy[j + 1] = changes[i + 1];
            return copy;
        }

        public static ProgressChangedEventHandler Progress(List<int> percentages)
        {
            return (sender, e) => percentages.Add(e.ProgressPercentage);
        }

        public static readonly ProgressChangedEventHandler NoProgress = (sender, e) => { };
    }
}
