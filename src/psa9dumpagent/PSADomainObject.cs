/*
 * Fills one domain's schema object from panel tables and from content directories on disk. dump
 * sets the order: the domains row supplies the ids used by every later query, then come
 * subscription properties, dom_param, certificates, extras, hosting by type and aliases.
 * Databases, limits, permissions, overuse, web users, the subscription and child sites run only
 * when the object is a Domain; a plain Site gets just the shared steps. Site applications go
 * through one cached SiteAppDumpObject, which is also handed to each child site. Subclasses supply
 * the IIS pool, forwarding hosting and the site-app factory, and can replace the virtual steps.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using psa9dumpagent.Dumpers;
using psabackupcommon;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    /// <summary>
    /// Dumps a domain: a subscription (Domain) or, with a webspace, a site on it. The subscription-only
    /// steps are skipped for sites.
    /// </summary>
    public abstract class PSADomainObject : Dumper
    {
        /// <summary>
        /// Null for a subscription. For a site it is the subscription whose id keys the
        /// subscription properties.
        /// </summary>
        protected Domain m_webspace;
        /// <summary>
        /// Filled from dom_param after the domain id is known; by default it is also where the
        /// overuse policy is looked up.
        /// </summary>
        protected Dictionary<string, string> domainParams = new Dictionary<string, string>();
        protected Dictionary<string, string> m_subscriptionProperties = new Dictionary<string, string>();
        private SiteAppDumpObject m_siteApp;
        /// <summary>
        /// Both ids are taken from the domains row in dump and are the default ids for the limits
        /// and permissions collections.
        /// </summary>
        private string m_limitsId;
        private string m_permissionsId;

        protected PSADomainObject(Psa9DumpAgent dumpAgent, object owner, Site domain, Domain webspace) : base(dumpAgent)
        {
            Domain = domain;
            m_webspace = webspace;
        }

        public Site Domain { get; private set; }

        /// <summary>
        /// Computed again from the domain name through DumpEnv on every read.
        /// </summary>
        protected string DomainRootDir
        {
            get { return DumpEnv.getDomainRootDir(Domain.name); }
        }

        public virtual void dump()
        {
            DumpEnv.addDebug("Dumping domain " + Domain.name);
            Domain subscription = Domain as Domain;
            string htype;
            // Assumes a row with this name exists. Its id, ascName, hosting type and collection
            // ids feed every later step, so this query must run first.
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM domains WHERE name = '?'", Domain.name))
            {
                rs.next();
                Domain.id = rs["id"];
                Domain.ascName = rs["name"];
                htype = rs["htype"];
                m_limitsId = rs["limits_id"];
                m_permissionsId = rs["permissions_id"];
                if (subscription != null)
                    subscription.uuid = rs["guid"];
            }
            // A site uses its webspace's id here, so a site under webspace 7 reads the properties
            // of object_id 7, not its own.
            readParams(m_subscriptionProperties, "SELECT p.name, p.value FROM SubscriptionProperties AS p JOIN Subscriptions AS s ON s.id = p.subscription_id"
                + " WHERE s.object_type = 'domain' AND s.object_id = '?'", (m_webspace ?? Domain).id);
            readParams(domainParams, "SELECT param, val FROM dom_param WHERE dom_id = '?'", Domain.id);
            dumpCertificates();
            dumpDomainExtra();

            // "vrt_hst" dumps physical hosting, and "std_fwd" or "frm_fwd" goes to the subclass's
            // forwarding dump. Any other type leaves phosting as it was, so no site applications
            // are read below unless something else set it.
            if (htype == "vrt_hst")
                dumpPhosting(subscription != null);
            else if (htype == "std_fwd" || htype == "frm_fwd")
                dumpShosting();
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM domain_aliases WHERE dom_id = '?'", Domain.id))
            {
                while (rs.next())
                    Domain.alias.Add(getDomainAlias(rs));
            }

            if (subscription != null)
            {
                dumpDatabases();
                // A null limits or permissions id gives a null collection rather than an empty
                // one.
                subscription.limit = dumpCollection("SELECT limit_name, value FROM Limits WHERE id = '?'", getDomainLimitsCollectionId());
                subscription.permission = dumpCollection("SELECT permission, value FROM Permissions WHERE id = '?'", getDomainPermissionsCollectionId());
                string overuse;
                // When the policy map has no "overuse" key, TryGetValue leaves overuse null, and
                // null is stored.
                getOverusePolicyContainer().TryGetValue("overuse", out overuse);
                subscription.overuse = overuse;
            }
            // Needs both the id and the hosting dump from above. A site reads its applications
            // through the object its subscription passed in.
            if (Domain.phosting != null)
                Domain.phosting.sapp = getDomainSiteApp().dumpSiteApps(Domain);
            Domain.mailsystem = new Mailsystem();
            // A mailsystem is created for every domain; with no mail rows it holds an empty user
            // list.
            Domain.mailsystem.mailuser = dumpMailUsers(Domain.mailsystem, null);
            Domain.iisAppPool = dumpIisAppPool();

            if (subscription != null)
            {
                subscription.subscription = DumpAgent.DumpersFactory.SubscriptionDumper.getSubscription(Domain.id, "domain");
                // Child sites are domains whose webspace_id is this domain's id. Each one is
                // dumped completely before it is added, with this subscription as owner and
                // webspace and with the shared site-app object. The cast throws
                // InvalidCastException if createSiteAppDumpObject returned something that is not a
                // psa100dumpagent.SiteAppDumpObject.
                using (PSASQLRecordSet rs = Db.query("SELECT name FROM domains WHERE webspace_id = '?'", Domain.id))
                {
                    while (rs.next())
                    {
                        Site site = new Site { name = rs["name"] };
                        DumpAgent.CreateSiteDumpObject(DumpAgent, subscription, site, subscription, (psa100dumpagent.SiteAppDumpObject)getDomainSiteApp()).dump();
                        subscription.site.Add(site);
                    }
                }
            }
        }

        private void dumpCertificates()
        {
            Certificates certificates = new Certificates();
            // Finds certificates through the repository named by the domain's cert_rep_id. They
            // are stored only when at least one exists, so the domain never gets an empty
            // Certificates.
            using (PSASQLRecordSet rs = Db.query("SELECT c.id, c.name, c.pvt_key FROM certificates AS c JOIN Repository AS r ON r.component_id = c.id"
                + " JOIN domains AS d ON d.cert_rep_id = r.rep_id WHERE d.id = '?'", Domain.id))
            {
                while (rs.next())
                    certificates.certificate.Add(new Certificate { id = rs["id"], name = rs["name"], privateKey = rs["pvt_key"] });
            }
            if (certificates.certificate.Count > 0)
                Domain.certificates = certificates;
        }

        private List<NameValueElement> dumpCollection(string sql, string id)
        {
            // A null id returns null without querying, which is how a missing limits or
            // permissions id reaches the schema object.
            if (id == null)
                return null;
            Dictionary<string, string> values = new Dictionary<string, string>();
            readParams(values, sql, id);
            return toNameValues(values);
        }

        private void dumpPhosting(bool subscription)
        {
            // Without a hosting row the method returns here, so phosting stays unset and web users
            // are also skipped.
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM hosting WHERE dom_id = '?'", Domain.id))
            {
                if (!rs.next())
                    return;
                Domain.phosting = new Phosting();
                fillPhostingGeneralSettings(Domain.phosting, rs);
                dumpPhpScriptingFromRS(rs, false, Domain.phosting.scripting);
                dumpPhostingContent(Domain.phosting);
            }
            // A site stops here, because web users are read only for a subscription.
            if (!subscription)
                return;

            Domain.phosting.webuser = new List<WebUser>();
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM web_users WHERE dom_id = '?'", Domain.id))
            {
                while (rs.next())
                {
                    WebUser user = new WebUser { name = rs["login"] };
                    dumpPhpScriptingFromRS(rs, true, user.scripting);
                    // Looks for "<login>.security" in getWebUserSecurityFileDir(), which is the
                    // domain root unless overridden. A missing file leaves security unset; an
                    // existing one is stored as base64 of its full bytes.
                    string securityFile = Path.Combine(getWebUserSecurityFileDir(), user.name + ".security");
                    if (File.Exists(securityFile))
                        user.security = ServerDumpObject.getFileContentAsBase64String(securityFile);
                    Domain.phosting.webuser.Add(user);
                }
            }
        }

        protected virtual void dumpDomainExtra()
        {
            // Performance is requested by ascName, so this must run after dump has read the
            // domains row. Hotlink protection uses the domain id with no subdomain.
            Domain.performance = DumpAgent.DumpersFactory.PerformanceDumper.getPerformanceSettings(Domain.ascName);
            Domain.hotlinkProtection = DumpAgent.DumpersFactory.HotlinkProtectionDumper.dumpHotlinkProtection(Domain.id, null);
        }

        protected abstract IEmbeddedElement<IisApplicationPool> dumpIisAppPool();
        protected abstract void dumpShosting();
        protected abstract SiteAppDumpObject createSiteAppDumpObject();

        protected virtual void dumpDatabases()
        {
            Domain.databases = DumpAgent.DumpersFactory.DatabaseDumper.dumpDatabases(Domain);
        }

        protected virtual string getDomainLimitsCollectionId()
        {
            return m_limitsId;
        }

        protected virtual string getDomainPermissionsCollectionId()
        {
            return m_permissionsId;
        }

        protected virtual IDictionary<string, string> getOverusePolicyContainer()
        {
            return domainParams;
        }

        protected virtual void dumpPhostingContent(Phosting ret)
        {
            // A missing root directory skips all content: vhost, statistics and logs.
            // addDirectoryToContent then skips the statistics and logs directories one by one when
            // either is absent.
            if (!Directory.Exists(DomainRootDir))
                return;
            addDomainVhost(Domain, ret, DomainRootDir);
            dumpHostStatisticsContent(Path.Combine(DomainRootDir, ".zalnotor/statistics/" + Domain.name), ret);
            dumpHostLogsContent(Path.Combine(DomainRootDir, "logs"), ret);
        }

        protected Forwarding dumpForwarding()
        {
            // Always returns an object; without a forwarding row, redirect is left unset.
            Forwarding forwarding = new Forwarding();
            using (PSASQLRecordSet rs = Db.query("SELECT redirect FROM forwarding WHERE dom_id = '?'", Domain.id))
            {
                if (rs.next())
                    forwarding.redirect = rs["redirect"];
            }
            return forwarding;
        }

        protected virtual DomainAlias getDomainAlias(PSASQLRecordSet rs)
        {
            return new DomainAlias { name = rs["name"] };
        }

        protected virtual void fillPhostingGeneralSettings<T>(T phosting, PSASQLRecordSet rs) where T : Phosting
        {
            phosting.errdocs = new CBoolean(rs["errdocs"]);
        }

        protected virtual void dumpPhpScriptingFromRS(PSASQLRecordSet rs, bool webuser, Scripting script)
        {
            checkPhpScriptingEnabled(rs, script);
        }

        protected bool checkPhpScriptingEnabled(PSASQLRecordSet rs, Scripting script)
        {
            // Stores the parsed flag on the scripting object and also returns it, so overrides can
            // branch on it.
            script.php = new CBoolean(rs["php"]);
            return script.php.Value;
        }

        protected SiteAppDumpObject getDomainSiteApp()
        {
            // Created on first use and then reused, so this domain's own application dump and
            // every child site share one instance.
            return m_siteApp ?? (m_siteApp = createSiteAppDumpObject());
        }

        protected virtual List<MailUser> dumpMailUsers(Mailsystem mailsys, Cid saContentCid)
        {
            List<MailUser> users = new List<MailUser>();
            // One mail dumper serves all mailboxes of this domain. Each mailbox gets its id and
            // name, and then its autoresponders.
            MailDumper mailDumper = DumpAgent.DumpersFactory.CreateMailDumper(Domain);
            using (PSASQLRecordSet rs = Db.query("SELECT id, mail_name FROM mail WHERE dom_id = '?'", Domain.id))
            {
                while (rs.next())
                {
                    MailUser user = new MailUser { id = rs["id"], name = rs["mail_name"] };
                    mailDumper.dumpAutoresponders(user);
                    users.Add(user);
                }
            }
            return users;
        }

        protected virtual string getWebUserSecurityFileDir()
        {
            return DomainRootDir;
        }

        protected void addDomainVhost(Site domain, Phosting ret, string vhostPath)
        {
            DumpAgent.CreateVHostContentBuilder().AddDomainVhost(domain, ret, vhostPath);
        }

        /// <summary>
        /// Writes the strings, a line each, as one content file of the object.
        /// </summary>
        protected void addStringDataToContent(IContentOwner Object, CidType cidType, string[] data, object Owner, string filePrefix)
        {
            // The temporary file is deleted in finally even when writing or adding fails, so the
            // content builder has to take what it needs from the file during AddFileToContent.
            string file = CommonEnv.GetTempFileName();
            try
            {
                File.WriteAllLines(file, data);
                DumpAgent.CreateContentBuilder().AddFileToContent(Object, cidType, file, Owner, filePrefix);
            }
            finally
            {
                FileUtils.DeleteFile(file);
            }
        }

        protected void dumpHostStatisticsContent(string directory, Phosting ret)
        {
            addDirectoryToContent(directory, ret, CidType.statistics, ret, "statistics");
        }

        protected void dumpHostLogsContent(string directory, Phosting ret, Phosting owner = null)
        {
            // Log content is owned by the hosting object itself unless a different owner is
            // passed.
            addDirectoryToContent(directory, ret, CidType.logs, owner ?? ret, "logs");
        }

        protected void dumpHostSystemContent(string directory, Phosting ret)
        {
            addDirectoryToContent(directory, ret, CidType.system, ret, "system");
        }

        private void addDirectoryToContent(string directory, Phosting ret, CidType cidType, object owner, string filePrefix)
        {
            if (Directory.Exists(directory))
                DumpAgent.CreateContentBuilder().AddDirectoryToContent(ret, cidType, directory, owner, filePrefix, null, null);
        }
    }

    /// <summary>
    /// The site applications installed on a domain, each read from its instance's XML.
    /// </summary>
    public class SiteAppDumpObject : Dumper
    {
        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent)
        {
        }

        public List<SappInstalled> dumpSiteApps(Site site)
        {
            List<SappInstalled> apps = new List<SappInstalled>();
            // Each instance column is parsed as XML, and only sapp-installed/aps-registry-id is
            // taken. If that node is missing, SelectSingleNode returns null and reading Value
            // throws NullReferenceException out of dumpSiteApps.
            using (PSASQLRecordSet rs = Db.query("SELECT instance FROM SiteApps WHERE dom_id = '?'", site.id))
            {
                while (rs.next())
                    apps.Add(parseApplicationInstanceInfo(new XPathDocument(new StringReader(rs["instance"])).CreateNavigator()));
            }
            return apps;
        }

        protected virtual SappInstalled parseApplicationInstanceInfo(XPathNavigator sappInstalledNavigator)
        {
            return new SappInstalled { apsRegistryId = new ApsRegistryId(sappInstalledNavigator.SelectSingleNode("sapp-installed/aps-registry-id").Value) };
        }
    }

    public abstract class VHostContentBuilder : ContentBuilder
    {
        protected VHostContentBuilder(PsaDumpagent dumpAgent) : base(dumpAgent)
        {
        }

        public abstract void AddDomainVhost(Site domain, Phosting phosting, string vhostPath);
        public abstract void AddDomainVhostDir(Site domain, object Object, CidType cidType, string directoryToBackup, object Owner, string filePrefix);
    }
}
