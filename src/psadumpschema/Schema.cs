/*
 * Declares the plain data tree that a dump is built into, with public fields filled in by agents.
 * Admin lists resellers, clients and domains; a Reseller is a Client with clients of its own, and
 * a Domain is a Site that also lists the sites under it. Classes implementing IContentOwner hand
 * their own content list to ContentBuilder, which appends a Cid for each archive or directory it
 * registers. Classes implementing IPmmExtensionPackageOwner expose their uuid and a setter for the
 * extension package fetched for it. Some lists start empty, while others start null and must be
 * created by whoever fills them first.
 */
using System.Collections.Generic;
using psadumpagent;
using psadumpschema.Types;

namespace psadumpschema
{
    /// <summary>
    /// An object that may carry the data that the panel's embedded-data utility keeps for it.
    /// </summary>
    public abstract class EmbeddedDataOwner
    {
        /// <summary>
        /// This stays null until embedded data is attached. Client, ClientPreferences and Site
        /// inherit it, so Reseller and Domain carry it too.
        /// </summary>
        public EmbeddedXml<string> embeddedData;
    }

    public class Admin
    {
        public string id;
        public List<Reseller> reseller = new List<Reseller>();
        public List<Client> client = new List<Client>();
        public List<Domain> domain = new List<Domain>();
    }

    public class Server : IContentOwner, IPmmExtensionPackageOwner
    {
        public string uuid;
        public List<NameValueElement> param;
        public ServerPreferences preferences;
        public Customization customization;
        public SharedSslBase sharedSsl;
        public IEmbeddedElement<IisApplicationPool> iisAppPool;
        public List<Template> plan;
        public EmbeddedXml<string> extensionPackage;
        public List<Cid> content = new List<Cid>();

        /// <summary>
        /// Returns the content field itself, so a Cid that ContentBuilder adds through the
        /// interface appears in that field.
        /// </summary>
        public List<Cid> Content { get { return content; } }
        public string ExtensionFilterUuid { get { return uuid; } }
        public EmbeddedXml<string> ExtensionPackage { set { extensionPackage = value; } }
    }

    public class ServerPreferences
    {
        public CBoolean disableSni;
        public string ftpOverSsl;
    }

    public class Customization
    {
        public string config;
    }

    public class SharedSslBase
    {
        public string domain;
        public OnOffStatusTypeEntity status;
    }

    public class Client : EmbeddedDataOwner, IPmmExtensionPackageOwner
    {
        public string id;
        public string Name;
        public string uuid;
        public ClientPreferences preferences;
        public SharedSslBase sharedSsl;
        public IEmbeddedElement<IisApplicationPool> iisAppPool;
        public List<Domain> domain = new List<Domain>();
        public EmbeddedXml<string> extensionPackage;

        /// <summary>
        /// Reseller inherits this property, so a reseller's extension data is looked up by its own
        /// uuid as well.
        /// </summary>
        public string ExtensionFilterUuid { get { return uuid; } }
        public EmbeddedXml<string> ExtensionPackage { set { extensionPackage = value; } }
    }

    public class ClientPreferences : EmbeddedDataOwner
    {
        public List<NameValueElement> param;
    }

    /// <summary>
    /// Adds the content list that Client lacks, so among clients only resellers can own content; it
    /// keeps Client's domain list next to its own client list.
    /// </summary>
    public class Reseller : Client, IContentOwner
    {
        public List<Client> client = new List<Client>();
        public Subscription subscription;
        public List<Cid> content = new List<Cid>();

        public List<Cid> Content { get { return content; } }
    }

    public class Site : EmbeddedDataOwner
    {
        public string id;
        public string name;
        public string ascName;
        /// <summary>
        /// Created with the site, so its default database servers can be set without first creating
        /// the preferences object.
        /// </summary>
        public SitePreferences preferences = new SitePreferences();
        public DomainProperties properties;
        public Certificates certificates;
        public Phosting phosting;
        public Forwarding shostingObject;
        public List<DomainAlias> alias = new List<DomainAlias>();
        public Databases databases;
        public Mailsystem mailsystem;
        public IEmbeddedElement<IisApplicationPool> iisAppPool;
        public Performance performance;
        public HotlinkProtection hotlinkProtection;
    }

    /// <summary>
    /// A subscription: a domain with hosting of its own and the sites on it.
    /// </summary>
    public class Domain : Site, IPmmExtensionPackageOwner
    {
        public string uuid;
        public List<NameValueElement> limit;
        public List<NameValueElement> permission;
        public string overuse;
        public Subscription subscription;
        /// <summary>
        /// Sites under this subscription; being a Site itself, the domain also carries its own
        /// phosting, mail and database fields.
        /// </summary>
        public List<Site> site = new List<Site>();
        public EmbeddedXml<string> extensionPackage;

