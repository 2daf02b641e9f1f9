/*
 * Extends the domain dump for newer panels. After the base extras, it attaches default database
 * servers, embedded data, the extension package and base64-encoded domain parameters to Domain.
 * Several steps are overridden with version checks: they compare Config.getPSAVersion() with a
 * threshold and fall back to the base class below it, so the output depends on the panel version
 * at dump time. m_subscriptionProperties is the shared source for the default DB servers, the
 * limits and permissions collection ids, and the overuse policy container. Mail users are extended
 * through the site-app object built by createSiteAppDumpObject, so that factory and dumpMailUsers
 * must agree on its type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using psa110dumpagent;
using psa9dumpagent;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psabackupcommon;

namespace psa111dumpagent
{
	/// <summary>
	/// Class for creating domain object dump
	/// </summary>
	public class DomainDumpObject : psa110dumpagent.DomainDumpObject
	{
		#region Constructors

		public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Domain domain):
			base(dumpAgent, owner, domain)
		{
		}

		/// <summary>
		/// This form serves a site under a webspace; both constructors only forward to the base
		/// class.
		/// </summary>
		public DomainDumpObject(Psa9DumpAgent dumpAgent, object owner, Site site, Domain webspace)
			: base(dumpAgent, owner, site, webspace)
		{
		}

		#endregion

		/// <summary>
		/// Runs the base extras first, then adds four parts in order. A failure while reading
		/// default DB servers is reported through DumpEnv.onError and does not stop the embedded
		/// data, extension package or parameters from being dumped.
		/// </summary>
		protected override void dumpDomainExtra()
		{
			base.dumpDomainExtra();
			try
			{
				// getDefaultsWithoutCredentials returns null when neither default server id
				// matches a registered server, so defualtDbServers may be set to null here.
				Domain.preferences.defualtDbServers = new Dumpers.DefaultDbServersDumper(DumpAgent).
					getDefaultsWithoutCredentials(m_subscriptionProperties);
			}
			catch (Exception ex)
			{
				DumpEnv.onError(string.Format("Unable to backup default DB servers for subscription {0}", Domain.name), ex);
			}
			getAndEmbedData(Domain, CommonEnv.BackupObjectType.OBJCLASS_DOMAIN, Domain.ascName, Domain.ascName);
			var extensionPackageDumper = new Dumpers.ExtensionPackageDumper(DumpAgent);
			// DumpExtensionPackage reports its own failures through DumpEnv.onError, so a failed
			// CLI run or bad XML does not throw out of this method.
			extensionPackageDumper.DumpExtensionPackage((psadumpschema.Domain)Domain);
			dumpDomainParams();
		}

		/// <summary>
		/// Each value in domainParams is UTF-8 encoded and then base64 encoded, while keys are kept
		/// as they are; for example, the value "on" becomes "b24=".
		/// </summary>
		protected void dumpDomainParams()
		{
			var domainParameters = new List<NameValueElement>();
			foreach (var param in domainParams)
			{
				domainParameters.Add(new NameValueElement(param.Key, System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(param.Value))));
			}

			// With no parameters, the properties element is left untouched. Otherwise properties
			// is created only if missing, and any existing domParams is replaced while other
			// properties are kept.
			if (domainParameters.Count > 0)
			{
				if (null == Domain.properties)
				{
					Domain.properties = new DomainProperties();
				}
				Domain.properties.domParams = new DomainParamters();
				Domain.properties.domParams.param = domainParameters;
			}
		}

		/// <summary>
		/// Returning null leaves out the IIS application pool element for domains.
		/// </summary>
		protected override IEmbeddedElement<IisApplicationPool> dumpIisAppPool()
		{
			return null;
		}

		/// <summary>
		/// Runs the base database dump first and creates databases if the base left it null, so
		/// that dbusers can always be attached; an empty user list still yields a dbusers element.
		/// </summary>
		protected override void dumpDatabases()
		{
			base.dumpDatabases();
			if (null == this.Domain.databases)
			{
				this.Domain.databases = new Databases();
			}
			var dbUsers = DumpAgent.DumpersFactory.DatabaseDumper.DumpDbUsers(Domain);
			this.Domain.databases.dbusers = new DbUsers();
			this.Domain.databases.dbusers.dbuser = dbUsers;
		}

		/// <summary>
		/// From 11.1.15 on, the limits collection id is the subscription property limitsId, and
		/// null is returned when that property is absent; older panels use the base lookup.
		/// </summary>
		protected override string getDomainLimitsCollectionId()
		{
			if(Config.getPSAVersion() < new Version("11.1.15"))
				return base.getDomainLimitsCollectionId();

			if (!m_subscriptionProperties.ContainsKey("limitsId"))
				return null;
			return m_subscriptionProperties["limitsId"];
		}

		/// <summary>
		/// Same rule as the limits id, using the permissionsId subscription property.
		/// </summary>
		protected override string getDomainPermissionsCollectionId()
		{
			if (Config.getPSAVersion() < new Version("11.1.15"))
				return base.getDomainPermissionsCollectionId();

			if (!m_subscriptionProperties.ContainsKey("permissionsId"))
				return null;
			return m_subscriptionProperties["permissionsId"];
		}

		/// <summary>
		/// From 11.1.16 on, content is gathered here instead of in the base class, in this order:
		/// virtual directory config, error documents when errdocs is on, then the vhost and its
		/// statistics, logs and .zalnotor folders.
		/// </summary>
		protected override void dumpPhostingContent(Phosting ret)
		{
			if (Config.getPSAVersion() < new Version("11.1.16"))
			{
				base.dumpPhostingContent(ret);
				return;
			}

			DumpEnv.addDebug("Dump phosting content");
			// Output that is empty or only whitespace counts as none, so virtualDirs stays unset.
			var virtualDirs = DumpEnv.DumpFunction.dumpVirtualDirs(Domain.name, null);
			if (!string.IsNullOrWhiteSpace(virtualDirs))
				ret.preferences.virtualDirs = new EmbeddedXml<string>(virtualDirs);

			// errdocs is a nullable flag; both null and false skip the error-document dump.
			if ((ret.errdocs != null) && (ret.errdocs.Value == true))
			{
				var errorDocs = DumpEnv.DumpFunction.dumpErrorDocs(Domain.name, null);
				if (!string.IsNullOrEmpty(errorDocs))
					addStringDataToContent(ret, CidType.CID_TYPE_string, new string[] { errorDocs }, ret, "errdocscfg");
			}

			// A missing root dir ends the method with a warning. Virtual dirs and error docs added
			// above are kept, but all file content is skipped.
			if (!Directory.Exists(DomainRootDir))
			{
				DumpEnv.addWarning(string.Format("Vhost dir {0} of domain {1} does not exist", DomainRootDir, Domain.name));
				return;
			}

			addDomainVhost(Domain, ret, DomainRootDir);

			// For domain example.com under root R, statistics are read from
			// R/.zalnotor/statistics/example.com.
			dumpHostStatisticsContent(Path.Combine(DomainRootDir, ".zalnotor/statistics/" + Domain.name), ret);
			dumpHostLogsContent(Path.Combine(DomainRootDir, "logs"), ret);
			dumpHostSystemContent(Path.Combine(DomainRootDir, ".zalnotor"), ret);
		}

		/// <summary>
		/// Takes the forwarding settings from the base, then copies http_code from the first
		/// forwarding row of this domain; with no row, httpcode keeps the value the base set.
		/// </summary>
		protected override void dumpShosting()
		{
			Forwarding fwd = base.dumpForwarding();
			using(PSASQLRecordSet rs = Db.query("SELECT * FROM forwarding WHERE dom_id = ?", Domain.id))
			{
				if (rs.next())
				{
					fwd.httpcode = rs.getItemByName("http_code");
				}
			}

			Domain.shostingObject = fwd;
		}

		protected override DomainAlias getDomainAlias(PSASQLRecordSet rs)
		{
			DomainAlias ret = base.getDomainAlias(rs);
			// seoRedirect is read only on 11.5.19 and later; below that version the column is not
			// touched.
			if (Config.getPSAVersion() >= new Version("11.5.19"))
			{
				ret.seoRedirect = new CBoolean(rs.getItemByName("seoRedirect"), false);
			}
			return ret;
		}

		/// <summary>
		/// From 11.5.19 on, a certificate_id other than "0" is matched by id against the domain's
		/// certificates. The hash of the first match's private key becomes phosting.certificate;
		/// "0" or no match leaves the base value.
		/// </summary>
		protected override void fillPhostingGeneralSettings<T>(T phosting, psadumpagent.PSASQLRecordSet rs)
		{
			base.fillPhostingGeneralSettings(phosting, rs);
			if (Domain.certificates != null && Config.getPSAVersion() >= new Version("11.5.19"))
			{
				string rsCertificateId = rs["certificate_id"];
				if (rsCertificateId != "0")
				{
					foreach (var certificate in Domain.certificates.certificate)
					{
						if (!(certificate.id == rsCertificateId))
							continue;
						phosting.certificate = CommonEnv.getStringHash(certificate.privateKey);
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// On 11.5.19 and later this replaces the base logic. It stops when
		/// checkPhpScriptingEnabled returns false. For non-web-user hosting it fills the handler
		/// id, type and version from the handler table keyed by php_handler_id: missing keys become
		/// empty strings, and an unknown handler id leaves the fields unchanged.
		/// </summary>
		protected override void dumpPhpScriptingFromRS(PSASQLRecordSet rs, bool webuser, Scripting script)
		{
			if (Config.getPSAVersion() < new Version("11.5.19"))
			{
				base.dumpPhpScriptingFromRS(rs, webuser, script);
				return;
			}

			if (!checkPhpScriptingEnabled(rs, script))
				return;

			if (!webuser)
			{
				var phpHandlers = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(DumpEnv);
				if (phpHandlers != null && phpHandlers.ContainsKey(rs["php_handler_id"]))
				{
					var phpHandler = phpHandlers[rs["php_handler_id"]];

					script.php_handler_id = phpHandler.ContainsKey("id") ? phpHandler["id"] : string.Empty;
					script.php_handler_type = new PhpHandlerTypeEntity(phpHandler.ContainsKey("type") ? phpHandler["type"] : string.Empty);
					script.php_version = phpHandler.ContainsKey("version") ? phpHandler["version"] : string.Empty;
				}
			}
		}

		/// <summary>
		/// dumpMailUsers casts getDomainSiteApp() to this psa111 SiteAppDumpObject type, so the
		/// object created here must stay of that type.
		/// </summary>
		protected override psa9dumpagent.SiteAppDumpObject createSiteAppDumpObject()
		{
			return new SiteAppDumpObject(DumpAgent, Domain);
		}

		protected override List<MailUser> dumpMailUsers(Mailsystem mailsys, psadumpschema.Cid saContentCid)
		{
			var userList = base.dumpMailUsers(mailsys, saContentCid);

			// The cast throws InvalidCastException if the site-app object is of another type.
			var apsDumper = (SiteAppDumpObject)getDomainSiteApp();
			apsDumper.AddApsMailBackupToMailUsers(userList);
			return userList;
		}

		/// <summary>
		/// Web user security files are taken from the .zalnotor folder under the domain root.
		/// </summary>
		protected override string getWebUserSecurityFileDir()
		{
			return DomainRootDir + "/.zalnotor";
		}

		/// <summary>
		/// Overuse policy values come from the same subscription properties dictionary that
		/// supplies the limits and permissions ids.
		/// </summary>
		protected override IDictionary<string, string> getOverusePolicyContainer()
		{
			return m_subscriptionProperties;
		}
	}
}
