/*
 * Adds a subscription dumper that takes all its behaviour from the psa100 one.
 */
using psa9dumpagent;

namespace psa101dumpagent.Dumpers
{
    public class SubscriptionDumper : psa100dumpagent.Dumpers.SubscriptionDumper
    {
        public SubscriptionDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }
    }
}
