/*
 * Dump environment for this version. It creates the matching PsaDumpAgent, resolves subdomain web
 * roots and chooses the Tomcat home by product version. It reads an IIS application pool's CPU
 * limit by running the web server management utility. The CPU result comes back as two nullable
 * out values, so callers can tell three cases apart: unknown (both null), disabled (false, -1) and
 * active (true, 0–100).
 */
using System;
using psadumpagent;
using psa110dumpagent;
using psadumpschema;
using psa102dumpagent;
using psa102dumpagent.Dumpers;
using psadumpschema.urls_dump_cmd;
using psa100dumpagent.Dumpers;
using psabackupcommon;
using psa9dumpagent;
using System.IO;

namespace psa111dumpagent
{
    public class PsaDumpEnv: psa110dumpagent.PsaDumpEnv
    {
        public PsaDumpEnv(DumpParams _params) : base(_params)
        {
        }

        protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
        {
            return new PsaDumpAgent(this, fsCreator);
        }

        public override string getSubDomainWwwRootDir(string domainName, string subDomainName)
        {
            if(string.IsNullOrEmpty(subDomainName))
            {
                throw new ArgumentException("Subdomain name is null or empty string", "subDomainName");
            }
            // Only the subdomain name determines the web root; domainName is not used in the path.
            return PsaStructure.GetSiteWwwRoot(subDomainName);
        }
        public override string  CatalinaHome
        {
	        get 
            {
                // From 11.5.19 on, the Tomcat home is fixed under the install root. Earlier
                // versions read CATALINA_HOME from configuration.
                if(Config.getPSAVersion() >= new Version("11.5.19"))
                {
                    return Path.Combine(DumpEnv.RootDir, "var\\tomcat");
                }

                return DumpEnv.getConfigParam("CATALINA_HOME");
              }
        }

        public override void GetIisAppPoolCpuUsageSettings(CommonEnv.CommonFunction.IisAppPoolTypes poolType, string poolName, out bool? turnedOn, out int? cpuUsage)
        {
            if (string.IsNullOrEmpty(poolName) && poolType != CommonEnv.CommonFunction.IisAppPoolTypes.Server)
            {
                throw new ArgumentException("poolName is required for non server IIS application pool", "poolName");
            }

            turnedOn = null;
            cpuUsage = null;

            // A missing pool name is allowed only for the server pool. It is replaced by the
            // literal "zalnotor" before the type suffix is appended.
            string appPoolName = (string.IsNullOrEmpty(poolName) ? "zalnotor" : poolName) + CommonEnv.CommonFunction.s_iisAppPoolTypeSuffixes[poolType];

            // Embedded double quotes are backslash-escaped so the name stays a single quoted
            // argument.
            string cmd = string.Format("--get-app-pool-cpu-limit --pool-name=\"{0}\"", appPoolName.Replace("\"", "\\\""));
            string path = DumpEnv.WebSrvMngPath;
            addDebug("Exec '" + path + "' '" + cmd + "'");
            ExecUtils.ExecResult res = ExecUtils.execExtUtil(path, cmd, null);
            if (res.ExitCode != 0)
            {
                addDebug("Error in execute ''websrvmng' " + cmd + "':" + Environment.NewLine + res.OutputString);
                // A failing command leaves both outputs null.
                return;
            }
            string output = res.OutputString.Trim();
            // UInt32.MaxValue as output marks the limit as switched off.
            if (output == UInt32.MaxValue.ToString())
            {
                turnedOn = false;
                cpuUsage = -1;
            }
            else
            {
                int usage;
                // Only integers from 0 to 100 count as a limit. For example, "75" gives true/75,
                // while "150" or non-numeric text leaves both null.
                if (Int32.TryParse(output, out usage) && usage >= 0 && usage <= 100)
                {
                    turnedOn = true;
                    cpuUsage = usage;
                }
            }
        }
    }
}
