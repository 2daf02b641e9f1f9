/*
 * Walks the whole panel database: the admin row, the server and its plans, every reseller with its
 * clients and domains, then the admin's own clients and domains. Each object is filled in place by
 * a dump object that a subclass creates. dump.xml is written only after everything has been
 * gathered, so an exception anywhere before that point leaves no file from this run. The dumpers
 * factory is created once on first use and shared by all dump objects through DumpAgent.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using psa9dumpagent.Dumpers;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    /// <summary>
    /// Walks the panel: the server and its plans, the resellers with their clients and domains, then the
    /// admin's clients and domains, each through its factory; writes dump.xml.
    /// </summary>
    public abstract class Psa9DumpAgent : PsaDumpagent
    {
        private readonly Db m_db = new Db();
        private DumpersFactory m_dumpersFactory;

        protected Psa9DumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator)
        {
        }

        public DumpersFactory DumpersFactory
        {
            // The subclass factory is asked only on first read, and the same factory is returned
            // afterwards.
            get { return m_dumpersFactory ?? (m_dumpersFactory = getDumpersFactory()); }
        }

        protected abstract DumpersFactory getDumpersFactory();
        protected abstract PSADomainObject getPSADomainObject(object owner, Domain domain);
        public abstract psa100dumpagent.SiteDumpObject CreateSiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps);
        protected abstract PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains);
        protected abstract PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains);
        protected abstract ServerDumpObject getServerDumpObject(Admin admin, Server server);
        public abstract VHostContentBuilder CreateVHostContentBuilder();

        public ContentBuilder CreateContentBuilder()
        {
            // Returns a new builder on every call, unlike the cached factory.
            return new ContentBuilder(this);
        }

        public override void dump()
        {
            Admin admin = new Admin();
            // Takes the first admin row's id; with no admin row, indexing [0] throws
            // ArgumentOutOfRangeException.
            admin.id = names("SELECT id FROM clients WHERE type = 'admin'")[0];
            Server server = new Server();
            getServerDumpObject(admin, server).dump();
            server.plan = DumpersFactory.TemplateDumper.dumpTemplates();

            // clientLogins and domainNames run further queries on m_db while this reseller record
            // set is still open.
            using (PSASQLRecordSet rs = m_db.query("SELECT id, login FROM clients WHERE type = 'reseller'"))
            {
                while (rs.next())
                {
                    Reseller reseller = new Reseller { id = rs["id"], Name = rs["login"] };
                    getPSAResellerObject(admin, reseller, clientLogins(reseller.id), domainNames(reseller.id)).dump();
                    admin.reseller.Add(reseller);
                }
            }
            // Only clients whose parent_id is the admin's id are listed here; a reseller's clients
            // have that reseller as parent, so they were dumped above.
            foreach (string login in clientLogins(admin.id))
                admin.client.Add(dumpClient(admin, login));
            // domainNames returns only domains with webspace_id 0, that is, subscriptions; sites
            // are reached through their subscription's dump.
            foreach (string name in domainNames(admin.id))
                admin.domain.Add(dumpDomain(admin, name));

            // Creates or overwrites dump.xml in the dump directory. The root element carries the
            // version attribute, followed by admin and then server.
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(FsCreator.DumpDir, "dump.xml"), new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("dump");
                writer.WriteAttributeString("version", getDumpVersion());
                DumpWriter.WriteElement(writer, "admin", admin);
                DumpWriter.WriteElement(writer, "server", server);
                writer.WriteEndElement();
            }
        }

        public Client dumpClient(object owner, string login)
        {
            // The login must match a client row, or [0] throws. The client's domains are the
            // subscriptions whose cl_id is its id.
            Client client = new Client { id = names("SELECT id FROM clients WHERE login = '?'", login)[0], Name = login };
            getPSAClientObject(owner, client, domainNames(client.id)).dump();
            return client;
        }

        public Domain dumpDomain(object owner, string name)
        {
            Domain domain = new Domain { name = name };
            getPSADomainObject(owner, domain).dump();
            return domain;
        }

        /// <summary>
        /// Returns direct children of type client only; for example, parent "3" returns the logins
        /// of clients whose parent_id is 3.
        /// </summary>
        private List<string> clientLogins(string parentId)
        {
            return names("SELECT login FROM clients WHERE type = 'client' AND parent_id = '?'", parentId);
        }

        private List<string> domainNames(string clientId)
        {
            return names("SELECT name FROM domains WHERE cl_id = '?' AND webspace_id = 0", clientId);
        }

        /// <summary>
        /// Returns the first column of each row in query order; no rows give an empty list.
        /// </summary>
        private List<string> names(string sql, params object[] args)
        {
            List<string> names = new List<string>();
            using (PSASQLRecordSet rs = m_db.query(sql, args))
            {
                while (rs.next())
                    names.Add(rs[0]);
            }
            return names;
        }
    }

    public abstract class ServerDumpObject : Dumper
    {
        /// <summary>
        /// Filled from the misc table; the whole map becomes Server.param and also supplies the
        /// uuid and the shared SSL settings.
        /// </summary>
        protected Dictionary<string, string> serverParams = new Dictionary<string, string>();

        protected ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent)
        {
            Admin = owner;
            Server = server;
        }

        public Admin Admin { get; private set; }
        public Server Server { get; private set; }

        public void dump()
        {
            doServerDump();
        }

        protected virtual void doServerDump()
        {
            DumpEnv.addDebug("Dumping server");
            fillServerParams();
            // GetValueOrDefault gives null when there is no server_guid entry.
            Server.uuid = serverParams.GetValueOrDefault("server_guid");
            Server.param = toNameValues(serverParams);
            Server.preferences = dumpServerPreferences();
            Server.sharedSsl = dumpSharedSslBase(serverParams);
            dumpSkin();
            bool? turnedOn;
            int? cpuUsage;
            // Asks for server-level pool settings with no object id. Either out value may be null,
            // and both are copied into the pool as they are.
            DumpEnv.GetIisAppPoolCpuUsageSettings(CommonEnv.CommonFunction.IisAppPoolTypes.Server, null, out turnedOn, out cpuUsage);
            Server.iisAppPool = new IisApplicationPool { turnedOn = turnedOn, cpuUsage = cpuUsage };
        }

        protected virtual void fillServerParams()
        {
            readParams(serverParams, "SELECT param, val FROM misc");
        }

        protected virtual ServerPreferences dumpServerPreferences()
        {
            return new ServerPreferences();
        }

        protected abstract SharedSslBase dumpSharedSslBase(Dictionary<string, string> objectParams);
        protected abstract void dumpSkin();

        public static string getFileContentAsBase64String(string path)
        {
            return System.Convert.ToBase64String(File.ReadAllBytes(path));
        }
    }

    public abstract class PSAClientObject : Dumper
    {
        protected Dictionary<string, string> clientParams = new Dictionary<string, string>();
        private readonly string[] m_domainNames;

        protected PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames) : base(dumpAgent)
        {
            Client = client;
            m_domainNames = domainNames;
        }

        public Client Client { get; private set; }

        public virtual void dump()
        {
            DumpEnv.addDebug("Dumping client " + Client.Name);
            // uuid stays unset when there is no row for this id.
            using (PSASQLRecordSet rs = Db.query("SELECT guid FROM clients WHERE id = '?'", Client.id))
            {
                if (rs.next())
                    Client.uuid = rs["guid"];
            }
            readParams(clientParams, "SELECT param, val FROM cl_param WHERE cl_id = '?'", Client.id);
            dumpClientExtra();
            Client.iisAppPool = dumpIisAppPool();
            Client.sharedSsl = dumpSharedSslBase(clientParams);
            // Domains are dumped after the client's own params, pool and shared SSL, and are
            // appended in the order they were passed in.
            foreach (string name in m_domainNames)
                Client.domain.Add(DumpAgent.dumpDomain(Client, name));
        }

        protected virtual void dumpClientExtra()
        {
            Client.preferences = new ClientPreferences { param = toNameValues(clientParams) };
        }

        protected abstract IEmbeddedElement<IisApplicationPool> dumpIisAppPool();

        protected virtual SharedSslBase dumpSharedSslBase(Dictionary<string, string> objectParams)
        {
            // Without shared_ssl_domain there is no shared SSL. Otherwise the status is ON only
            // when CBoolean reads shared_ssl_status as true, and OFF in every other case.
            if (!objectParams.ContainsKey("shared_ssl_domain"))
                return null;
            SharedSslBase sharedSsl = new SharedSslBase { domain = objectParams["shared_ssl_domain"] };
            sharedSsl.status = new OnOffStatusTypeEntity(new CBoolean(objectParams.GetValueOrDefault("shared_ssl_status")).Value ? OnOffStatusType.ON : OnOffStatusType.OFF);
            return sharedSsl;
        }
    }

    public abstract class PSAResellerObject : PSAClientObject
    {
        private readonly string[] m_clientNames;

        protected PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
            : base(dumpAgent, owner, reseller, domainNames)
        {
            m_clientNames = clientNames;
        }

        public Reseller Reseller
        {
            // The cast holds because the constructor passes the Reseller itself as the client.
            get { return (Reseller)Client; }
        }

        public override void dump()
        {
            // Runs in this order: the reseller's own params and domains through the base, then its
            // clients, its skin, and finally its subscription looked up with object type "client".
            base.dump();
            foreach (string login in m_clientNames)
                Reseller.client.Add(DumpAgent.dumpClient(Reseller, login));
            dumpSkin();
            Reseller.subscription = DumpAgent.DumpersFactory.SubscriptionDumper.getSubscription(Reseller.id, "client");
        }

        protected abstract void dumpSkin();
    }
}
