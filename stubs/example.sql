-- Stand-in example panel: a reseller with a client, the client's subscription with a site, a plan.
INSERT INTO misc VALUES ('server_guid', 'srv-0001'), ('admin_email', 'admin@example.test');
INSERT INTO ServiceNodes VALUES (1, 'local');
INSERT INTO ServiceNodeConfiguration VALUES (1, 'mailServer', 'maxMessageSize', '10240'),
  (1, 'webServer', 'sniDisabled', 'false'), (1, 'ftpServer', 'ftpOverSsl', 'allowed');
INSERT INTO IisAppPoolsPolicy VALUES (1, 'shared');
INSERT INTO clients VALUES (1, 'admin', 'admin', NULL, 'adm-0001'), (2, 'reseller', 'reseller1', 1, 'res-0001'),
  (3, 'client', 'client1', 2, 'cl-0001');
INSERT INTO cl_param VALUES (2, 'theme_skin', 'blue');
INSERT INTO domains (id, name, cl_id, webspace_id, htype, guid, limits_id, permissions_id) VALUES
  (10, 'example.test', 3, 0, 'vrt_hst', 'dom-0001', 1, 1), (11, 'blog.example.test', 3, 10, 'vrt_hst', NULL, NULL, NULL);
INSERT INTO dom_param VALUES (10, 'stat_ttl', '12');
INSERT INTO hosting (dom_id, www_root, errdocs, php, php_handler_id, max_connection, traffic_bandwidth) VALUES
  (10, 'stubs/vhosts/example.test/httpdocs', 'true', 'true', 'fastcgi-5.6', '100', '200'),
  (11, 'stubs/vhosts/example.test/blog', 'false', 'true', 'fastcgi-5.6', NULL, NULL);
INSERT INTO web_users VALUES (10, 'webdev', 'true');
INSERT INTO PhpHandlers VALUES ('fastcgi-5.6', 'fastcgi', '5.6');
INSERT INTO domain_aliases VALUES (10, 'example.org', 'true');
INSERT INTO Subscriptions VALUES (1, 10, 'domain'), (2, 2, 'client');
INSERT INTO SubscriptionProperties VALUES (1, 'limitsId', '1'), (1, 'permissionsId', '1'),
  (1, 'default_server_mysql', '1'), (1, 'overuse', 'block');
INSERT INTO Limits VALUES (1, 'max_site', '5');
INSERT INTO Permissions VALUES (1, 'manage_dns', 'true');
INSERT INTO DatabaseServers VALUES (1, 'mysql', 'localhost', 3306);
INSERT INTO data_bases VALUES (1, 'exampledb', 10, 1);
INSERT INTO accounts VALUES (1);
INSERT INTO db_users VALUES ('dbuser', 1, 1, 1, 10), ('spare', 1, 0, 1, 10);
INSERT INTO mail VALUES (1, 10, 'info');
INSERT INTO mail_resp VALUES (1, 'vacation', '3');
INSERT INTO hotlink_prot VALUES (10, 'jpg png', 'true');
INSERT INTO hotlink_friends VALUES (10, 'example.org');
INSERT INTO Templates VALUES (1, 'Default', 'server');
INSERT INTO TmplData VALUES (1, 'handler_type', 'fastcgi-5.6'), (1, 'default_server_mysql', '1');
INSERT INTO SiteApps VALUES (10, '<sapp-installed><aps-registry-id>app-1</aps-registry-id><mail-users><mail-user><id>1</id><aps-registry-id>res-1</aps-registry-id></mail-user></mail-users></sapp-installed>');
