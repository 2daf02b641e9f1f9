/*
 * Provides a layer of the abstract agent, environment, dump objects and dumper factories. Nearly
 * all of them only pass their constructor arguments up the chain, and concrete subclasses supply
 * the abstract members. The environment is the one class that does work of its own: it installs
 * the psa100 structure.
 */
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa110dumpagent
{
    public abstract class PsaDumpAgent : Psa9DumpAgent
    {
        protected PsaDumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator)
        {
        }
    }

    public abstract class PsaDumpEnv : DumpEnv
    {
        protected PsaDumpEnv(DumpParams _params) : base(_params)
        {
            // This assignment runs after the DumpEnv constructor has finished, so Psa100Structure
            // is in place only for code that runs once construction is complete.
            PsaStructure = new psa100dumpagent.Psa100Structure();
        }
    }

    public abstract class ServerDumpObject : psa9dumpagent.ServerDumpObject
    {
        protected ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server) : base(dumpAgent, owner, server)
        {
        }
    }

    public abstract class DomainDumpObject : PSADomainObject
    {
        /// <summary>
        /// A subscription is passed with a null webspace, so PSADomainObject reads subscription
        /// properties with the domain's own id and runs the subscription-only steps.
        /// </summary>
        protected DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Domain domain) : base(dumpAgent, owner, domain, null)
        {
        }

        /// <summary>
        /// A site under a webspace reads its subscription properties with the webspace's id rather
        /// than its own, and it skips the subscription-only steps when it is not a Domain.
        /// </summary>
        protected DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace) : base(dumpAgent, owner, site, webspace)
        {
        }
    }

    public abstract class SiteDumpObject : psa100dumpagent.SiteDumpObject
    {
        protected SiteDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace, psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
            : base(dumpAgent, owner, site, webspace, webspaceSiteApps)
        {
        }
    }

    public abstract class PSAClientObject : psa9dumpagent.PSAClientObject
    {
        protected PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames) : base(dumpAgent, owner, client, domainNames)
        {
        }
    }

    public abstract class PSAResellerObject : psa9dumpagent.PSAResellerObject
    {
        protected PSAResellerObject(Psa9DumpAgent dumpAgent, object owner, Reseller reseller, string[] clientNames, string[] domainNames)
            : base(dumpAgent, owner, reseller, clientNames, domainNames)
        {
        }
    }

    public class SiteAppDumpObject : psa100dumpagent.SiteAppDumpObject
    {
        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain) : base(dumpAgent, domain)
        {
        }
    }
}

namespace psa110dumpagent.Dumpers
{
    public abstract class DatabaseDumper : psa9dumpagent.Dumpers.DatabaseDumper
    {
        protected DatabaseDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }
    }

    public abstract class DumpersFactory : psa9dumpagent.Dumpers.DumpersFactory
    {
        protected DumpersFactory(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }
    }
}
