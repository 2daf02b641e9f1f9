/*
 * Overrides how autoresponder limits are read: only the ans_freq column is used, and it becomes a
 * single MessageInterval limit.
 */
using System.Collections.Generic;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psa102dumpagent.Dumpers;
using psadumpschema.Types;
using psa100dumpagent;
using psa100dumpagent.Dumpers;

namespace psa111dumpagent.Dumpers
{
	public class MailDumper : psa100dumpagent.Dumpers.MailDumper
	{
		public MailDumper(Psa9DumpAgent dumpAgent, Site domain)
			: base(dumpAgent, domain)
		{
		}

		/// <summary>
		/// autoresponderLimit is always replaced with a new list, so limits set earlier are
		/// dropped; an empty or null ans_freq leaves the list empty rather than null.
		/// </summary>
		protected override void dumpAutoresponderLimits(PSASQLRecordSet respRs, MailAutoresponder responder)
		{
			responder.autoresponderLimit = new List<MailAutoresponderLimit>();

			string ansFreq = respRs.getItemByName("ans_freq");
			if (!string.IsNullOrEmpty(ansFreq))
			{
				MailAutoresponderLimit limit = new MailAutoresponderLimit(ansFreq);
				limit.name = new MailAutoresponderLimitNameEntity(MailAutoresponderLimitName.MessageInterval);
				responder.autoresponderLimit.Add(limit);
			}
		}
	}
}
