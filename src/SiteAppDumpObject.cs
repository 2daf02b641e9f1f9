/*
 * Records, while application instances are parsed, which mail users each installed application
 * serves. Those links are later attached to the dumped mail users. parseApplicationInstanceInfo
 * fills a map keyed by mail user id with application and resource registry id pairs.
 * AddApsMailBackupToMailUsers reads that map, so it adds services only for applications already
 * parsed on this object.
 */
using System.Collections.Generic;
using System.Linq;
using psadumpagent.parameters;
using psadumpschema;
using psadumpschema.Types;
using psadumpschema.urls_dump_cmd;
using psa100dumpagent;
using psa104dumpagent.Dumpers;
using psadumpschema.restore_cmd;
using System.Reflection.Emit;
using Types = psadumpschema.Types;
using psa9dumpagent;
using psadumpagent.SQL.DataParser;
using psa110dumpagent;
using psadumpagent;
using System.Xml.XPath;
using psa104dumpagent;
using psadumpagent.SQL;

namespace psa111dumpagent
{
    public class SiteAppDumpObject : psa110dumpagent.SiteAppDumpObject
    {
        /// <summary>
        /// Keyed by mail user id. One user can hold entries from several applications, kept in
        /// parse order.
        /// </summary>
        private Dictionary<string, List<ApsMailServices>> m_apsMailServices = new Dictionary<string, List<ApsMailServices>>();

        public SiteAppDumpObject(Psa9DumpAgent dumpAgent, Site domain)
            : base(dumpAgent, domain)
        {
        }

        public void AddApsMailBackupToMailUsers(List<MailUser> mailUsers)
        {
            if (mailUsers == null)
            {
                return;
            }

            foreach (MailUser user in mailUsers)
            {
                // Users with no recorded application get no services.
                if (m_apsMailServices.ContainsKey(user.id))
                {
                    foreach (ApsMailServices asps in m_apsMailServices[user.id])
                    {
                        // Each stored pair becomes one service entry; for example, a user linked
                        // to two applications receives two entries.
                        user.apsServices.apsService.Add(new ApsService{
                            resourceregistryId = new ApsRegistryId(asps.ResourceRegistryId),
                            applicationRegistryId = new ApsRegistryId(asps.ApplicationRegistryId)});
                    }
                }
            }
        }

        protected override SappInstalled parseApplicationInstanceInfo(XPathNavigator sappInstalledNavigator)
        {
            SappInstalled appInfo = base.parseApplicationInstanceInfo(sappInstalledNavigator);

            foreach (XPathNavigator node in sappInstalledNavigator.Select("sapp-installed/mail-users/mail-user"))
            {
                string user_id = node.SelectSingleNode("id").Value;
                // The list is created the first time a user id appears, so later applications
                // append to it.
                if (!m_apsMailServices.ContainsKey(user_id))
                {
                    m_apsMailServices[user_id] = new List<ApsMailServices>();    
                }
                
                List<ApsMailServices> serviceList = m_apsMailServices[user_id];
                ApsMailServices service = new ApsMailServices();
                // The application id comes from the parsed instance, and the resource id comes
                // from the mail-user node.
                service.ApplicationRegistryId = appInfo.apsRegistryId.Value;
                service.ResourceRegistryId = node.SelectSingleNode("aps-registry-id").Value;
                serviceList.Add(service);
            }

            return appInfo;
        }

        public class ApsMailServices
        {
            public string ApplicationRegistryId { get; set; }
            public string ResourceRegistryId { get; set; }
        }
    }
}
