/*
 * Checks what the dump writes under /dump/server: params, version-dependent preferences, the
 * admin's shared SSL and the customization config. Each test seeds a Panel, often one made for a
 * given version, and reads the elements back.
 */
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace psa111dumpagent.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Returns the value of the named param, or null when the param is absent.
        /// </summary>
        private static string Param(XDocument dump, string name)
        {
            return dump.XPathSelectElement("/dump/server/param[name='" + name + "']/value")?.Value;
        }

        /// <summary>
        /// 11.1.12 reads maxSize from MailServerProperties and 11.1.13 reads it from
        /// ServiceNodeConfiguration, which the old and new values show.
        /// </summary>
        [Theory]
        [InlineData("11.1.12", "old")]
        [InlineData("11.1.13", "new")]
        public void ServerParamsAddTheLocalMailSettingsOfTheVersionAndThePoolMode(string version, string mailSetting)
        {
            using (Panel panel = new Panel(version))
            {
                // Rows for node 2 and for the webServer service must not appear, and the
                // IisAppPoolsPolicy row competes with the misc value of iis_app_pool_mode.
                panel.Sql("INSERT INTO ServiceNodes VALUES (2, 'remote-node'); INSERT INTO misc VALUES ('iis_app_pool_mode', 'misc'), ('admin_email', 'a@b');"
                    + " INSERT INTO MailServerProperties VALUES (1, 'maxSize', 'old'), (2, 'remote', 'x');"
                    + " INSERT INTO ServiceNodeConfiguration VALUES (1, 'mailServer', 'maxSize', 'new'), (1, 'webServer', 'other', 'x');"
                    + " INSERT INTO IisAppPoolsPolicy VALUES (1, 'dedicated')");
                XDocument dump = panel.Dump();

                Assert.Equal("a@b", Param(dump, "admin_email"));
                Assert.Equal(mailSetting, Param(dump, "maxSize"));
                // The policy table wins over misc.
                Assert.Equal("dedicated", Param(dump, "iis_app_pool_mode"));
                Assert.Null(Param(dump, "remote"));
                Assert.Null(Param(dump, "other"));
            }
        }

        /// <summary>
        /// 11.1.16 writes neither preference.
        /// </summary>
        [Theory]
        [InlineData("11.1.16", null, null)]
        [InlineData("11.1.17", "true", "required")]
        public void ServerPreferencesReadSniAndFtpOverSslFrom11_1_17(string version, string disableSni, string ftpOverSsl)
        {
            using (Panel panel = new Panel(version))
            {
                panel.Sql("INSERT INTO ServiceNodeConfiguration VALUES (1, 'webServer', 'sniDisabled', 'true'), (1, 'ftpServer', 'ftpOverSsl', 'required')");
                XDocument dump = panel.Dump();

                Assert.Equal(disableSni, dump.XPathSelectElement("/dump/server/preferences/disableSni")?.Value);
                Assert.Equal(ftpOverSsl, dump.XPathSelectElement("/dump/server/preferences/ftpOverSsl")?.Value);
                panel.Sql("DELETE FROM ServiceNodeConfiguration");
                // With no rows, 11.1.17 still writes disableSni as false, and 11.1.16 still writes
                // nothing.
                Assert.Equal(version == "11.1.17" ? "false" : null, panel.Dump().XPathSelectElement("/dump/server/preferences/disableSni")?.Value);
            }
        }

        [Fact]
        public void AdminSharedSslNamesItsDomainWithStatusOff()
        {
            using (Panel panel = new Panel())
            {
                panel.Subscription(10, "ssl.test");
                // Admin, client 1, is paired with domain 99, which has no domains row, so no
                // sharedSsl is written.
                panel.Sql("INSERT INTO sharedssldomains VALUES (1, 99)");
                Assert.Null(panel.Dump().XPathSelectElement("/dump/server/sharedSsl"));

                panel.Sql("UPDATE sharedssldomains SET domainId = 10");
                XElement sharedSsl = panel.Dump().XPathSelectElement("/dump/server/sharedSsl");
                Assert.Equal("ssl.test", sharedSsl.Element("domain").Value);
                // The admin's shared SSL is written with status OFF.
                Assert.Equal("OFF", sharedSsl.Element("status").Value);
            }
        }

        [Fact]
        public void CustomizationIsTheConfAsBase64AndAWarningWhenItCantBeRead()
        {
            using (Panel panel = new Panel())
            {
                string conf = panel.Root("admin/conf/customizations.conf");
                // With no file there is no customization element.
                Assert.Null(panel.Dump().XPathSelectElement("/dump/server/customization"));

                panel.Write(conf, "logo=x");
                // The config is written encoded, not as the stored text.
                Assert.Equal("bG9nbz14", panel.Dump().XPathSelectElement("/dump/server/customization/config").Value);

                File.Delete(conf);
                // A link to a missing target makes reading fail; the dump still exits with 0 and
                // logs a warning.
                File.CreateSymbolicLink(conf, "missing");
                panel.Dump();
                Assert.Contains("WARNING: Unable to backup customization config", panel.Log);
            }
        }
    }
}
