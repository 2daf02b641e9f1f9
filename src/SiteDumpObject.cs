/*
 * Site dump object for this version that changes parts of the inherited site dump, mostly by
 * product version read from Config. It adds domain parameters as Base64 name/value pairs after the
 * base extras and omits the IIS application pool. From 11.1.18 on it rebuilds physical hosting
 * content. From 11.5.19 on it also reads alias SEO redirect, the hosting certificate and PHP
 * handler details. Mail users from the base dump get application service links from
 * getDomainSiteApp's object, which must be this version's SiteAppDumpObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using psabackupcommon;
using psabackupcommon.Pem;
using psadumpagent;
using psadumpschema;
using Types = psadumpschema.Types;
using psadumpagent.PhostingDump;
using psadumpagent.SQL;
using psa9dumpagent;
using psa9dumpagent.PSADBDataParser;
using psadumpagent.SQL.DataParser;
using psa100dumpagent;
using psa111dumpagent.Dumpers;
using psa111dumpagent.Features.PhpHandlers;
using psadumpagent.parameters;
using psadumpagent.Utills;
using psa110dumpagent;
using psadumpagent.Features.DnsZones;

namespace psa111dumpagent
{
    public class SiteDumpObject : psa110dumpagent.SiteDumpObject
    {
        public SiteDumpObject(Psa9DumpAgent dumpAgent,
            object owner,
            Site site,
            Domain webspace,
            psa100dumpagent.SiteAppDumpObject webspaceSiteApps
            ) 
            : base(dumpAgent, owner, site, webspace, webspaceSiteApps)
        {
        }

        protected override void dumpDomainExtra()
        {
            base.dumpDomainExtra();
            this.dumpDomainParams();
        }

        protected void dumpDomainParams()
        {
            var domainParameters = new List<Types.NameValueElement>();
            foreach (var domParam in domainParams)
            {
                // Values are UTF-8 encoded and then Base64 encoded; for example, "on" is stored as
                // "b24=".
                domainParameters.Add(new Types.NameValueElement(domParam.Key, Convert.ToBase64String(Encoding.UTF8.GetBytes(domParam.Value))));
            }
            // With no parameters, properties are left untouched. Otherwise any existing domParams
            // are replaced.
            if (domainParameters.Count > 0)
            {
                if (Domain.properties == null)
                {
                    Domain.properties = new DomainProperties();
                }
                Domain.properties.domParams = new DomainParamters();
                Domain.properties.domParams.param = domainParameters;
            }
        }

        protected override Types.IEmbeddedElement<Types.IisApplicationPool> dumpIisAppPool()
        {
            return null;
        }

        protected override void dumpPhostingContent(Phosting ret)
        {
            // Before 11.1.18 the inherited content dump is used unchanged.
            if (Config.getPSAVersion() < new Version("11.1.18"))
            {
                base.dumpPhostingContent(ret);
                return;
            }

            this.DumpEnv.addDebug("Dump site phosting content");

            // Dump virtual dirs
            string virtualDirs = this.DumpEnv.DumpFunction.dumpVirtualDirs(Domain.name, null);
            if (!string.IsNullOrWhiteSpace(virtualDirs))
            {
                ret.preferences.virtualDirs = new Types.EmbeddedXml<string>(virtualDirs);
            }

            // Dump error docs
            if (ret.errdocs != null && ret.errdocs.Value)
            {
                string errordocs = this.DumpEnv.DumpFunction.dumpErrorDocs(this.Domain.name, null);
                if (!string.IsNullOrEmpty(errordocs))
                {
                    this.addStringDataToContent(ret, Types.CidType.errorpages, new string[]{errordocs}, ret, "errdocscfg");
                }
            }

            // The root directory comes from the webspace, not the site, so statistics and logs are
            // read from the webspace's tree.
            string vhostRootDir = this.DumpEnv.getDomainRootDir(m_webspace.name);
            if (!Directory.Exists(vhostRootDir))
            {
                DumpEnv.addWarning(string.Format("Vhost dir {0} of domain {1} does not exist", vhostRootDir, Domain.name));
                // A missing vhost directory only produces a warning and skips statistics and logs.
                // Virtual dirs and error docs are already added by this point.
                return;
            }
            // Statistics come from a per-site subfolder, for example
            // <root>/.zalnotor/statistics/<site name>.
            this.dumpHostStatisticsContent(
                Path.Combine(vhostRootDir, ".zalnotor/statistics/" + Domain.name), ret);

            // Logs are dumped with the webspace's hosting object, not the site's.
            this.dumpHostLogsContent(
                Path.Combine(vhostRootDir, "logs"),
                ret,
                m_webspace.phosting);	
        }

        protected override void dumpShosting()
        {
            Types.Forwarding forwarding = this.dumpForwarding();

            // Only the first forwarding row for the domain supplies the HTTP code. Without a row,
            // the forwarding from dumpForwarding is kept as it is.
            using (PSASQLRecordSet rs = this.Db.query("SELECT * FROM forwarding WHERE dom_id = ?", Domain.id))
            {
                if (rs.next())
                {
                    forwarding.httpcode = rs.getItemByName("http_code");	
                }
            }

            Domain.shostingObject = forwarding;
        }

        protected override DomainAlias getDomainAlias(PSASQLRecordSet rs)
        {
            DomainAlias domAlias = base.getDomainAlias(rs);
            if (Config.getPSAVersion() >= new Version("11.5.19"))
            {
                // The seoRedirect column is read only from 11.5.19 on.
                domAlias.seoRedirect = new Types.CBoolean(rs.getItemByName("seoRedirect"), false);
            }
            return domAlias;
        }

        protected override void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs)
        {
            base.fillPhostingGeneralSettings(phosting, rs);
            // A certificate_id of "0" is skipped. Otherwise the first certificate with that id has
            // its private key stored as a hash, and no match leaves the field unset.
            if (this.Domain.certificates != null && Config.getPSAVersion() >= new Version("11.5.19") &&
                rs["certificate_id"] != "0")
            {
                foreach (Certificate certificate in this.Domain.certificates.certificate)
                {
                    if (certificate.id == rs["certificate_id"])
                    {
                        phosting.certificate = CommonEnv.getStringHash(certificate.privateKey);
                        break;
                    }
                }
            }
        }

        protected override void dumpPhpScriptingFromRS(PSASQLRecordSet rs, bool webuser, Scripting script)
        {
            if (Config.getPSAVersion() < new Version("11.5.19"))
            {
                base.dumpPhpScriptingFromRS(rs, webuser, script);
                return;
            }

            // When PHP scripting is not enabled, nothing is filled in.
            if (!checkPhpScriptingEnabled(rs, script))
            {
                return;
            }

            // Handler details are filled in only for the site itself, not for web users.
            if (!webuser)
            {
                Dictionary<string, Dictionary<string, string>> phpHandlers = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(DumpEnv);

                if (phpHandlers != null && phpHandlers.ContainsKey(rs["php_handler_id"]))
                {
                    Dictionary<string, string> ph = phpHandlers[rs["php_handler_id"]];

                    // Missing handler attributes become empty strings rather than null.
                    script.php_handler_id = ph.ContainsKey("id") ? ph["id"] : string.Empty;
                    script.php_handler_type = new Types.PhpHandlerTypeEntity(ph.ContainsKey("type") ? ph["type"] : string.Empty);
                    script.php_version = ph.ContainsKey("version") ? ph["version"] : string.Empty;
                }
            }
        }

        protected override List<MailUser> dumpMailUsers(Mailsystem mailsys, Cid saContentCid)
        {
            List<MailUser> mailUsers = base.dumpMailUsers(mailsys, saContentCid);
            // The cast needs this version's SiteAppDumpObject, which holds the mail links gathered
            // during application parsing.
            SiteAppDumpObject siteADO = (SiteAppDumpObject)this.getDomainSiteApp();
            siteADO.AddApsMailBackupToMailUsers(mailUsers);
            return mailUsers;
        }
    }
}
