/*
 * Provides a layer in which a site reuses the site-application dumper of its webspace instead of
 * creating its own. It also adds a vhost content builder base that keeps a static map of content
 * already added by domain name, a path-and-Cid pair for that map, and a lookup of an object's
 * subscription. Most classes here only pass their constructor arguments to the base.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa100dumpagent
{
    /// <summary>
    /// A site on a subscription: it uses the site applications of its webspace.
    /// </summary>
    public abstract class SiteDumpObject : PSADomainObject
    {
        private readonly SiteAppDumpObject m_webspaceSiteApps;

        protected SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, SiteAppDumpObject webspaceSiteApps)
            : base(dumpAgent, owner, site, webspace)
        {
            m_webspaceSiteApps = webspaceSiteApps;
        }

        /// <summary>
        /// Overrides the factory that PSADomainObject.getDomainSiteApp calls once and caches, so a
        /// site's applications are read through the object its subscription handed in, not through
        /// a new one.
        /// </summary>
        protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
        {
            return m_webspaceSiteApps;
        }
    }

    public class SiteAppDumpObject : psa9dumpagent.SiteAppDumpObject
    {
        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
        {
        }
    }

    public abstract class VHostContentBuilder : psa9dumpagent.VHostContentBuilder
    {
        /// <summary>
        /// The vhost content already added, by domain name.
        /// </summary>
        protected static Dictionary<string, DomainContent> s_domainVhost = new Dictionary<string, DomainContent>();

        protected VHostContentBuilder(PsaDumpagent dumpAgent) : base(dumpAgent)
        {
        }
    }

    public class DomainContent
    {
        public DomainContent(string path, Cid cid)
        {
            Path = path;
            Cid = cid;
        }

        public string Path { get; private set; }
        public Cid Cid { get; private set; }
    }

    public class Psa100Structure : PsaStructure
    {
    }
}

namespace psa100dumpagent.Dumpers
{
    public abstract class MailDumper : psa9dumpagent.Dumpers.MailDumper
    {
        protected MailDumper(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
        {
        }
    }

    public class SubscriptionDumper : psa9dumpagent.Dumpers.Dumper
    {
        public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        /// <summary>
        /// The subscription of the object, or null when it has none.
        /// </summary>
        public virtual Subscription getSubscription(string objectId, string objectType)
        {
            // Only whether a matching row exists decides the result. A domain with a Subscriptions
            // row gets a new, empty Subscription, and one without gets null, which callers store
            // as it is.
            using (PSASQLRecordSet rs = Db.query("SELECT id FROM Subscriptions WHERE object_id = '?' AND object_type = '?'", objectId, objectType))
            {
                return rs.next() ? new Subscription() : null;
            }
        }
    }
}
