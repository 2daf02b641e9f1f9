/*
 * Provides a base Dumper and dumpers that read panel tables through Db and turn the rows into
 * schema objects: service plans, hotlink protection, databases and mail autoresponders. Dump
 * objects reach a dumper through DumpAgent.DumpersFactory, whose properties create each dumper on
 * first read and return the same instance afterwards. The mail dumper is the exception and is
 * created new for each domain. Subclasses supply the creators and the hooks for plan references,
 * PHP items, performance settings and autoresponder limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    /// <summary>
    /// Base of the dumpers and dump objects: the agent, its environment and the panel database.
    /// </summary>
    public class Dumper
    {
        /// <summary>
        /// Each dumper gets its own Db instance, so queries from different dumpers do not share
        /// one.
        /// </summary>
        protected readonly Db Db = new Db();

        public Dumper(Psa9DumpAgent dumpAgent)
        {
            DumpAgent = dumpAgent;
        }

        public Psa9DumpAgent DumpAgent { get; private set; }

        /// <summary>
        /// The environment is read through the agent on every access, so it is whatever the agent
        /// holds at that moment.
        /// </summary>
        public DumpEnv DumpEnv
        {
            get { return DumpAgent.DumpEnv; }
        }

        /// <summary>
        /// Attaches what the panel's embedded-data utility keeps for the object; a failure is reported.
        /// </summary>
        protected void getAndEmbedData(EmbeddedDataOwner target, CommonEnv.BackupObjectType type, string id, string name)
        {
            // Every exception, whether from the utility call or from wrapping its output, goes to
            // DumpEnv.onError with the object's name and does not propagate. Empty or
            // whitespace-only output leaves target.embeddedData unchanged; any other output is
            // trimmed and wrapped.
            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string> { { "--backup", null }, { "-type", type.ToString() }, { "-id", id }, { "-name", name } };
                string data = DumpEnv.execApiCli("embedded_data", parameters).OutputString;
                if (!string.IsNullOrWhiteSpace(data))
                    target.embeddedData = new EmbeddedXml<string>(data.Trim());
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Unable to dump embedded data of {0}", name), ex);
            }
        }

        /// <summary>
        /// Adds the first two columns of each row as a name and its value.
        /// </summary>
        protected void readParams(IDictionary<string, string> target, string sql, params object[] args)
        {
            // Columns are read by position, so the query must select the name first and the value
            // second. A repeated name overwrites the earlier value, so rows (a,1) and (a,2) leave
            // a=2. Existing entries under other keys are kept.
            using (PSASQLRecordSet rs = Db.query(sql, args))
            {
                while (rs.next())
                    target[rs[0]] = rs[1];
            }
        }

        protected static List<NameValueElement> toNameValues(IDictionary<string, string> values)
        {
            // An empty dictionary gives an empty list, not null.
            return values.Select(pair => new NameValueElement(pair.Key, pair.Value)).ToList();
        }
    }

    public abstract class DumpersFactory
    {
        protected Psa9DumpAgent m_dumpAgent;
        private TemplateDumper m_templateDumper;
        private HotlinkProtectionDumper m_hotlinkProtectionDumper;
        private PerformanceDumper m_performanceDumper;
        private DatabaseDumper m_databaseDumper;
        private psa100dumpagent.Dumpers.SubscriptionDumper m_subscriptionDumper;

        protected DumpersFactory(Psa9DumpAgent dumpAgent)
        {
            m_dumpAgent = dumpAgent;
        }

        /// <summary>
        /// Each cached property calls its creator only while the field is null. A creator that
        /// returns null is therefore called again on the next read.
        /// </summary>
        public TemplateDumper TemplateDumper
        {
            get { return m_templateDumper ?? (m_templateDumper = createTemplateDumper()); }
        }

        public HotlinkProtectionDumper HotlinkProtectionDumper
        {
            get { return m_hotlinkProtectionDumper ?? (m_hotlinkProtectionDumper = createHotlinkProtectionDumper()); }
        }

        public PerformanceDumper PerformanceDumper
        {
            get { return m_performanceDumper ?? (m_performanceDumper = createPerformanceDumper()); }
        }

        public DatabaseDumper DatabaseDumper
        {
            get { return m_databaseDumper ?? (m_databaseDumper = createDatabaseDumper()); }
        }

        public psa100dumpagent.Dumpers.SubscriptionDumper SubscriptionDumper
        {
            get { return m_subscriptionDumper ?? (m_subscriptionDumper = createSubscriptionDumper()); }
        }

        protected abstract TemplateDumper createTemplateDumper();
        protected abstract HotlinkProtectionDumper createHotlinkProtectionDumper();
        protected abstract PerformanceDumper createPerformanceDumper();
        protected abstract DatabaseDumper createDatabaseDumper();
        protected abstract psa100dumpagent.Dumpers.SubscriptionDumper createSubscriptionDumper();
        /// <summary>
        /// Unlike the other creators, this one is public and its result is not cached, so every
        /// call returns a new mail dumper for the given domain.
        /// </summary>
        public abstract MailDumper CreateMailDumper(Site domain);
    }

    /// <summary>
    /// Service plans: each plan with the items its data names.
    /// </summary>
    public class TemplateDumper : Dumper
    {
        public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        /// <summary>
        /// For each plan, its TmplData rows are read into a name-to-value map. The PHP handler hook
        /// runs first, then every key that is a TemplateItemName member becomes an item. All keys,
        /// including those that are not item names, are still passed to
        /// fillObjectsByReferencesFromTemplate.
        /// </summary>
        public List<Template> dumpTemplates()
        {
            List<Template> templates = new List<Template>();
            using (PSASQLRecordSet rs = Db.query("SELECT id, name, type FROM Templates"))
            {
                while (rs.next())
                {
                    Template template = new Template { name = rs["name"], type = rs.getEnum<TemplateType>("type"), item = new List<TemplateItem>() };
                    Dictionary<string, string> templateItemsData = new Dictionary<string, string>();
                    readParams(templateItemsData, "SELECT element, value FROM TmplData WHERE tmpl_id = '?'", rs["id"]);
                    addPhpHandlerSettings(template.type, template.item, templateItemsData);
                    foreach (KeyValuePair<string, string> data in templateItemsData)
                    {
                        // Enum.IsDefined compares against the member names exactly and
                        // case-sensitively, so a key that differs only in case is not turned into
                        // an item.
                        if (Enum.IsDefined(typeof(TemplateItemName), data.Key))
                            template.item.Add(new TemplateItem(data.Value) { name = new TemplateItemNameEntity(Enum.Parse<TemplateItemName>(data.Key)) });
                    }
                    fillObjectsByReferencesFromTemplate(template, templateItemsData);
                    templates.Add(template);
                }
            }
            return templates;
        }

        protected virtual void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
        {
        }

        /// <summary>
        /// The PHP items of the plan are written from its data as they are.
        /// </summary>
        protected virtual void addPhpHandlerSettings(TemplateType type, List<TemplateItem> templateItems, Dictionary<string, string> templateItemsData)
        {
        }
    }

    public class HotlinkProtectionDumper : Dumper
    {
        public HotlinkProtectionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        /// <summary>
        /// Returns null when there is no protection row, without looking up friends. Otherwise
        /// every friend row is added. The first record set is disposed before the friends query
        /// opens.
        /// </summary>
        public HotlinkProtection dumpHotlinkProtection(string domId, string subDomId)
        {
            HotlinkProtection protection = null;
            using (PSASQLRecordSet rs = getHotlinkRecordSet(domId, subDomId))
            {
                if (!rs.next())
                    return null;
                protection = new HotlinkProtection { extensions = rs["extensions"], enabled = new CBoolean(rs["enabled"]) };
            }
            using (PSASQLRecordSet rs = getHotlinkFriendsRecordSet(domId, subDomId))
            {
                while (rs.next())
                    protection.friend.Add(rs["friend_dom"]);
            }
            return protection;
        }

        /// <summary>
        /// Both queries use the subdomain id when one is given and the domain id otherwise. For
        /// example, ("5", null) reads dom_id 5, while ("5", "9") reads dom_id 9.
        /// </summary>
        protected virtual PSASQLRecordSet getHotlinkFriendsRecordSet(String domId, String subDomId)
        {
            return Db.query("SELECT friend_dom FROM hotlink_friends WHERE dom_id = '?'", subDomId ?? domId);
        }

        protected virtual PSASQLRecordSet getHotlinkRecordSet(String domId, String subDomId)
        {
            return Db.query("SELECT extensions, enabled FROM hotlink_prot WHERE dom_id = '?'", subDomId ?? domId);
        }
    }

    public abstract class PerformanceDumper : Dumper
    {
        protected PerformanceDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        public abstract Performance getPerformanceSettings(String domainAscName, String subDomainAscName = null);
    }

    public abstract class DatabaseDumper : Dumper
    {
        protected DatabaseDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        /// <summary>
        /// The domain's databases with their server and users; null when it has none.
        /// </summary>
        public Databases dumpDatabases(Site domain)
        {
            // For each database, the users query runs while the outer record set is still open.
            // The method returns null rather than an empty Databases, so a domain with no
            // databases gets null stored.
            Databases databases = new Databases();
            using (PSASQLRecordSet rs = Db.query("SELECT d.id, d.name, s.type, s.host, s.port FROM data_bases AS d JOIN DatabaseServers AS s ON s.id = d.db_server_id WHERE d.dom_id = '?'", domain.id))
            {
                while (rs.next())
                {
                    Database database = new Database { name = rs["name"], dbServer = createDbServerFromRS(rs) };
                    using (PSASQLRecordSet users = Db.query("SELECT login FROM db_users WHERE db_id = '?'", rs["id"]))
                    {
                        while (users.next())
                            database.dbuser.Add(createDbUserFromRS(users));
                    }
                    databases.database.Add(database);
                }
            }
            return databases.database.Count > 0 ? databases : null;
        }

        public abstract List<DbUser> DumpDbUsers(Site Domain);

        public static DbServer createDbServerFromRS(PSASQLRecordSet rs)
        {
            // Columns are read by name, so the record set must include type, host and port; the
            // join in dumpDatabases selects them from DatabaseServers.
            return new DbServer { type = new DatabaseTypeEntity(rs.getEnum<DatabaseType>("type")), host = rs["host"], port = rs["port"] };
        }

        public static DbUser createDbUserFromRS(PSASQLRecordSet rs)
        {
            return new DbUser { login = rs["login"] };
        }
    }

    public abstract class MailDumper : Dumper
    {
        protected MailDumper(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent)
        {
        }

        public void dumpAutoresponders(MailUser user)
        {
            // Replaces any existing list, so a second call does not duplicate autoresponders. Each
            // row goes through the subclass's limits hook before it is added.
            user.autoresponder = new List<MailAutoresponder>();
            using (PSASQLRecordSet rs = Db.query("SELECT * FROM mail_resp WHERE mn_id = '?'", user.id))
            {
                while (rs.next())
                {
                    MailAutoresponder responder = new MailAutoresponder { name = rs["resp_name"] };
                    dumpAutoresponderLimits(rs, responder);
                    user.autoresponder.Add(responder);
                }
            }
        }

        protected abstract void dumpAutoresponderLimits(PSASQLRecordSet respRs, MailAutoresponder responder);
    }
}
