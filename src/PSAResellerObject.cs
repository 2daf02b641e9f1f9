/*
 * Reseller dump object that extends the base reseller processing. After the inherited client
 * extras, it embeds client preferences under the reseller's id and name. It also dumps the
 * reseller's extension packages. A skin is dumped only when client parameters contain theme_skin.
 * No IIS application pool element is produced.
 */
using psadumpschema;
using psadumpschema.Types;
using psadumpschema.urls_dump_cmd;
using psa100dumpagent;
using psa102dumpagent.Dumpers;
using psa101dumpagent.Dumpers;
using psa102dumpagent;
using psa9dumpagent;
using psa111dumpagent.Dumpers;
using psa110dumpagent;

namespace psa111dumpagent
{
    public class PSAResellerObject: psa110dumpagent.PSAResellerObject
    {
        #region Constructors

        public PSAResellerObject(
            Psa9DumpAgent dumpAgent,
            object owner,
            Reseller reseller,
            string[] clientNames,
            string[] domainNames) 
            : base(dumpAgent, owner, reseller, clientNames, domainNames)
        {
        }

        #endregion

        /// <summary>
        /// Invokes when Client dumping is required
        /// </summary>
        protected override void dumpClientExtra()
        {
            base.dumpClientExtra();
            //backup client preferences
            getAndEmbedData(Client.preferences, psadumpagent.CommonEnv.BackupObjectType.reseller, Reseller.id, Reseller.Name);
            psa111dumpagent.Dumpers.ExtensionPackageDumper extensionPackageDumper = new psa111dumpagent.Dumpers.ExtensionPackageDumper(DumpAgent);
            extensionPackageDumper.DumpExtensionPackage(Reseller);
        }

        protected override void dumpSkin()
        {
            // Without a theme_skin parameter no skin content is added. An empty value is also
            // skipped inside dumpThemeSkin.
            if (clientParams.ContainsKey("theme_skin"))
            {
                ThemeSkinDumper themeSkinDumper = new ThemeSkinDumper(this.DumpAgent);
                themeSkinDumper.dumpThemeSkin(clientParams["theme_skin"], Reseller);
            }
        }

        protected override IEmbeddedElement<IisApplicationPool> dumpIisAppPool()
        {
            // Returning null leaves the reseller without an IIS application pool element.
            return null;
        }
    }
}
