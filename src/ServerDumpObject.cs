/*
 * Extends the server dump with mail server and IIS app pool settings in serverParams, SNI and
 * FTP-over-SSL preferences, the theme skin, the customization config and the server's extension
 * package. fillServerParams fills serverParams, and dumpSkin later reads theme_skin from it, so
 * the params must be filled before the skin is dumped. Version checks choose the source: before
 * 11.1.13, mail settings come from MailServerProperties, and SNI and FTP preferences are read only
 * on 11.1.17 and later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using psa9dumpagent;
using psa111dumpagent.Dumpers;
using psabackupcommon;

namespace psa111dumpagent
{
	public class ServerDumpObject : psa110dumpagent.ServerDumpObject
	{
		/// <summary>
		/// Key in serverParams whose value is passed to ThemeSkinDumper.
		/// </summary>
		private const string MISC_THEME_SKIN = "theme_skin";
		
		#region Constructors

		public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, Server server)
			: base(dumpAgent, owner, server)
		{
		}

		#endregion

		protected override void fillServerParams()
		{
			base.fillServerParams();

			// Both queries read only the local service node; the newer one also restricts rows to
			// the mailServer section.
			string sql;
			if (Config.getPSAVersion() < new Version("11.1.13")) {
				sql = "SELECT name, value FROM MailServerProperties AS c LEFT JOIN ServiceNodes AS n ON c.serviceNodeId = n.id WHERE n.ipAddress = 'local'";
			} else {
				sql = "SELECT name, value FROM ServiceNodeConfiguration AS c LEFT JOIN ServiceNodes AS n ON c.serviceNodeId = n.id WHERE n.ipAddress = 'local' AND section = 'mailServer'";
			}

			// The appended query adds one row per local pool policy, named iis_app_pool_mode and
			// holding the mode.
			sql += "UNION ALL SELECT 'iis_app_pool_mode', mode FROM IisAppPoolsPolicy AS p LEFT JOIN ServiceNodes AS n ON p.serviceNodeId = n.id WHERE n.ipAddress = 'local'";
			using (PSASQLRecordSet rs = Db.query(sql))
			{
				// A row overwrites any earlier param with the same name, so the last row wins.
				while (rs.next())
					serverParams[rs[0]] = rs[1];
			}
		}

		protected override void doServerDump()
		{
			// Customization and the extension package are added after the base server dump.
			base.doServerDump();
			dumpCustomization();
			var extensionPackageDumper = new ExtensionPackageDumper(DumpAgent);
			extensionPackageDumper.DumpExtensionPackage(Server);
		}

		protected override SharedSslBase dumpSharedSslBase(Dictionary<string, string> objectParams)
		{
			// Same shared SSL lookup as for clients, keyed by the admin id: the first row is used,
			// status is always OFF, and null is returned when no domain name resolves.
			using (PSASQLRecordSet rs = Db.query("SELECT domainId FROM sharedssldomains WHERE clientId = ?", Admin.id))
			{
				if (rs.next())
				{
					string domainId = rs[0];
					string domainName = DumpEnv.PsaStructure.GetDomainFromId(domainId);
					if (!String.IsNullOrEmpty(domainName))
					{
						SharedSslBase base_ = new SharedSslBase();
						base_.domain = domainName;
						base_.status = new OnOffStatusTypeEntity(OnOffStatusType.OFF);
						return base_;
					}
				}
			}

			return null;
		}

		protected override void dumpSkin()
		{
			// Without a theme_skin param, no skin is dumped.
			if (serverParams.ContainsKey(MISC_THEME_SKIN))
			{
				var skinDumper = new ThemeSkinDumper(DumpAgent);
				skinDumper.dumpThemeSkin(serverParams[MISC_THEME_SKIN], Server);
			}

		}

		protected override ServerPreferences dumpServerPreferences()
		{
			ServerPreferences preferences = base.dumpServerPreferences();
			if (Config.getPSAVersion() >= new Version("11.1.17"))
			{
				// disableSni defaults to false so it is set even when no sniDisabled row exists;
				// ftpOverSsl keeps the base value when its row is missing.
				preferences.disableSni = (CBoolean)false;
				string sql = "SELECT c.name AS name, value "
				             + "FROM ServiceNodeConfiguration AS c "
				             + "LEFT JOIN ServiceNodes AS n "
				             + "ON c.serviceNodeId = n.id "
				             + "WHERE n.ipAddress = 'local' "
				             + "AND ((section = 'webServer' AND c.name = 'sniDisabled') "
				             + "OR (section = 'ftpServer' AND c.name = 'ftpOverSsl'))";
				using (PSASQLRecordSet rs = Db.query(sql))
				{
					while (rs.next())
					{
						if (rs["name"] == "sniDisabled") {
							preferences.disableSni = new CBoolean(rs["value"]);
						} else if (rs["name"] == "ftpOverSsl") {
							preferences.ftpOverSsl = rs["value"];
						}
					}
				}
			}

			return preferences;
		}
		
		/// <summary>
		/// Dumps the customization.</summary>
		void dumpCustomization()
		{
			// The config file is stored as base64. When the file is missing, customization stays
			// unset, and read errors become a warning carrying only the exception message.
			try
			{
				DumpEnv.addDebug("Dumping customization config");

				String confPath = Path.Combine(CommonEnv.PanelAdminConfDir, "customizations.conf");
				if (File.Exists(confPath))
				{
					Server.customization = new Customization();
					Server.customization.config = psa9dumpagent.ServerDumpObject.getFileContentAsBase64String(confPath);
				}
			}
			catch (Exception e)
			{
				DumpEnv.addWarning("Unable to backup customization config", e.Message);
			}
		}
	}
}
