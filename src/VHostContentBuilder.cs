/*
 * Adds a site's virtual host directory as user-data content, excluding the .zalnotor and logs
 * subfolders. In deferred content mode the directory goes through the remote content path.
 * Otherwise it is added locally and recorded in the shared s_domainVhost map, keyed by domain
 * name.
 */
using System;
using psabackupcommon;
using psa100dumpagent;
using psadumpagent;
using psadumpschema;
using System.IO;
using psa9dumpagent;
using Types = psadumpschema.Types;

namespace psa111dumpagent
{
    public class VHostContentBuilder : psa100dumpagent.VHostContentBuilder
    {
        public VHostContentBuilder(PsaDumpagent dumpAgent)
            : base(dumpAgent)
        {
        }

        #region Auxiliary functions

        private Psa100Structure psaStructure
        {
            get
            {
                // The cast requires the environment's structure to be a Psa100Structure.
                return (Psa100Structure) m_dumpEnv.PsaStructure;
            }
        }

        #endregion

        public override void AddDomainVhost(Site domain, Phosting phosting, string vhostPath)
        {
            this.m_dumpEnv.addDebug("Add virtual host content");

            var excludes = this.getDomainVhostExcludes();

            // Deferred mode records no s_domainVhost entry.
            if (m_dumpEnv.Params.m_deferredContentMode)
            {
                this.AddDirectoryToContentRemote(phosting, Types.CidType.userData, vhostPath, null, excludes);
            }
            else
            {
                AddDirectoryToContent(phosting, Types.CidType.userData, vhostPath, phosting, "user-data", null, excludes);
                try
                {
                    // Adding a domain name already present throws ArgumentException, which is
                    // caught here. The first recorded path for that domain is therefore kept.
                    s_domainVhost.Add(domain.name, new DomainContent(vhostPath,GetCidByType(phosting,Types.CidType.userData)));
                }
                catch (ArgumentException)
                {
                    this.m_dumpEnv.addDebug(String.Format("Directory '{0}' already added to domain Vhosts", vhostPath));
                }
            }
        }

        public override void AddDomainVhostDir(Site domain, object Object, Types.CidType cidType, string directoryToBackup,
            object Owner, string filePrefix)
        {
        }

        //Method checks if it's possible to backup specified directory from VHost content
        // IMPORTANT: backup on demand is not possible in winsrv, so this function always returns false
        private bool tryAddDomainVhostDir(string vhostName, object Object, Types.CidType cidType, string directoryToBackup, object Owner,
                                          string filePrefix)
        {
            return false;
        }

        /// <summary>
        /// Virtual, so subclasses can change which top-level folders are left out of the vhost
        /// content.
        /// </summary>
        protected virtual string[] getDomainVhostExcludes()
        {
            return new string[] { ".zalnotor", "logs" };
        }
    }
}
