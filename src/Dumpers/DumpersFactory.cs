/*
 * Factory overrides that swap in the psa111 versions of the template, hotlink protection,
 * performance, database, mail and subscription dumpers, each built with the shared dump agent. All
 * other dumpers still come from the psa110 base factory.
 */
using psa100dumpagent.Dumpers;
using psa102dumpagent.Dumpers;
using psa104dumpagent.Dumpers;
using psa9dumpagent;
using psa9dumpagent.Dumpers;

namespace psa111dumpagent.Dumpers
{
	public class DumpersFactory : psa110dumpagent.Dumpers.DumpersFactory
	{
		public DumpersFactory(Psa9DumpAgent dumpAgent)
			: base(dumpAgent)
		{
		}

		protected override psa9dumpagent.Dumpers.TemplateDumper createTemplateDumper()
		{
			return new TemplateDumper(m_dumpAgent);
		}

		protected override psa9dumpagent.Dumpers.HotlinkProtectionDumper createHotlinkProtectionDumper()
		{
			return new HotlinkProtectionDumper(m_dumpAgent);
		}

		protected override psa9dumpagent.Dumpers.PerformanceDumper createPerformanceDumper()
		{
			return new PerformanceDumper(m_dumpAgent);
		}

		/// <summary>
		/// DomainDumpObject.dumpDatabases reaches DumpDbUsers through this dumper, so it gets the
		/// db_id = 0 user query.
		/// </summary>
		protected override psa9dumpagent.Dumpers.DatabaseDumper createDatabaseDumper()
		{
			return new psa111dumpagent.Dumpers.DatabaseDumper(m_dumpAgent);
		}

		override public psa9dumpagent.Dumpers.MailDumper CreateMailDumper(psadumpschema.Site domain)
		{
			return new psa111dumpagent.Dumpers.MailDumper(m_dumpAgent, domain);
		}
		
		protected override psa100dumpagent.Dumpers.SubscriptionDumper createSubscriptionDumper()
		{
			return new psa111dumpagent.Dumpers.SubscriptionDumper(m_dumpAgent);
		}
	}
}
