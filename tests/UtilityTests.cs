/*
 * Checks the dump agent's utility behaviour against a Panel test fixture, whose shown use here is
 * to seed files, SQL rows and subscriptions, then run dumps, read the log and reach the agent's
 * DumpEnv. Each test opens its own Panel in a using block, seeds state, and asserts on the dump
 * XML, the log text or DumpEnv answers. Some tests first assert a default case, then change one
 * input and assert the other outcome.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using psadumpagent;
using Xunit;
using PoolTypes = psadumpagent.CommonEnv.CommonFunction.IisAppPoolTypes;

namespace psa111dumpagent.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void IisPoolCpuLimitComesFromWebSrvMng()
        {
            using (Panel panel = new Panel())
            {
                DumpEnv env = panel.Agent().DumpEnv;
                // Each tuple is the raw file text, the expected turnedOn and the expected
                // cpuUsage: 4294967295 yields false with -1, 37 yields true with 37, and 101
                // yields null for both.
                foreach (var limit in new[] { Tuple.Create("4294967295", (bool?)false, (int?)-1), Tuple.Create("37", (bool?)true, (int?)37), Tuple.Create("101", (bool?)null, (int?)null) })
                {
                    // The file name is the pool name followed by "DomainPool", and the name keeps
                    // its double quote unchanged, so the quote must pass through into the path
                    // lookup.
                    panel.Write(panel.Root("var/apppools/a\"bDomainPool"), limit.Item1);
                    // The same env object is reused on every pass, so each pass checks that the
                    // file is read again rather than reused from the previous pass.
                    env.GetIisAppPoolCpuUsageSettings(PoolTypes.Domain, "a\"b", out bool? turnedOn, out int? cpuUsage);
                    Assert.Equal(limit.Item2, turnedOn);
                    Assert.Equal(limit.Item3, cpuUsage);
                }
                env.GetIisAppPoolCpuUsageSettings(PoolTypes.Domain, "missing", out bool? failedOn, out int? failedUsage);
                // Coalescing into object lets one assertion require that both outputs are null
                // when no file exists for the pool.
                Assert.Null(failedOn ?? (object)failedUsage);
                // An empty pool name throws rather than giving the null pair that a missing file
                // gives.
                Assert.Throws<ArgumentException>(() => env.GetIisAppPoolCpuUsageSettings(PoolTypes.Domain, "", out _, out _));

                // The trailing newline must be tolerated, and the server pool must appear in the
                // dump as the values "false" and "-1" joined by the Values helper.
                panel.Write(panel.Root("var/apppools/zalnotorServerPool"), "4294967295\n");
                Assert.Equal("false|-1", Panel.Values(panel.Dump(), "/dump/server/iisAppPool/*"));
            }
        }

        [Fact]
        public void VhostContentIsTheVhostLessServiceDirsOrItsPathWhenDeferred()
        {
            using (Panel panel = new Panel("11.1.16"))
            {
                // The extra text is appended to the subscription row and sets errdocs to true for
                // this domain.
                panel.Subscription(10, "web.test", ", errdocs = 'true'");
                // Files are seeded in httpdocs, logs, statistics and the .zalnotor directory, and
                // the archive check below expects only the httpdocs file in userData.
                foreach (string file in new[] { "httpdocs/index.html", "logs/access.log", ".zalnotor/statistics/web.test/s.html", ".zalnotor/conf" })
                    panel.Write(panel.Vhost("web.test/" + file), file);
                panel.Write(panel.Root("var/vdirs/web.test"), "<vdirs><vdir/></vdirs>");
                panel.Write(panel.Root("var/errdocs/web.test"), "<errdocs/>");
                XElement phosting = panel.Dump().XPathSelectElement("//domain[name='web.test']/phosting");

                // The vdirs file content must be embedded as XML under virtualDirs, not as escaped
                // text.
                Assert.Equal("<vdirs><vdir /></vdirs>", phosting.XPathSelectElement("preferences/virtualDirs").FirstNode.ToString(SaveOptions.DisableFormatting));
                // The order of the content types is asserted as well as the set of types.
                Assert.Equal("CID_TYPE_string userData statistics logs system", string.Join(" ", phosting.Elements("content").Select(c => c.Element("type").Value)));
                string userData = Path.Combine(panel.DumpDir, phosting.XPathSelectElement("content[type='userData']/file").Value);
                using (ZipArchive zip = ZipFile.OpenRead(userData))
                    Assert.Equal(new[] { "httpdocs/index.html" }, zip.Entries.Select(e => e.FullName));

                // With --deferred-content, userData gives the vhost directory as its source and
                // writes no archive file.
                phosting = panel.Dump("--deferred-content").XPathSelectElement("//domain[name='web.test']/phosting");
                Assert.Equal(panel.Vhost("web.test"), phosting.XPathSelectElement("content[type='userData']/source").Value);
                Assert.Null(phosting.XPathSelectElement("content[type='userData']/file"));
            }
        }

        [Fact]
        public void ThemeSkinsArePackedAndAFailureOtherThanAGoneThemeIsReported()
        {
            using (Panel panel = new Panel())
            {
                // Reseller r1 names a skin called "gone" and r2 names a blank skin, and neither
                // may produce reseller content or an ERROR line.
                panel.Sql("INSERT INTO misc VALUES ('theme_skin', 'blue'); INSERT INTO clients VALUES (2, 'reseller', 'r1', 1, 'r1'), (3, 'reseller', 'r2', 1, 'r2');"
                    + " INSERT INTO cl_param VALUES (2, 'theme_skin', 'gone'), (3, 'theme_skin', ' ')");
                panel.Write(panel.Root("var/themes/blue/theme.css"), "body {}");
                string temp = Path.Combine(panel.Dir, "tmp");
                Directory.CreateDirectory(temp);
                // Redirecting TMPDIR into the panel directory lets the test confirm below that a
                // failed skin dump leaves no temporary files; the finally block clears the
                // variable so other tests are not affected.
                Environment.SetEnvironmentVariable("TMPDIR", temp);
                try
                {
                    XDocument dump = panel.Dump();
                    Assert.Equal("skin", dump.XPathSelectElement("/dump/server/content/type").Value);
                    Assert.Empty(dump.XPathSelectElements("//reseller/content"));
                    Assert.DoesNotContain("ERROR", panel.Log);

                    File.Delete(panel.Root("bin/branding_theme"));
                    // Replacing the branding_theme script with one that exits with code 2 forces
                    // the skin dump to fail for a reason other than a missing theme.
                    panel.Write(panel.Root("bin/branding_theme"), "#!/bin/sh\nexit 2\n");
                    File.SetUnixFileMode(panel.Root("bin/branding_theme"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
                    // The failure must not stop the dump, so the admin reseller is still present.
                    Assert.NotNull(panel.Dump().XPathSelectElement("/dump/admin/reseller"));
                    Assert.Contains("ERROR: Unable to dump theme skin", panel.Log);
                    // The temporary directory must be empty after the failure.
                    Assert.Empty(Directory.GetFiles(temp));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("TMPDIR", null);
                }
            }
        }

        [Fact]
        public void ExtensionPackagesAreFilteredLoggedAndAttachedToTheirOwners()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "ext.test");
                panel.Sql("INSERT INTO misc VALUES ('server_guid', 'srv'); INSERT INTO clients VALUES (2, 'reseller', 'r1', 1, 'r-1'), (3, 'client', 'c1', 2, 'c-1')");
                foreach (string uuid in new[] { "srv", "r-1", "c-1" })
                    panel.Write(panel.Root("var/extensions/" + uuid + ".xml"), "<package><object><data/></object></package>");
                panel.Write(panel.Root("var/extensions/guid-10.xml"), "<package><log><message><code>1</code><text>careful</text><severity>warning</severity></message></log>"
                    + "<object><instructions/><service name='mail'><log><message><code>2</code><text>broken</text><severity>error</severity></message></log>"
                    + "<instructions/><resource><instructions/></resource></service><service name='hosting'/></object></package>");
                // With --configuration-only and --mail-only, the package must keep only the mail
                // service and its resource, drop every instructions and log element, and drop the
                // hosting service.
                XDocument dump = panel.Dump("--configuration-only", "--mail-only");

                Assert.Equal("<package><object><service name=\"mail\"><resource></resource></service></object></package>",
                    dump.XPathSelectElement("//domain[name='ext.test']/extensionPackage").FirstNode.ToString(SaveOptions.DisableFormatting));
                // Package log messages are written to the agent log as severity, code and text,
                // for example "WARNING: 1:careful".
                Assert.Contains("WARNING: 1:careful", panel.Log);
                Assert.Contains("ERROR: 2:broken", panel.Log);
                Assert.Contains("<type>configuration</type>", panel.Log);
                // Packages stored under the server guid and the client uuids are attached to the
                // server, the reseller and the client, which gives three elements.
                Assert.Equal(3, dump.XPathSelectElements("/dump/server/extensionPackage|//reseller/extensionPackage|//client/extensionPackage").Count());

                // Without filter options the hosting service stays in the domain's package.
                Assert.NotNull(panel.Dump().XPathSelectElement("//domain[name='ext.test']/extensionPackage/package/object/service[@name='hosting']"));
            }
        }

        [Fact]
        public void EmbeddedDataOfSubscriptionsClientsAndResellerPreferences()
        {
            using (Panel panel = new Panel())
            {
                panel.Sql("INSERT INTO clients VALUES (2, 'reseller', 'r1', 1, 'r-1'), (3, 'client', 'c1', 1, 'c-1')");
                panel.Subscription(10, "emb.test");
                // Embedded files are keyed by the domain name for a subscription, by the client id
                // for a client, and by the reseller id for reseller preferences.
                foreach (string path in new[] { "OBJCLASS_DOMAIN/emb.test", "OBJCLASS_CLIENT/3", "reseller/2" })
                    panel.Write(panel.Root("var/embedded/" + path + ".xml"), "<kept/>");
                XDocument dump = panel.Dump();

                Assert.Equal(3, dump.XPathSelectElements("//domain[name='emb.test']/embeddedData/kept|//client[Name='c1']/embeddedData/kept|//reseller/preferences/embeddedData/kept").Count());
            }
        }

        [Fact]
        public void EnvAnswersSiteWwwRootAndCatalinaHome()
        {
            using (Panel panel = new Panel("11.5.18"))
            {
                panel.Subscription(10, "www.test", ", www_root = '/vhosts/www.test/httpdocs'");
                DumpEnv env = panel.Agent().DumpEnv;

                // The answer comes from the www_root column of the second argument's subscription,
                // and the first argument does not change it.
                Assert.Equal("/vhosts/www.test/httpdocs", env.getSubDomainWwwRootDir("ignored", "www.test"));
                Assert.Throws<ArgumentException>(() => env.getSubDomainWwwRootDir("www.test", ""));
                // Panel version 11.5.18 expects the fixed /opt/tomcat path, while 11.5.19 below
                // expects a path under the panel root, written with a backslash.
                Assert.Equal("/opt/tomcat", env.CatalinaHome);
            }
            using (Panel panel = new Panel("11.5.19"))
            {
                Assert.Equal(panel.Root("var\\tomcat"), panel.Agent().DumpEnv.CatalinaHome);
            }
        }
    }
}
