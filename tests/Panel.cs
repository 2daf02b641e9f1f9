/*
 * Gives each test its own MySQL database built from a schema script, plus a temporary folder
 * holding the panel root, the vhosts and the config, and runs the program's Main against them. A
 * Panel is made, seeded with Sql, Subscription and Write, then dumped one or more times; Dispose
 * drops the database and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using MySqlConnector;
using psadumpagent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace psa111dumpagent.Tests
{
    /// <summary>
    /// A panel of one test: its own database made from stubs/psa.sql, a panel root whose utilities are
    /// the stand-ins of stubs/root, a vhosts folder and the settings file. Dump runs the program's start.
    /// </summary>
    public sealed class Panel : IDisposable
    {
        /// <summary>
        /// This climbs four levels above the output folder, which with the usual
        /// bin/configuration/framework layout lands next to the tests project folder.
        /// </summary>
        private static readonly string s_stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        /// <summary>
        /// The string names no database, so it can create and drop the test database.
        /// </summary>
        private const string Server = "Server=localhost;User ID=psa;Password=psa";
        /// <summary>
        /// Each Panel gets a fresh name; the 'N' format gives 32 hex digits, which MySQL accepts
        /// unquoted.
        /// </summary>
        private readonly string m_db = "psatest_" + Guid.NewGuid().ToString("N");
        public readonly string Dir = Directory.CreateTempSubdirectory("psatest").FullName;
        /// <summary>
        /// Holds the captured error output of the last Dump.
        /// </summary>
        public string Log;

        /// <summary>
        /// The values of the elements that the XPath selects, joined by '|'.
        /// </summary>
        public static string Values(XNode node, string xpath)
        {
            return string.Join("|", node.XPathSelectElements(xpath).Select(e => e.Value));
        }

        public Panel(string version = "11.5.30")
        {
            // Links each utility path under the root to the file at the same relative path in
            // stubs/root, creating its folder first.
            foreach (string utility in new[] { "admin/bin/websrvmng", "bin/branding_theme", "bin/embedded_data", "bin/extension" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Root(utility)));
                File.CreateSymbolicLink(Root(utility), Path.Combine(s_stubs, "root", utility));
            }
            // The database is created over the server-level connection before Sql, which names the
            // database, can connect.
            Execute(Server, "CREATE DATABASE " + m_db);
            Sql(File.ReadAllText(Path.Combine(s_stubs, "psa.sql")));
            // Id 1 is relied on: Subscription gives its domains cl_id 1, and node 1 is the local
            // node.
            Sql("INSERT INTO clients VALUES (1, 'admin', 'admin', NULL, 'adm-1'); INSERT INTO ServiceNodes VALUES (1, 'local')");
            // Dump and Agent both hand this config file to the program.
            File.WriteAllLines(Config, new[] { "DB_CONNECTION=" + Server + ";Database=" + m_db, "ROOT_DIR=" + Root(""),
                "VHOSTS_DIR=" + Vhost(""), "VERSION=" + version, "CATALINA_HOME=/opt/tomcat" });
        }

        public string Config { get { return Path.Combine(Dir, "panel.conf"); } }
        public string DumpDir { get { return Path.Combine(Dir, "dump"); } }

        public string Root(string path)
        {
            return Path.Combine(Dir, "root", path);
        }

        public string Vhost(string path)
        {
            return Path.Combine(Dir, "vhosts", path);
        }

        /// <summary>Writes a file (a state file of the root, a vhost file), making its folders.</summary>
        public void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public void Sql(string sql)
        {
            Execute(Server + ";Database=" + m_db, sql);
        }

        /// <summary>A subscription of the admin with physical hosting.</summary>
        public void Subscription(int id, string name, string hosting = "")
        {
            // The hosting text is appended after dom_id, so callers pass text beginning with a
            // comma, such as ", php = 'true'".
            Sql(string.Format("INSERT INTO domains (id, name, cl_id, htype, guid) VALUES ({0}, '{1}', 1, 'vrt_hst', 'guid-{0}');"
                + " INSERT INTO hosting SET dom_id = {0} {2}", id, name, hosting));
        }

        public XDocument Dump(params string[] options)
        {
            StringWriter log = new StringWriter();
            TextWriter stderr = Console.Error;
            // Console.Error is process-wide, which is why the assembly turns off parallel tests;
            // the finally block restores it even if Main throws.
            Console.SetError(log);
            int exit;
            try
            {
                exit = Program.Main(new[] { "--config", Config, "--dump-dir", DumpDir }.Concat(options).ToArray());
            }
            finally
            {
                Console.SetError(stderr);
            }
            Log = log.ToString();
            // The log is the failure message, so a non-zero exit shows what was reported.
            Assert.True(exit == 0, Log);
            return XDocument.Load(Path.Combine(DumpDir, "dump.xml"));
        }

        /// <summary>The environment and agent that the start makes, for calls that the dump makes inside.</summary>
        public PsaDumpAgent Agent()
        {
            // DumpDir is created here because no Dump may have run yet.
            PsaDumpEnv env = new PsaDumpEnv(new DumpParams { m_configFile = Config, m_dumpDir = DumpDir });
            Directory.CreateDirectory(DumpDir);
            return new PsaDumpAgent(env, new FileNameStructureCreator(DumpDir));
        }

        public void Dispose()
        {
            // The database is dropped over the server-level connection, then the folder with its
            // links and written files is removed.
            Execute(Server, "DROP DATABASE " + m_db);
            Directory.Delete(Dir, true);
        }

        private static void Execute(string connectionString, string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
