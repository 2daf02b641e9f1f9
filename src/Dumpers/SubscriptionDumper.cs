/*
 * Adds subscription properties to domain subscriptions on top of the base subscription dump.
 */
using System;
using System.Collections.Generic;
using System.Text;
using psa9dumpagent;
using psadumpschema;

namespace psa111dumpagent.Dumpers
{
	public class SubscriptionDumper : psa101dumpagent.Dumpers.SubscriptionDumper
	{
		public SubscriptionDumper(Psa9DumpAgent dumpAgent)
			: base(dumpAgent)
		{
		}

		/// <summary>
		/// Only objectType "domain" gets properties; other types return the base result unchanged.
		/// </summary>
		public override Subscription getSubscription(string objectId, string objectType)
		{
 			Subscription subscription = base.getSubscription(objectId, objectType);
			if (objectType == "domain")
			{
				dumpDomainSubscriptionProperties(subscription, objectId);
			}

			return subscription;
		}

		/// <summary>
		/// Rows come from SubscriptionProperties for the domain's subscription, and each value is
		/// UTF-8 then base64 encoded, as in DomainDumpObject.dumpDomainParams. A null subscription
		/// or no rows leaves properties untouched; otherwise any existing properties element is
		/// replaced.
		/// </summary>
		protected void dumpDomainSubscriptionProperties(Subscription subscription, string domainId)
		{
			if (subscription == null)
				return;

			List<psadumpschema.Types.NameValueElement> properties = new List<psadumpschema.Types.NameValueElement>();

			using (var rs = Db.query(
				"SELECT `name`, `value` FROM SubscriptionProperties" +
				" INNER JOIN Subscriptions ON SubscriptionProperties.subscription_id = Subscriptions.id" +
				" WHERE Subscriptions.object_id = ? AND Subscriptions.object_type = 'domain'",
				domainId))
			{
				while (rs.next())
				{
					properties.Add(new psadumpschema.Types.NameValueElement(
						rs["name"], System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rs["value"]))));
				}
			}

			if (properties.Count > 0)
			{
				subscription.properties = new SubscriptionProperties();
				subscription.properties.property = properties;
			}
		}
	}
}
