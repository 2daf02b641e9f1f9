/*
 * Reads the command-line options into a DumpParams and requires both --config and --dump-dir
 * before running the dump through PsaDumpEnv. Success returns exit code 0. Any exception,
 * including an unknown option or missing arguments, is printed to standard error after "ERROR: "
 * and returns 1.
 */
using System;
using psadumpagent;

namespace psa111dumpagent
{
    /// <summary>
    /// The start: --config FILE --dump-dir DIR [--configuration-only] [--deferred-content]
    /// [--mail-only | --hosting-only]. Writes DIR/dump.xml; on an error that stops the dump, exits 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                DumpParams dumpParams = new DumpParams();
                // Each option that takes a value reads the next argument by advancing i, so a
                // trailing "--config" with no value throws IndexOutOfRangeException, which the
                // catch reports like any other error. A later option overrides an earlier one, so
                // "--mail-only --hosting-only" ends up as hosting only.
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--config": dumpParams.m_configFile = args[++i]; break;
                        case "--dump-dir": dumpParams.m_dumpDir = args[++i]; break;
                        case "--configuration-only": dumpParams.ConfigurationOnly = true; break;
                        case "--deferred-content": dumpParams.m_deferredContentMode = true; break;
                        case "--mail-only": dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.DumpMailConfigurationOnly; break;
                        case "--hosting-only": dumpParams.m_dumpConfigurationMode = DumpConfigurationMode.DumpHostingConfigurationOnly; break;
                        default: throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
                if (dumpParams.m_configFile == null || dumpParams.m_dumpDir == null)
                    throw new ArgumentException("Usage: --config FILE --dump-dir DIR [--configuration-only] [--deferred-content] [--mail-only | --hosting-only]");
                new PsaDumpEnv(dumpParams).dump();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }
    }
}
