// Stand-in for SQL Server: the company databases that the engine sends its T-SQL to. It runs no
// SQL. Each database answers a query with the table its caller set for a text that the query
// contains, and keeps every query and statement it is sent.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DRAROTRO.HumanResources.SS2020.Stubs
{
    public class CompanyDatabase
    {
        private readonly List<KeyValuePair<string, DataTable>> answers = new List<KeyValuePair<string, DataTable>>();
        private readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private List<string> pending;

        /// <summary>Every query sent to GetData, in order.</summary>
        public List<string> Queries { get; } = new List<string>();
        /// <summary>Every statement applied, in the order sent.</summary>
        public List<string> Statements { get; } = new List<string>();

        /// <summary>Queries that contain text get a copy of table.</summary>
        public CompanyDatabase Answer(string text, DataTable table)
        {
            answers.Add(new KeyValuePair<string, DataTable>(text, table));
            return this;
        }

        /// <summary>UpdateDataEx of a statement that contains text returns rows.</summary>
        public CompanyDatabase Count(string text, int rows)
        {
            counts[text] = rows;
            return this;
        }

        public DataTable GetData(string query)
        {
            Queries.Add(query);
            var answer = answers.FirstOrDefault(a => query.Contains(a.Key));
            return answer.Value == null ? new DataTable() : answer.Value.Copy();
        }

        public int UpdateData(string statement)
        {
            (pending ?? Statements).Add(statement);
            return counts.Where(c => statement.Contains(c.Key)).Select(c => c.Value).FirstOrDefault();
        }

        public void BeginTransaction()
        {
            pending = new List<string>();
        }

        public void EndTransaction(bool commit)
        {
            if (commit)
                Statements.AddRange(pending);
            pending = null;
        }
    }

    /// <summary>
    /// The databases by company code. A company it does not hold fails as a database that can't be
    /// opened does.
    /// </summary>
    public class CompanyDatabases
    {
        private readonly Dictionary<string, CompanyDatabase> databases = new Dictionary<string, CompanyDatabase>();
        private CompanyDatabase lastUsed, inTransaction;

        public CompanyDatabase Add(string company)
        {
            return databases[company] = new CompanyDatabase();
        }

        public CompanyDatabase this[string company]
        {
            get
            {
                CompanyDatabase database;
                if (company == null || !databases.TryGetValue(company, out database))
                    throw new InvalidOperationException(string.Format("Cannot open database of company '{0}'.", company));
                return database;
            }
        }

        public DataTable GetData(string company, string query)
        {
            return (lastUsed = this[company]).GetData(query);
        }

        /// <summary>The transaction is on the company that GetData used last.</summary>
        public void BeginTransaction()
        {
            (inTransaction = lastUsed).BeginTransaction();
        }

        public void EndTransaction(bool commit)
        {
            inTransaction.EndTransaction(commit);
            inTransaction = null;
        }
    }
}
