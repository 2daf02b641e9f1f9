/*
 * Dump agent for this version; it reports "11.1" as its dump version. Its overrides hand out this
 * version's types: the dumpers factory, the domain, site, client, reseller and server dump
 * objects, and the vhost content builder. The inherited dump flow therefore uses these subclasses
 * wherever it creates such objects. Client and domain name lists are converted to arrays for the
 * object constructors.
 */
using psadumpagent;
using psa100dumpagent;
using psa9dumpagent;
using system = System;
using System.Collections.Generic;
using System.Linq;
using psadumpschema;
using System.Xml.XPath;
using psabackupcommon;
using psa9dumpagent.PSADBDataParser;
using psadumpagent.SQL;
using psadumpagent.SQL.DataParser;
using psa110dumpagent;
using psa110dumpagent.dataparser;
using p = psadumpschema.Types;
using psadumpschema.urls_dump_cmd;
using psa9dumpagent.Dumpers;
using psa101dumpagent;
using psa100dumpagent.Dumpers;
using psa102dumpagent.Dumpers;
using psabackupcommon.Pem;
using psadumpagent.Features;
using psa111dumpagent.Dumpers;
using psa111dumpagent.Features;
namespace psa111dumpagent
{
    public class PsaDumpAgent: psa110dumpagent.PsaDumpAgent
    {
        public PsaDumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator) : base(dumpEnv, fsCreator)
        {
        }

        public override string getDumpVersion()
        {
            return "11.1";
        }

        protected override psa9dumpagent.Dumpers.DumpersFactory getDumpersFactory()
        {
            return new psa111dumpagent.Dumpers.DumpersFactory(this);
        }

        protected override psa9dumpagent.PSADomainObject getPSADomainObject(object owner, Domain domain)
        {
            return new DomainDumpObject(this, owner, domain);
        }

        public override psa100dumpagent.SiteDumpObject CreateSiteDumpObject(
            Psa9DumpAgent dumpAgent, 
            object owner, Site site, 
            Domain webspace, 
            psa100dumpagent.SiteAppDumpObject webspaceSiteApps)
        {
            // The new site object is bound to this agent instance.
            return  new SiteDumpObject(this, owner, site, webspace, webspaceSiteApps);
        }

        protected override psa9dumpagent.PSAClientObject getPSAClientObject(object owner, Client client, List<string> domains)
        {
            // The list is copied into an array because the client object constructor takes
            // string[].
            return new PSAClientObject(this, owner, client, domains.ToArray());
        }

        protected override psa9dumpagent.PSAResellerObject getPSAResellerObject(object owner, Reseller reseller, List<string> clients, List<string> domains)
        {
            return new PSAResellerObject(this, owner, reseller, clients.ToArray(), domains.ToArray());
        }

        protected override psa9dumpagent.ServerDumpObject getServerDumpObject(Admin admin, Server server)
        {
            return new ServerDumpObject(this, admin, server);
        }

        public override psa9dumpagent.VHostContentBuilder CreateVHostContentBuilder()
        {
            return new VHostContentBuilder(this);
        }
    }
}
