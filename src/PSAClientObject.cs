/*
 * Extends the client dump. After the base extras it embeds client data and the client's extension
 * package, leaves out the IIS application pool, and builds the shared SSL base from
 * sharedssldomains.
 */
using System;
using System.Collections.Generic;
using psa110dumpagent;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa111dumpagent.Dumpers;

namespace psa111dumpagent
{
    public class PSAClientObject : psa110dumpagent.PSAClientObject
    {
        #region Constructor

        public PSAClientObject(Psa9DumpAgent dumpAgent, object owner, Client client, string[] domainNames):
            base(dumpAgent, owner, client, domainNames)
        {
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Extension package failures are reported inside DumpExtensionPackage, so they do not stop
        /// the client dump.
        /// </summary>
        protected override void dumpClientExtra()
        {
            base.dumpClientExtra();
            getAndEmbedData(Client, CommonEnv.BackupObjectType.OBJCLASS_CLIENT, Client.id, Client.Name);
			var extensionPackageDumper = new ExtensionPackageDumper(DumpAgent);
			extensionPackageDumper.DumpExtensionPackage(Client);
        }

        protected override IEmbeddedElement<IisApplicationPool> dumpIisAppPool()
        {
            return null;
        }

        /// <summary>
        /// Only the first sharedssldomains row for the client is used, and null is returned if its
        /// domain id resolves to no name. A found base always gets status OFF.
        /// </summary>
        protected override SharedSslBase dumpSharedSslBase(Dictionary<string,string> objectParams)
        {
            using (PSASQLRecordSet rs = Db.query("SELECT domainId FROM sharedssldomains WHERE clientId = ?", Client.id))
            {
                if (rs.next())
                {
                    string domainId = rs[0];
                    string domainName = DumpEnv.PsaStructure.GetDomainFromId(domainId);
                    if (!String.IsNullOrEmpty(domainName))
                    {
                        SharedSslBase base_ = new SharedSslBase();
                        base_.domain = domainName;
                        base_.status = new OnOffStatusTypeEntity(OnOffStatusType.OFF);
                        return base_;
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