        /// <summary>
        /// Site has no uuid, so a plain Site cannot receive an extension package; only a Domain
        /// can.
        /// </summary>
        public string ExtensionFilterUuid { get { return uuid; } }
        public EmbeddedXml<string> ExtensionPackage { set { extensionPackage = value; } }
    }

    public class SitePreferences
    {
        public DbServers defualtDbServers;
    }

    public class DomainProperties
    {
        public DomainParamters domParams;
    }

    public class DomainParamters
    {
        public List<NameValueElement> param;
    }

    public class Certificates
    {
        public List<Certificate> certificate = new List<Certificate>();
    }

    public class Certificate
    {
        public string id;
        public string name;
        public string privateKey;
    }

    public class Phosting : IContentOwner
    {
        public PhostingPreferences preferences = new PhostingPreferences();
        public CBoolean errdocs;
        public string certificate;
        public Scripting scripting = new Scripting();
        /// <summary>
        /// This list starts null, unlike content, so the first code that adds a web user must
        /// create it.
        /// </summary>
        public List<WebUser> webuser;
        public List<SappInstalled> sapp;
        public List<Cid> content = new List<Cid>();

        public List<Cid> Content { get { return content; } }
    }

    public class PhostingPreferences
    {
        public EmbeddedXml<string> virtualDirs;
    }

    public class Scripting
    {
        public CBoolean php;
        public string php_handler_id;
        public PhpHandlerTypeEntity php_handler_type;
        public string php_version;
    }

    public class WebUser
    {
        public string name;
        public Scripting scripting = new Scripting();
        public string security;
    }

    public class DomainAlias
    {
        public string name;
        public CBoolean seoRedirect;
    }

    /// <summary>
    /// file holds the zip name given by FileNameStructureCreator when content is packed, and source
    /// holds a directory path when it is only registered for the caller to transfer; the field not
    /// set stays null. With a Phosting owner, prefix "docs" and the namer's counter at 2, the name
    /// is phosting_docs_3.zip.
    /// </summary>
    public class Cid
    {
        public CidType type;
        public string file;
        public string source;
    }

    public class SappInstalled
    {
        public ApsRegistryId apsRegistryId;
    }

    public class ApsRegistryId : Entity<string>
    {
        public ApsRegistryId(string value) : base(value)
        {
        }
    }

    public class Mailsystem
    {
        public List<MailUser> mailuser;
    }

    public class MailUser
    {
        public string id;
        public string name;
        /// <summary>
        /// Created empty with each mail user, so APS service entries can be added directly.
        /// </summary>
        public ApsServices apsServices = new ApsServices();
        public List<MailAutoresponder> autoresponder;
    }

    public class ApsServices
    {
        public List<ApsService> apsService = new List<ApsService>();
    }

    public class ApsService
    {
        public ApsRegistryId resourceregistryId;
        public ApsRegistryId applicationRegistryId;
    }

    public class MailAutoresponder
    {
        public string name;
        public List<MailAutoresponderLimit> autoresponderLimit;
    }

    public class MailAutoresponderLimit
    {
        public string value;
        public MailAutoresponderLimitNameEntity name;

        /// <summary>
        /// Only value is set here; name stays null until it is assigned separately.
        /// </summary>
        public MailAutoresponderLimit(string value)
        {
            this.value = value;
        }
    }

    public enum DatabaseType { mysql, mssql }

    public class DatabaseTypeEntity : Entity<DatabaseType>
    {
        public DatabaseTypeEntity(DatabaseType value) : base(value)
        {
        }
    }

    public class DbServer
    {
        public DatabaseTypeEntity type;
        public string host;
        public string port;
    }

    public class DbServers
    {
        public List<DbServer> dbServer;
    }

    public class DbUser
    {
        public string login;
        public DbServer dbServer;
    }

    public class DbUsers
    {
        public List<DbUser> dbuser;
    }

    public class Database
    {
        public string name;
        public DbServer dbServer;
        public List<DbUser> dbuser = new List<DbUser>();
    }

    public class Databases
    {
        public List<Database> database = new List<Database>();
        public DbUsers dbusers;
    }

    public enum TemplateType { server, reseller }

    public class Template
    {
        public string name;
        public TemplateType type;
        public List<TemplateItem> item;
        public DbServers defualtDbServers;
    }

    public class TemplateItem
    {
        public string value;
        public TemplateItemNameEntity name;

        /// <summary>
        /// As with autoresponder limits, the constructor leaves name null.
        /// </summary>
        public TemplateItem(string value)
        {
            this.value = value;
        }
    }

    public class Subscription
    {
        public SubscriptionProperties properties;
    }

    public class SubscriptionProperties
    {
        public List<NameValueElement> property;
    }

    public class Performance
    {
        public string maxConnections;
        public string trafficBandwidth;
    }

    public class HotlinkProtection
    {
        public CBoolean enabled;
        public string extensions;
        /// <summary>
        /// Starts empty, so friend entries can be appended without a null check.
        /// </summary>
        public List<string> friend = new List<string>();
    }
}
