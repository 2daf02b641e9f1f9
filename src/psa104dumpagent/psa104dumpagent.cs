/*
 * Adds a service-plan dumper that only passes its agent to the base.
 */
using psa9dumpagent;

namespace psa104dumpagent.Dumpers
{
    public class TemplateDumper : psa9dumpagent.Dumpers.TemplateDumper
    {
        public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }
    }
}
