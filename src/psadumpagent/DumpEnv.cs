/*
 * Holds what a dump run needs apart from the schema: its parameters, settings read from a
 * key=value file, launchers for the panel's command-line utilities, and logging to standard error.
 * Constructing a concrete DumpEnv loads the settings into a static table that getConfigParam,
 * RootDir and Db read later; settings read before that return null. dump() then creates the dump
 * directory and runs the agent the subclass supplies. Utilities run through execExtUtil, which
 * returns the exit code and standard output. execApiCli turns a nonzero exit into an
 * ApiCliExecutionException, while webSrvMng turns it into null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace psadumpagent
{
    public enum DumpConfigurationMode { DumpFull, DumpMailConfigurationOnly, DumpHostingConfigurationOnly }

    /// <summary>
    /// Options of one run: the settings file to load, the directory the dump is written to, and
    /// mode flags.
    /// </summary>
    public class DumpParams
    {
        public string m_configFile;
        public string m_dumpDir;
        public bool m_deferredContentMode;
        public bool ConfigurationOnly;
        public DumpConfigurationMode m_dumpConfigurationMode;
    }

    public static class Config
    {
        public static Version getPSAVersion()
        {
            // System.Version needs at least a major and minor part such as "17.8", so a missing
            // VERSION setting or a bare "17" makes the constructor throw.
            return new Version(DumpEnv.getConfigParam("VERSION"));
        }
    }

    public static class CommonEnv
    {
        public enum BackupObjectType { OBJCLASS_DOMAIN, OBJCLASS_CLIENT, reseller }

        public static string PanelAdminConfDir
        {
            get { return Path.Combine(DumpEnv.RootDir, "admin", "conf"); }
        }

        public static string getStringHash(string value)
        {
            // Returns the lowercase hex of the MD5 of the UTF-8 bytes, always 32 characters long.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        public static string GetTempFileName()
        {
            // Path.GetTempFileName also creates an empty file under that name, so the caller ends
            // up with a file on disk to remove, for instance with FileUtils.DeleteFile.
            return Path.GetTempFileName();
        }

        public static class CommonFunction
        {
            public enum IisAppPoolTypes { Server, Domain }

            public static readonly Dictionary<IisAppPoolTypes, string> s_iisAppPoolTypeSuffixes = new Dictionary<IisAppPoolTypes, string>
            {
                { IisAppPoolTypes.Server, "ServerPool" },
                { IisAppPoolTypes.Domain, "DomainPool" },
            };
        }
    }

    public static class ExecUtils
    {
        public class ExecResult
        {
            public int ExitCode;
            public string OutputString;
        }

        public static ExecResult execExtUtil(string path, string args, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(path, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Standard input is redirected only when there is text to send; standard error is not
            // captured.
            info.RedirectStandardInput = input != null;
            using (Process process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    // Closing the stream signals end of input, so a utility that reads until EOF
                    // can finish.
                    process.StandardInput.Close();
                }
                // Reading all output before WaitForExit keeps a child that writes more than the
                // pipe holds from stalling while nobody reads.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ExecResult { ExitCode = process.ExitCode, OutputString = output };
            }
        }
    }

    public class ApiCliExecutionException : Exception
    {
        /// <summary>
        /// The message carries the exit code and whatever the utility wrote to standard output.
        /// </summary>
        public ApiCliExecutionException(ExecUtils.ExecResult result)
            : base(string.Format("Utility exited with code {0}: {1}", result.ExitCode, result.OutputString))
        {
            ExecutionResult = result;
        }

        public ExecUtils.ExecResult ExecutionResult { get; private set; }
    }

    /// <summary>
    /// Environment of a dump: its parameters, the settings file, the panel's utilities and the log.
    /// </summary>
    public abstract class DumpEnv
    {
        /// <summary>
        /// This table is shared by every DumpEnv and each constructor replaces it, so the static
        /// getters read the settings of the most recently constructed environment.
        /// </summary>
        private static Dictionary<string, string> s_config = new Dictionary<string, string>();

        protected DumpEnv(DumpParams _params)
        {
            Params = _params;
            s_config = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(_params.m_configFile))
            {
                int separator = line.IndexOf('=');
                // A line counts only if '=' appears after its first character and the line doesn't
                // start with '#'. The split is at the first '=', so "A = b=c" gives key A and
                // value b=c, and a later duplicate key overwrites an earlier one.
                if (separator > 0 && !line.StartsWith("#"))
                    s_config[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            DumpFunction = new CommonDumpFunction(this);
        }

        public DumpParams Params { get; private set; }
        public PsaStructure PsaStructure { get; protected set; }
        public CommonDumpFunction DumpFunction { get; private set; }

        public static string getConfigParam(string name)
        {
            string value;
            return s_config.TryGetValue(name, out value) ? value : null;
        }

        public static string RootDir
        {
            get { return getConfigParam("ROOT_DIR"); }
        }

        public static string WebSrvMngPath
        {
            get { return Path.Combine(RootDir, "admin", "bin", "websrvmng"); }
        }

        public abstract string getSubDomainWwwRootDir(string domainName, string subDomainName);
        public abstract string CatalinaHome { get; }
        public abstract void GetIisAppPoolCpuUsageSettings(CommonEnv.CommonFunction.IisAppPoolTypes poolType, string poolName, out bool? turnedOn, out int? cpuUsage);
        protected abstract PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator);

        public void dump()
        {
            // CreateDirectory also creates parents and does nothing if the directory exists, so
            // files already there stay. Each call hands the agent a new FileNameStructureCreator,
            // so content file counters restart at 1.
            Directory.CreateDirectory(Params.m_dumpDir);
            getPsaDumpagent(new FileNameStructureCreator(Params.m_dumpDir)).dump();
        }

        public string getDomainRootDir(string domainName)
        {
            // A VHOSTS_DIR of /vhosts and the name a.test give /vhosts/a.test.
            return Path.Combine(getConfigParam("VHOSTS_DIR"), domainName);
        }

        /// <summary>
        /// Runs an API CLI utility of the panel's bin directory; a value of null passes the key alone.
        /// </summary>
        public ExecUtils.ExecResult execApiCli(string utility, Dictionary<string, string> parameters)
        {
            // Each entry adds a space and its key, then, if the entry has a value, a space and the
            // value in double quotes with inner quotes backslash-escaped. For example, {"-info":
            // null, "-name": "x"} gives a leading space followed by -info -name "x".
            StringBuilder args = new StringBuilder();
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                args.Append(' ').Append(parameter.Key);
                if (parameter.Value != null)
                    args.Append(" \"").Append(parameter.Value.Replace("\"", "\\\"")).Append('"');
            }
            string path = Path.Combine(RootDir, "bin", utility);
            addDebug("Exec '" + path + "'" + args);
            ExecUtils.ExecResult result = ExecUtils.execExtUtil(path, args.ToString(), null);
            // The whole result is attached to the exception, so a caller catching
            // ApiCliExecutionException can still read the failed run's output.
            if (result.ExitCode != 0)
                throw new ApiCliExecutionException(result);
            return result;
        }

        public void addDebug(string message, string details = null)
        {
            log("DEBUG", message, details);
        }

        public void addWarning(string message, string details = null)
        {
            log("WARNING", message, details);
        }

        public void addError(string message, string details = null)
        {
            log("ERROR", message, details);
        }

        public void onError(string message, Exception ex)
        {
            log("ERROR", message, ex.Message);
        }

        private static void log(string level, string message, string details)
        {
            string line = level + ": " + message + (details == null ? "" : ": " + details);
            // Carriage returns are dropped and newlines become spaces, so each message takes
            // exactly one line on standard error.
            Console.Error.WriteLine(line.Replace("\r", "").Replace('\n', ' '));
        }

        public class CommonDumpFunction
        {
            private readonly DumpEnv m_dumpEnv;

            public CommonDumpFunction(DumpEnv dumpEnv)
            {
                m_dumpEnv = dumpEnv;
            }

            public string dumpVirtualDirs(string vhostName, string vdirName)
            {
                return webSrvMng("--list-vdirs", vhostName);
            }

            public string dumpErrorDocs(string vhostName, string vdirName)
            {
                return webSrvMng("--list-error-docs", vhostName);
            }

            private string webSrvMng(string command, string vhostName)
            {
                // The host name is passed quoted with inner quotes escaped, as in --list-vdirs
                // --vhost-name="a.test".
                string args = string.Format("{0} --vhost-name=\"{1}\"", command, vhostName.Replace("\"", "\\\""));
                m_dumpEnv.addDebug("Exec '" + WebSrvMngPath + "' '" + args + "'");
                ExecUtils.ExecResult result = ExecUtils.execExtUtil(WebSrvMngPath, args, null);
                // A nonzero exit is not thrown; it returns null, which callers must treat as no
                // data.
                return result.ExitCode == 0 ? result.OutputString : null;
            }

            /// <summary>
            /// The panel's PHP handlers by id, each with its id, type and version; null when they can't be read.
            /// </summary>
            public static Dictionary<string, Dictionary<string, string>> GetPhpHandlers(DumpEnv env)
            {
                Dictionary<string, Dictionary<string, string>> handlers = new Dictionary<string, Dictionary<string, string>>();
                try
                {
                    using (PSASQLRecordSet rs = new Db().query("SELECT id, type, version FROM PhpHandlers"))
                    {
                        // Rows are keyed by id, so a repeated id keeps the values of its last row.
                        while (rs.next())
                            handlers[rs["id"]] = new Dictionary<string, string> { { "id", rs["id"] }, { "type", rs["type"] }, { "version", rs["version"] } };
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as an unreachable database or a missing table, becomes a
                    // warning and a null result rather than a partly filled dictionary.
                    env.addWarning("Unable to read PHP handlers", ex.Message);
                    return null;
                }
                return handlers;
            }
        }
    }
}
