-- Stand-in for the panel database: its tables with only the columns that the dump agent reads.
CREATE TABLE misc (param VARCHAR(255) PRIMARY KEY, val TEXT);
CREATE TABLE ServiceNodes (id INT PRIMARY KEY, ipAddress VARCHAR(255));
CREATE TABLE MailServerProperties (serviceNodeId INT, name VARCHAR(255), value TEXT);
CREATE TABLE ServiceNodeConfiguration (serviceNodeId INT, section VARCHAR(255), name VARCHAR(255), value TEXT);
CREATE TABLE IisAppPoolsPolicy (serviceNodeId INT, mode VARCHAR(255));
CREATE TABLE clients (id INT PRIMARY KEY, type VARCHAR(32), login VARCHAR(255), parent_id INT, guid VARCHAR(64));
CREATE TABLE cl_param (cl_id INT, param VARCHAR(255), val TEXT);
CREATE TABLE sharedssldomains (clientId INT, domainId INT);
CREATE TABLE domains (id INT PRIMARY KEY, name VARCHAR(255), cl_id INT, webspace_id INT NOT NULL DEFAULT 0,
  htype VARCHAR(32) NOT NULL DEFAULT 'none', guid VARCHAR(64), limits_id INT, permissions_id INT, cert_rep_id INT);
CREATE TABLE dom_param (dom_id INT, param VARCHAR(255), val TEXT);
CREATE TABLE hosting (dom_id INT PRIMARY KEY, www_root TEXT, errdocs VARCHAR(8) NOT NULL DEFAULT 'false',
  php VARCHAR(8) NOT NULL DEFAULT 'false', php_handler_id VARCHAR(255), certificate_id INT NOT NULL DEFAULT 0,
  max_connection VARCHAR(32), traffic_bandwidth VARCHAR(32));
CREATE TABLE web_users (dom_id INT, login VARCHAR(255), php VARCHAR(8) NOT NULL DEFAULT 'false');
CREATE TABLE forwarding (dom_id INT, redirect TEXT, http_code INT);
CREATE TABLE domain_aliases (dom_id INT, name VARCHAR(255), seoRedirect VARCHAR(8));
CREATE TABLE certificates (id INT PRIMARY KEY, name VARCHAR(255), pvt_key TEXT);
CREATE TABLE Repository (rep_id INT, component_id INT);
CREATE TABLE DatabaseServers (id INT PRIMARY KEY, type VARCHAR(32), host VARCHAR(255), port INT);
CREATE TABLE data_bases (id INT PRIMARY KEY, name VARCHAR(255), dom_id INT, db_server_id INT);
CREATE TABLE accounts (id INT PRIMARY KEY);
CREATE TABLE db_users (login VARCHAR(255), account_id INT, db_id INT NOT NULL DEFAULT 0, db_server_id INT, dom_id INT);
CREATE TABLE Limits (id INT, limit_name VARCHAR(255), value VARCHAR(255));
CREATE TABLE Permissions (id INT, permission VARCHAR(255), value VARCHAR(255));
CREATE TABLE Subscriptions (id INT PRIMARY KEY, object_id INT, object_type VARCHAR(32));
CREATE TABLE SubscriptionProperties (subscription_id INT, name VARCHAR(255), value TEXT);
CREATE TABLE mail (id INT PRIMARY KEY, dom_id INT, mail_name VARCHAR(255));
CREATE TABLE mail_resp (mn_id INT, resp_name VARCHAR(255), ans_freq VARCHAR(32));
CREATE TABLE hotlink_prot (dom_id INT, extensions TEXT, enabled VARCHAR(8));
CREATE TABLE hotlink_friends (dom_id INT, friend_dom VARCHAR(255));
CREATE TABLE Templates (id INT PRIMARY KEY, name VARCHAR(255), type VARCHAR(32));
CREATE TABLE TmplData (tmpl_id INT, element VARCHAR(255), value TEXT);
CREATE TABLE PhpHandlers (id VARCHAR(255) PRIMARY KEY, type VARCHAR(255), version VARCHAR(255));
CREATE TABLE SiteApps (dom_id INT, instance TEXT);
