/*
 * Checks single dumpers, either through a full dump or by calling them on the agent that Panel
 * builds: plan items and default database servers, database users, autoresponder limits,
 * performance settings, hotlink protection and subscription properties. Several tests also expect
 * a line in the captured log while the dump still exits with 0.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using psa111dumpagent.Dumpers;
using psadumpschema;
using Xunit;

namespace psa111dumpagent.Tests
{
    public class DumperTests
    {
        /// <summary>
        /// Turns each item of the named server plan into 'name=value' in document order, so the
        /// assertions compare whole item lists, order included.
        /// </summary>
        private static string[] Items(XDocument dump, string plan)
        {
            return dump.XPathSelectElements("/dump/server/plan[name='" + plan + "']/item").Select(i => i.Element("name").Value + "=" + i.Element("value").Value).ToArray();
        }

        [Fact]
        public void PlansGetDefaultDbServersAndItemsOfTheirPhpHandler()
        {
            using (Panel panel = new Panel())
            {
                // Known's handler h1 exists and Unknown's h9 does not, and Unknown's default
                // server 99 has no row; Old is a reseller plan with only a php_version and a
                // default server that does exist.
                panel.Sql("INSERT INTO DatabaseServers VALUES (1, 'mysql', 'db1', 3306), (2, 'mssql', 'db2', 1433);"
                    + " INSERT INTO PhpHandlers VALUES ('h1', 'fastcgi', '5.6');"
                    + " INSERT INTO Templates VALUES (1, 'Known', 'server'), (2, 'Unknown', 'server'), (3, 'Old', 'reseller');"
                    + " INSERT INTO TmplData VALUES (1, 'handler_type', 'h1'), (1, 'php_version', 'stale'), (1, 'default_server_mysql', '1'),"
                    + " (1, 'default_server_mssql', '2'), (2, 'handler_type', 'h9'), (2, 'default_server_mysql', '99'),"
                    + " (3, 'php_version', '7'), (3, 'default_server_mysql', '1')");
                XDocument dump = panel.Dump();

                // The handler's row rewrites the items: php_version takes the handler's type
                // column and fcgi_version takes its version, so the stored 'stale' value is gone.
                Assert.Equal(new[] { "handler_type=h1", "php_version=fastcgi", "fcgi_version=5.6" }, Items(dump, "Known"));
                Assert.Equal(new[] { "db1", "db2" }, dump.XPathSelectElements("/dump/server/plan[name='Known']/defualtDbServers/dbServer/host").Select(h => h.Value));
                // With no handler row, only handler_type is kept, and a missing default server
                // leaves out the whole defualtDbServers element.
                Assert.Equal(new[] { "handler_type=h9" }, Items(dump, "Unknown"));
                Assert.Null(dump.XPathSelectElement("/dump/server/plan[name='Unknown']/defualtDbServers"));
                // Old keeps its php_version as stored and gets no defualtDbServers element,
                // although server 1 exists.
                Assert.Equal(new[] { "php_version=7" }, Items(dump, "Old"));
                Assert.Null(dump.XPathSelectElement("/dump/server/plan[name='Old']/defualtDbServers"));

                // An oracle server that no plan references is enough to make reading Known's
                // defaults fail; the error is logged and the plan's items are still written.
                panel.Sql("INSERT INTO DatabaseServers VALUES (3, 'oracle', 'db3', 1)");
                dump = panel.Dump();
                Assert.Contains("ERROR: Unable to backup default DB servers for plan Known", panel.Log);
                Assert.Equal(new[] { "handler_type=h1", "php_version=fastcgi", "fcgi_version=5.6" }, Items(dump, "Known"));
            }
        }

        [Fact]
        public void DefaultDbServersAreReadWhenTheDumperIsMade()
        {
            using (Panel panel = new Panel())
            {
                // The dumper is made before any server row exists, and the null result shows that
                // servers are read once at construction, not at each call.
                DefaultDbServersDumper dumper = new DefaultDbServersDumper(panel.Agent());
                panel.Sql("INSERT INTO DatabaseServers VALUES (1, 'mysql', 'db1', 3306)");

                Assert.Null(dumper.getDefaultsWithoutCredentials(new System.Collections.Generic.Dictionary<string, string> { { "default_server_mysql", "1" } }));
            }
        }

        [Fact]
        public void DbUsersWithoutDatabaseCarryTheirServerAndAFailingRowIsSkipped()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "db.test");
                // Users with database 0 belong to no database, and 'bad' points at the oracle
                // server 2.
                panel.Sql("INSERT INTO DatabaseServers VALUES (1, 'mysql', 'db1', 3306), (2, 'oracle', 'db2', 1); INSERT INTO accounts VALUES (1);"
                    + " INSERT INTO data_bases VALUES (5, 'shop', 10, 1);"
                    + " INSERT INTO db_users VALUES ('free', 1, 0, 1, 10), ('bad', 1, 0, 2, 10), ('bound', 1, 5, 1, 10)");
                XElement databases = panel.Dump().XPathSelectElement("//domain[name='db.test']/databases");

                // A user bound to a database is written inside that database, not in dbusers.
                Assert.Equal("bound", databases.XPathSelectElement("database[name='shop']/dbuser/login").Value);
                XElement user = databases.XPathSelectElement("dbusers/dbuser");
                Assert.Equal("free", user.Element("login").Value);
                // A free user carries its own server as type, host and port.
                Assert.Equal("mysql|db1|3306", Panel.Values(user, "dbServer/*"));
                // 'bad' is skipped with a logged error, which leaves only 'free' in dbusers, while
                // the dump still succeeds.
                Assert.Single(databases.XPathSelectElements("dbusers/dbuser"));
                Assert.Contains("ERROR: Cannot backup DB user 'bad'", panel.Log);
            }
        }

        [Fact]
        public void AutoresponderLimitIsTheAnswerFrequency()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "mail.test");
                panel.Sql("INSERT INTO mail VALUES (1, 10, 'info'); INSERT INTO mail_resp VALUES (1, 'often', '5'), (1, 'never', '')");
                XElement user = panel.Dump().XPathSelectElement("//domain[name='mail.test']/mailsystem/mailuser");

                // The limit is written value first, then the MessageInterval name.
                Assert.Equal("5=MessageInterval", string.Join("=", user.XPathSelectElements("autoresponder[name='often']/autoresponderLimit/*").Select(e => e.Value)));
                // An empty interval writes no limit element at all.
                Assert.Empty(user.XPathSelectElements("autoresponder[name='never']/autoresponderLimit"));
            }
        }

        [Fact]
        public void PerformanceSettingsOfDomainsAndSubdomainsAndAWarningWhenTheyCantBeRead()
        {
            using (Panel panel = new Panel())
            {
                // The text after dom_id becomes extra column assignments on the hosting row.
                panel.Subscription(10, "perf.test", ", max_connection = '7', traffic_bandwidth = '9'");
                panel.Subscription(11, "sub.perf.test", ", max_connection = '3'");
                Assert.Equal("7", panel.Dump().XPathSelectElement("//domain[name='perf.test']/performance/maxConnections").Value);
                // Given the domain name and the 'sub' prefix, the dumper returns the settings of
                // sub.perf.test, 3 rather than the parent's 7.
                Assert.Equal("3", panel.Agent().DumpersFactory.PerformanceDumper.getPerformanceSettings("perf.test", "sub").maxConnections);

                // Without this column the performance query fails, so the element is dropped and a
                // warning is logged, yet the dump still exits with 0.
                panel.Sql("ALTER TABLE hosting DROP COLUMN traffic_bandwidth");
                Assert.Null(panel.Dump().XPathSelectElement("//domain[name='perf.test']/performance"));
                Assert.Contains("WARNING: Unable to dump performance settings", panel.Log);
            }
        }

        [Fact]
        public void HotlinkProtectionIsReadAtTheDomainLevel()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "hot.test");
                panel.Sql("INSERT INTO hotlink_prot VALUES (10, 'jpg gif', 'true'), (11, 'png', 'false'); INSERT INTO hotlink_friends VALUES (10, 'friend.test')");
                XElement protection = panel.Dump().XPathSelectElement("//domain[name='hot.test']/hotlinkProtection");

                // The values come in this order: the flag, the extension list, then the friend
                // domain.
                Assert.Equal("true|jpg gif|friend.test", Panel.Values(protection, "*"));
                // Of the two ids passed, the result comes from the first, so domain 10's settings
                // win over row 11.
                Assert.Equal("jpg gif", panel.Agent().DumpersFactory.HotlinkProtectionDumper.dumpHotlinkProtection("10", "11").extensions);
            }
        }

        [Fact]
        public void SubscriptionPropertiesAreWrittenForDomainsOnly()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "props.test");
                panel.Subscription(11, "bare.test");
                panel.Subscription(12, "none.test");
                // Subscriptions link an id to an object id and type: 1 goes to props.test, 2 to
                // bare.test and 3 to reseller 2, while none.test has no row.
                panel.Sql("INSERT INTO clients VALUES (2, 'reseller', 'res', 1, 'r');"
                    + " INSERT INTO Subscriptions VALUES (1, 10, 'domain'), (2, 11, 'domain'), (3, 2, 'client');"
                    + " INSERT INTO SubscriptionProperties VALUES (1, 'note', 'ä'), (3, 'note', 'x')");
                XDocument dump = panel.Dump();

                // The property value is written encoded, not as the stored text.
                Assert.Equal("note=w6Q=", string.Join("=", dump.XPathSelectElements("//domain[name='props.test']/subscription/properties/property/*").Select(e => e.Value)));
                Assert.NotNull(dump.XPathSelectElement("//domain[name='bare.test']/subscription"));
                Assert.Null(dump.XPathSelectElement("//domain[name='bare.test']/subscription/properties"));
                // A domain with no Subscriptions row gets no subscription element.
                Assert.Null(dump.XPathSelectElement("//domain[name='none.test']/subscription"));
                Assert.NotNull(dump.XPathSelectElement("//reseller/subscription"));
                // The reseller's subscription is written, but its property row is not.
                Assert.Null(dump.XPathSelectElement("//reseller/subscription/properties"));
            }
        }
    }
}
