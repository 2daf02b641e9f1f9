/*
 * Reads max connections and traffic bandwidth for a domain or subdomain by joining hosting with
 * domains on the domain name.
 */
using System;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;

namespace psa111dumpagent.Dumpers
{
	public class PerformanceDumper: psa9dumpagent.Dumpers.PerformanceDumper
	{
		public PerformanceDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

        /// <summary>
        /// A subdomain's name is built as sub + "." + domain, so "blog" and "example.com" give
        /// "blog.example.com". Null is returned when no row matches or the query fails; a failure
        /// is logged as a warning, not thrown.
        /// </summary>
        public override Performance getPerformanceSettings(String domainAscName, String subDomainAscName = null)
		{
			Performance settings = null;
			try
			{
				using (PSASQLRecordSet rs = Db.query(
					"SELECT h.max_connection, h.traffic_bandwidth FROM hosting AS h JOIN domains AS d ON d.id = h.dom_id WHERE d.name = '?'",
					String.IsNullOrEmpty(subDomainAscName) ? domainAscName : (subDomainAscName + "." + domainAscName)))
				{
					if (rs.next())
					{
						settings = new Performance();
						settings.maxConnections = rs["max_connection"];
						settings.trafficBandwidth = rs["traffic_bandwidth"];
					}
				}
			}
			catch (Exception e)
			{
				base.DumpEnv.addWarning("Unable to dump performance settings", e.Message);
			}
			return settings;
		}
	}
}
