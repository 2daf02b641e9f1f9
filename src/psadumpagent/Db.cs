/*
 * Runs SQL against the panel's MySQL database and returns rows as text. Db.query puts each
 * argument into the SQL string and opens a connection from the DB_CONNECTION setting. It copies
 * every row into a PSASQLRecordSet before the reader and connection close. PsaStructure builds
 * single-value lookups on top of it, and callers call next() before reading any column.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace psadumpagent
{
    /// <summary>
    /// The panel database, as the DB_CONNECTION setting names it.
    /// </summary>
    public class Db
    {
        /// <summary>
        /// Each '?' is replaced in turn by its value's text, with backslashes and quotes escaped and no
        /// quotes added: the SQL quotes where it needs to.
        /// </summary>
        public PSASQLRecordSet query(string sql, params object[] args)
        {
            StringBuilder text = new StringBuilder();
            int next = 0;
            foreach (char c in sql)
            {
                // A '?' beyond the argument count stays as a literal '?', and a null argument
                // becomes empty text; an argument it's is inserted as it\'s.
                if (c == '?' && next < args.Length)
                    text.Append(Convert.ToString(args[next++], CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\""));
                else
                    text.Append(c);
            }

            using (MySqlConnection connection = new MySqlConnection(DumpEnv.getConfigParam("DB_CONNECTION")))
            {
                connection.Open();
                using (MySqlCommand command = new MySqlCommand(text.ToString(), connection))
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    // Returning here still works after the reader and connection are disposed,
                    // because the record set's constructor has already copied every row.
                    return new PSASQLRecordSet(reader);
                }
            }
        }
    }

    /// <summary>
    /// The rows of a query, read whole, so that other queries may run while it is walked.
    /// </summary>
    public class PSASQLRecordSet : IDisposable
    {
        /// <summary>
        /// Column names map to their index case-insensitively; when two columns share a name,
        /// TryAdd keeps the first one's index.
        /// </summary>
        private readonly Dictionary<string, int> m_columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> m_rows = new List<string[]>();
        /// <summary>
        /// -1 means before the first row, so the indexers work only after next() has returned true.
        /// </summary>
        private int m_current = -1;

        public PSASQLRecordSet(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                m_columns.TryAdd(reader.GetName(i), i);
            while (reader.Read())
            {
                string[] row = new string[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    object value = reader.GetValue(i);
                    // SQL NULL becomes null, byte arrays are decoded as UTF-8, and everything else
                    // is formatted with the invariant culture.
                    row[i] = value is DBNull ? null : value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                m_rows.Add(row);
            }
        }

        public bool next()
        {
            return ++m_current < m_rows.Count;
        }

        public string this[int index]
        {
            get { return m_rows[m_current][index]; }
        }

        public string this[string name]
        {
            get { return m_rows[m_current][m_columns[name]]; }
        }

        public string getItemByName(string name)
        {
            return this[name];
        }

        public T getEnum<T>(string name) where T : struct
        {
            // Matches the column text to an enum member name, ignoring case; text that names no
            // member makes Enum.Parse throw.
            return Enum.Parse<T>(this[name], true);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Where the panel keeps its objects.
    /// </summary>
    public class PsaStructure
    {
        private readonly Db m_db = new Db();

        public string GetSiteWwwRoot(string siteName)
        {
            return value("SELECT h.www_root FROM hosting AS h JOIN domains AS d ON d.id = h.dom_id WHERE d.name = '?'", siteName);
        }

        public string GetDomainFromId(string domainId)
        {
            return value("SELECT name FROM domains WHERE id = '?'", domainId);
        }

        private string value(string sql, string arg)
        {
            using (PSASQLRecordSet rs = m_db.query(sql, arg))
            {
                // Returns the first column of the first row, or null when no row comes back;
                // GetDomainFromId("7") runs SELECT name FROM domains WHERE id = '7'.
                return rs.next() ? rs[0] : null;
            }
        }
    }
}
