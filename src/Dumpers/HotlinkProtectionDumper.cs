/*
 * Supplies the record sets the base hotlink protection dumper reads: the friend domains, and the
 * protected extensions with their enabled flag. Both queries filter by domain id alone.
 */
using System;
using psa9dumpagent;
using psa110dumpagent.Dumpers;

namespace psa111dumpagent.Dumpers
{
	public class HotlinkProtectionDumper : psa9dumpagent.Dumpers.HotlinkProtectionDumper
	{
		public HotlinkProtectionDumper(Psa9DumpAgent dumpAgent)
			: base(dumpAgent)
		{
		}
		
		protected override psadumpagent.PSASQLRecordSet getHotlinkFriendsRecordSet(String domId, String subDomId)
		{
			return Db.query("select `friend_dom` from `hotlink_friends` where `dom_id` = ?", domId);
		}

		protected override psadumpagent.PSASQLRecordSet getHotlinkRecordSet(String domId, String subDomId)
		{
			return Db.query("select `extensions`, `enabled` from `hotlink_prot` where `dom_id` = ?", domId);
		}

	}
}
