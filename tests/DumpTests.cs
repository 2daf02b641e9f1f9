/*
 * Runs one full dump over a panel holding a reseller, two clients, a subscription with a site, an
 * admin-owned domain and a server plan, and checks where each object lands in the XML tree.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace psa111dumpagent.Tests
{
    public class DumpTests
    {
        [Fact]
        public void DumpsTheWholePanel()
        {
            using (Panel panel = new Panel())
            {
                // The fourth client value is the owner's id, so res sits under admin, cli under
                // res and o'wn under admin; site.test sets its webspace_id to 10, which makes it a
                // site of sub.test.
                panel.Sql("INSERT INTO clients VALUES (2, 'reseller', 'res', 1, 'r-1'), (3, 'client', 'cli', 2, 'c-1'), (4, 'client', 'o\\'wn', 1, 'c-2');"
                    + " INSERT INTO domains (id, name, cl_id, webspace_id, htype) VALUES (10, 'sub.test', 3, 0, 'vrt_hst'), (11, 'site.test', 3, 10, 'vrt_hst'),"
                    + " (12, 'admin.test', 1, 0, 'none'); INSERT INTO hosting (dom_id) VALUES (10), (11);"
                    + " INSERT INTO Templates VALUES (1, 'Plan', 'server')");
                XDocument dump = panel.Dump();

                // The dump carries this version even though Panel's default version is 11.5.30.
                Assert.Equal("11.1", dump.Root.Attribute("version").Value);
                XElement reseller = dump.XPathSelectElement("/dump/admin/reseller[Name='res']");
                XElement subscription = reseller.XPathSelectElement("client[Name='cli']/domain[name='sub.test']");
                Assert.NotNull(subscription.XPathSelectElement("phosting"));
                Assert.Equal("site.test", subscription.XPathSelectElement("site/name").Value);
                // The XPath uses a double-quoted literal because the login holds an apostrophe.
                Assert.NotNull(dump.XPathSelectElement("/dump/admin/client[Name=\"o'wn\"]"));
                Assert.NotNull(dump.XPathSelectElement("/dump/admin/domain[name='admin.test']"));
                Assert.Equal("Plan", dump.XPathSelectElement("/dump/server/plan/name").Value);
            }
        }
    }
}
