/*
 * Dumps a site's database users and resolves a subscription's default database servers.
 * DatabaseDumper reads users bound to no particular database (db_id = 0) and attaches each user's
 * server description; a failing row is logged and skipped so the remaining rows still dump.
 * DefaultDbServersDumper loads every registered server once in its constructor, then maps the
 * default_server_mysql and default_server_mssql subscription properties to those records without
 * any credentials.
 */
using System.Collections.Generic;
using psadumpschema;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psa110dumpagent.Dumpers;
using psadumpagent;
using psadumpschema.Types;
using psa100dumpagent.Dumpers;
using psa102dumpagent.Dumpers;
using psa104dumpagent.Dumpers;
using System;
using System.Xml.XPath;
using psabackupcommon;

namespace psa111dumpagent.Dumpers
{
	public class DatabaseDumper : psa110dumpagent.Dumpers.DatabaseDumper
	{
		public DatabaseDumper(Psa9DumpAgent dumpAgent): base(dumpAgent)
		{
		}

		/// <summary>
		/// Joins db_users, accounts and DatabaseServers, so users with no matching account or
		/// server row are not returned. The result is never null; it is empty when no rows match.
		/// </summary>
		public override List<DbUser> DumpDbUsers(Site Domain)
		{
			List<DbUser> users = new List<DbUser>();

			using (PSASQLRecordSet rs = Db.query(
				"SELECT dbu.*, dbu.`account_id`, dbs.`host`, dbs.`port`, dbs.`type` "
				+ "FROM `db_users` dbu, `accounts` a, `DatabaseServers` dbs "
				+ "WHERE dbu.`account_id` = a.`id` AND dbu.`db_id` = 0 AND dbu.`db_server_id` = dbs.`id` AND dbu.`dom_id` = ?",
				Domain.id))
			{

				while (rs.next())
				{
					try
					{
						// If building the server or the user fails, the error is reported with the
						// login and the full exception text as debug output, and the loop moves on
						// to the next row.
						var server = psa9dumpagent.Dumpers.DatabaseDumper.createDbServerFromRS(rs);
						var user = createDbUserFromRS(rs);
						user.dbServer = server;
						users.Add(user);
					}
					catch (Exception ex)
					{
						DumpEnv.onError(string.Format("Cannot backup DB user '{0}'", rs["login"]), ex);
						DumpEnv.addDebug(string.Format("Cannot backup DB user '{0}'", rs["login"]), ex.ToString());
					}
				}
			}
			return users;
		}
	}

	/// <summary>
	/// Class to dump default DB server IDs
	/// </summary>
	public class DefaultDbServersDumper : psa9dumpagent.Dumpers.Dumper
	{
		#region Fields

		/// <summary>
		/// Server records keyed by the DatabaseServers id as a string; filled once by loadDbServers
		/// in the constructor.
		/// </summary>
		private Dictionary<string, psadumpschema.DbServer> m_dbServers;

		#endregion

		#region Constructors

		public DefaultDbServersDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
			loadDbServers();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Gets default DB servers
		/// </summary>
		/// <param name="nameValueTableData">Subscription properties (n=default_server_mysql and n=default_server_mssql)</param>
		/// <returns>Default MySQL and MSSQL DB servers</returns>
		public DbServers getDefaultsWithoutCredentials(IDictionary<string, string> nameValueTableData)
		{
			var defaultServers = new List<psadumpschema.DbServer>(3);
			// An id with no registered server is skipped without notice. Example: with servers 1
			// and 2 loaded, default_server_mysql = "2" adds server 2, while default_server_mssql =
			// "7" adds nothing.
			if (nameValueTableData.ContainsKey("default_server_mysql") && m_dbServers.ContainsKey(nameValueTableData["default_server_mysql"]))
				defaultServers.Add(m_dbServers[nameValueTableData["default_server_mysql"]]);
			if (nameValueTableData.ContainsKey("default_server_mssql") && m_dbServers.ContainsKey(nameValueTableData["default_server_mssql"]))
				defaultServers.Add(m_dbServers[nameValueTableData["default_server_mssql"]]);

			DbServers ret;
			// When no default resolves, null is returned rather than an empty DbServers.
			if (defaultServers.Count == 0)
				ret = null;
			else
			{
				ret = new DbServers();
				ret.dbServer = defaultServers;
			}

			return ret;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Each record carries only type, host and port; no login or password columns are read.
		/// </summary>
		private void loadDbServers()
		{
			DumpEnv.addDebug("DefaultDbServersDumper: Collecting registered database servers...");
			Dictionary<string, psadumpschema.DbServer> dbServers = new Dictionary<string, psadumpschema.DbServer>();
			using (PSASQLRecordSet rs = Db.query(
				"SELECT `id`, `type`, `host`, `port` FROM DatabaseServers"))
			{
				while (rs.next())
				{
					psadumpschema.DbServer record = new psadumpschema.DbServer();
					record.type = new DatabaseTypeEntity(rs.getEnum<DatabaseType>("type"));
					record.host = rs["host"];
					record.port = rs["port"];

					dbServers.Add(rs["id"], record);
					DumpEnv.addDebug(string.Format("Found database server with id '{0}': type={1}, host={2}, port={3}",
						 rs["id"], record.type, record.host, record.port));
				}
			}
			m_dbServers = dbServers;
		}

		#endregion
	}
}
