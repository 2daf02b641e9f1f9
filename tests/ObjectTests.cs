/*
 * Checks how whole objects are dumped: subscriptions across the version splits, a subscription
 * without its vhost folder, sites inside a webspace, forwarding domains, and the shared SSL of
 * clients and resellers. Each case seeds rows and files in a Panel made for a given version, then
 * compares elements through Values, where a '|' in the XPath is a union read in document order.
 */
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using psadumpagent;
using Xunit;
using static psa111dumpagent.Tests.Panel;

namespace psa111dumpagent.Tests
{
    public class ObjectTests
    {
        /// <summary>
        /// Each row pairs an old version with a new one, and the expected strings are empty where
        /// the old version writes nothing.
        /// </summary>
        [Theory]
        [InlineData("11.1.14", "a=old", "p=old", "", "", "", "userData logs")]
        [InlineData("11.5.19", "a=new", "", "false", "fastcgi|7.4", "KEY", "CID_TYPE_string userData logs system")]
        public void SubscriptionFollowsTheVersionSplits(string version, string limit, string permission, string seoRedirect, string handler, string certificate, string content)
        {
            using (Panel panel = new Panel(version))
            {
                // php_handler_id and certificate_id tie the hosting row to the PhpHandlers and
                // certificates rows inserted below.
                panel.Subscription(10, "s.test", ", errdocs = 'true', php = 'true', php_handler_id = 'h1', certificate_id = 7");
                // The domain's limits_id and permissions_id point at set 1, while the subscription
                // property limitsId points at set 2, so the limit shows which source each version
                // reads.
                panel.Sql("UPDATE domains SET limits_id = 1, permissions_id = 1, cert_rep_id = 5; INSERT INTO Subscriptions VALUES (1, 10, 'domain');"
                    + " INSERT INTO SubscriptionProperties VALUES (1, 'limitsId', '2'), (1, 'overuse', 'notify'), (1, 'default_server_mysql', '1');"
                    + " INSERT INTO DatabaseServers VALUES (1, 'mysql', 'db1', 3306); INSERT INTO Limits VALUES (1, 'a', 'old'), (2, 'a', 'new');"
                    + " INSERT INTO Permissions VALUES (1, 'p', 'old'); INSERT INTO dom_param VALUES (10, 'x', 'y');"
                    + " INSERT INTO domain_aliases VALUES (10, 'alias.test', ''); INSERT INTO certificates VALUES (7, 'cert', 'KEY');"
                    + " INSERT INTO Repository VALUES (5, 7); INSERT INTO PhpHandlers VALUES ('h1', 'fastcgi', '7.4'); INSERT INTO web_users VALUES (10, 'wu', 'true')");
                // These vhost files feed the webuser security value and the logs content type.
                panel.Write(panel.Vhost("s.test/.zalnotor/wu.security"), "acl");
                panel.Write(panel.Vhost("s.test/logs/access.log"), "log");
                panel.Write(panel.Root("var/errdocs/s.test"), "<errdocs/>");
                XElement domain = panel.Dump().XPathSelectElement("//domain[name='s.test']");

                // In both versions the default server comes from the subscription property
                // default_server_mysql.
                Assert.Equal("db1", Values(domain, "preferences/defualtDbServers/dbServer/host"));
                Assert.Equal("x|eQ==", Values(domain, "properties/domParams/param/*"));
                // 11.1.14 reads limit set 1 from the domain and 11.5.19 reads set 2 from the
                // property; only the old version writes a permission.
                Assert.Equal(limit, string.Join("=", domain.XPathSelectElements("limit/*").Select(e => e.Value)));
                Assert.Equal(permission, string.Join("=", domain.XPathSelectElements("permission/*").Select(e => e.Value)));
                Assert.Equal("notify", Values(domain, "overuse"));
                // An empty alias value gives seoRedirect false in 11.5.19 and no element in
                // 11.1.14.
                Assert.Equal(seoRedirect, Values(domain, "alias/seoRedirect"));
                Assert.Equal(handler, Values(domain, "phosting/scripting/php_handler_type|phosting/scripting/php_version"));
                // The new version writes the certificate as the hash of its key, computed by
                // CommonEnv.getStringHash.
                Assert.Equal(certificate == "" ? "" : CommonEnv.getStringHash(certificate), Values(domain, "phosting/certificate"));
                Assert.Equal(content, Values(domain, "phosting/content/type").Replace("|", " "));
                Assert.Equal("true|YWNs", Values(domain, "phosting/webuser/scripting/php|phosting/webuser/security"));
                // The web user has php but gets no php_handler_type of its own.
                Assert.Equal("", Values(domain, "phosting/webuser/scripting/php_handler_type"));
            }
        }

        [Fact]
        public void SubscriptionWithoutVhostOrDatabasesForwardingAndUnknownHandler()
        {
            using (Panel panel = new Panel())
            {
                // The handler id 'gone' has no PhpHandlers row, and no vhost folder is made for
                // this domain.
                panel.Subscription(10, "novhost.test", ", php = 'true', php_handler_id = 'gone'");
                panel.Sql("INSERT INTO domains (id, name, cl_id, htype) VALUES (20, 'fwd.test', 1, 'std_fwd');"
                    + " INSERT INTO forwarding VALUES (20, 'http://a.test', 301), (20, 'http://b.test', 302);"
                    + " INSERT INTO Subscriptions VALUES (1, 10, 'domain'); INSERT INTO SubscriptionProperties VALUES (1, 'default_server_mysql', '1');"
                    + " INSERT INTO DatabaseServers VALUES (1, 'oracle', 'db1', 1)");
                panel.Write(panel.Root("var/errdocs/novhost.test"), "<errdocs/>");
                XDocument dump = panel.Dump();

                XElement domain = dump.XPathSelectElement("//domain[name='novhost.test']");
                Assert.Contains("WARNING: Vhost dir " + panel.Vhost("novhost.test") + " of domain novhost.test does not exist", panel.Log);
                Assert.Contains("ERROR: Unable to backup default DB servers for subscription novhost.test", panel.Log);
                // Without the vhost folder there is no content element, and the oracle server
                // drops defualtDbServers with an error instead of failing the dump.
                Assert.Null(domain.XPathSelectElement("phosting/content"));
                Assert.Null(domain.XPathSelectElement("preferences/defualtDbServers"));
                // With the handler unknown, scripting keeps only the php flag.
                Assert.Equal("true", Values(domain, "phosting/scripting/*"));
                // dbusers is written even though the domain has no users.
                Assert.NotNull(domain.XPathSelectElement("databases/dbusers"));
                // Only the first forwarding row, with code 301, is written.
                Assert.Equal("http://a.test|301", Values(dump.XPathSelectElement("//domain[name='fwd.test']"), "shostingObject/*"));
            }
        }

        /// <summary>
        /// 11.1.17 finds no site content and writes no seoRedirect, while 11.5.19 finds statistics
        /// and logs.
        /// </summary>
        [Theory]
        [InlineData("11.1.17", "", "")]
        [InlineData("11.5.19", "statistics|logs", "false")]
        public void SiteUsesItsWebspaceVhostAndSiteApps(string version, string content, string seoRedirect)
        {
            using (Panel panel = new Panel(version))
            {
                panel.Subscription(10, "s.test");
                // blog.s.test and go.s.test live in webspace 10; mail user 1 is on s.test and mail
                // user 2 on blog.s.test, and each SiteApps entry lists one mail user by id.
                panel.Sql("INSERT INTO domains (id, name, cl_id, webspace_id, htype) VALUES (11, 'blog.s.test', 1, 10, 'vrt_hst'), (12, 'go.s.test', 1, 10, 'std_fwd');"
                    + " INSERT INTO hosting SET dom_id = 11; INSERT INTO forwarding VALUES (12, 'http://a.test', 302);"
                    + " INSERT INTO dom_param VALUES (11, 'x', 'y'); INSERT INTO domain_aliases VALUES (11, 'alias.test', NULL);"
                    + " INSERT INTO mail VALUES (1, 10, 'a'), (2, 11, 'b'); INSERT INTO SiteApps VALUES"
                    + " (10, '<sapp-installed><aps-registry-id>app1</aps-registry-id><mail-users><mail-user><id>1</id><aps-registry-id>r1</aps-registry-id></mail-user></mail-users></sapp-installed>'),"
                    + " (11, '<sapp-installed><aps-registry-id>app2</aps-registry-id><mail-users><mail-user><id>2</id><aps-registry-id>r2</aps-registry-id></mail-user></mail-users></sapp-installed>')");
                // Site content is looked up by site name inside the vhost of the webspace, s.test,
                // and not in a folder of its own.
                panel.Write(panel.Vhost("s.test/logs/blog.log"), "log");
                panel.Write(panel.Vhost("s.test/.zalnotor/statistics/blog.s.test/s.html"), "stats");
                XDocument dump = panel.Dump();

                XElement site = dump.XPathSelectElement("//domain/site[name='blog.s.test']");
                Assert.Equal("x|eQ==", Values(site, "properties/domParams/param/*"));
                Assert.Equal(content, Values(site, "phosting/content/type"));
                Assert.Equal(seoRedirect, Values(site, "alias/seoRedirect"));
                // Each mail user gets the registry id and then the application of the entry that
                // lists its id.
                Assert.Equal("r2|app2", Values(site, "mailsystem/mailuser/apsServices/apsService/*"));
                Assert.Equal("r1|app1", Values(dump.XPathSelectElement("//domain[name='s.test']"), "mailsystem/mailuser/apsServices/apsService/*"));
                Assert.Equal("302", Values(dump.XPathSelectElement("//domain/site[name='go.s.test']"), "shostingObject/httpcode"));
            }
        }

        [Fact]
        public void ClientsAndResellersGetTheirSharedSslAndNoIisPool()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "ssl.test");
                // sharedssldomains pairs a client id with a domain id, and domain 99 has no row;
                // the reseller's settings come from cl_param instead.
                panel.Sql("INSERT INTO clients VALUES (2, 'reseller', 'r1', 1, 'r'), (3, 'client', 'c1', 2, 'c'), (4, 'client', 'c2', 1, 'd');"
                    + " INSERT INTO sharedssldomains VALUES (3, 10), (3, 99), (4, 99);"
                    + " INSERT INTO cl_param VALUES (2, 'shared_ssl_domain', 'res.test'), (2, 'shared_ssl_status', 'on')");
                XDocument dump = panel.Dump();

                // c1's rows give ssl.test with status OFF, and the row with the missing domain
                // adds nothing, so c2 gets no sharedSsl.
                Assert.Equal("ssl.test|OFF", Values(dump.XPathSelectElement("//client[Name='c1']"), "sharedSsl/*"));
                Assert.Null(dump.XPathSelectElement("//client[Name='c2']/sharedSsl"));
                // The 'on' status in cl_param is written as ON.
                Assert.Equal("res.test|ON", Values(dump.XPathSelectElement("//reseller"), "sharedSsl/*"));
                // No object under admin gets an IIS application pool.
                Assert.Empty(dump.XPathSelectElements("/dump/admin//iisAppPool"));
            }
        }
    }
}
