/*
 * Backs up extension data for a server, client or domain. It runs the panel API CLI "extension"
 * command with --backup and an XML filter, then stores the returned XML on the owner. The filter
 * names the owner by its ExtensionFilterUuid, asks for configuration-only or full content, and
 * narrows services by dump mode. Before the XML is stored, log messages are copied into the dump
 * log by severity and all log and instructions elements are removed. Any failure is reported
 * through DumpEnv.onError, and ExtensionPackage is then not set by this call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using psa100dump;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using System.IO;
using System.Xml;
using psa100dumpagent;
using psa104dumpagent;
using psa102dumpagent;
using psa9dumpagent;
using psa9dumpagent.Dumpers;

namespace psa111dumpagent.Dumpers
{
	internal class ExtensionPackageDumper : psa9dumpagent.Dumpers.HotlinkProtectionDumper
	{

		public ExtensionPackageDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
		{
		}

		public void DumpExtensionPackage(IPmmExtensionPackageOwner packageOwner)
		{
			try
			{
				// --backup is a flag without a value, hence null; the filter is passed as an XML
				// string.
				var parameters = new Dictionary<string, string> { { "--backup", null }, { "-filter", createFilterForExtensionPackage(packageOwner) } };
				string package = DumpEnv.execApiCli("extension", parameters).OutputString;
				// Empty or whitespace output means there is nothing to back up, and the owner's
				// package is left as it was.
				if (string.IsNullOrWhiteSpace(package))
					return;
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(package);
				extractLogsFromExtensionPackage(xmlDoc);
				extractInstructionsFromExtensionPackage(xmlDoc);
				packageOwner.ExtensionPackage = new EmbeddedXml<string>(xmlDoc.DocumentElement.OuterXml);
			}
			catch (Exception ex)
			{
				DumpEnv.onError("Unable to dump extension package", ex);
			}
		}

		private static void extractInstructionsFromExtensionPackage(XmlDocument xmlDoc)
		{
			// Instructions are removed at the object, service and resource levels.
			foreach (XmlElement element in xmlDoc.DocumentElement.SelectNodes("object/instructions|object/service/instructions|object/service/resource/instructions"))
			{
				element.ParentNode.RemoveChild(element);
			}
		}

		private void extractLogsFromExtensionPackage(XmlDocument xmlDoc)
		{
			foreach (XmlElement logRecord in xmlDoc.DocumentElement.SelectNodes("log|object/log|object/service/log|object/service/resource/log"))
			{
				foreach (XmlElement message in logRecord.SelectNodes("message"))
				{
					// Each message needs code, text and severity children. If one is missing,
					// SelectSingleNode returns null, and the resulting exception ends the whole
					// package dump through the catch in DumpExtensionPackage.
					string messageString = string.Format("{0}:{1}", message.SelectSingleNode("code").InnerText, message.SelectSingleNode("text").InnerText);
					// Severities other than info, warning and error are not logged, but the log
					// element is still removed below.
					switch (message.SelectSingleNode("severity").InnerText)
					{
						case "info":
							DumpEnv.addDebug(messageString);
							break;
						case "warning":
							DumpEnv.addWarning(messageString);
							break;
						case "error":
							DumpEnv.addError(messageString);
							break;
					}
				}

				logRecord.ParentNode.RemoveChild(logRecord);
			}
		}

		/// <summary>
		/// With ConfigurationOnly set and mail-only mode, the filter has the shape
		/// filter/settings/type = "configuration" plus
		/// filter/objects/object[uuid]/services[filter-policy="include"]/service[name="mail"].
		/// </summary>
		string createFilterForExtensionPackage(IPmmExtensionPackageOwner packageOwner)
		{
			XmlDocument xmlDoc = new XmlDocument();

			XmlElement filterRootNode = (XmlElement)xmlDoc.AppendChild(xmlDoc.CreateElement("filter"));

			XmlElement settingsNode = (XmlElement)filterRootNode.AppendChild(xmlDoc.CreateElement("settings"));

			XmlElement typeNode = (XmlElement)settingsNode.AppendChild(xmlDoc.CreateElement("type"));
			if (DumpEnv.Params.ConfigurationOnly)
			{
				typeNode.InnerText = "configuration";
			}
			else 
				typeNode.InnerText = "full";

			XmlElement objectsNode = (XmlElement)filterRootNode.AppendChild(xmlDoc.CreateElement("objects"));
			XmlElement objectNode = (XmlElement)objectsNode.AppendChild(xmlDoc.CreateElement("object"));
			objectNode.SetAttribute("uuid", packageOwner.ExtensionFilterUuid);
			objectNode.AppendChild(createServicesNode(xmlDoc));

			StringBuilder sb = new StringBuilder();
			using (StringWriter sw = new StringWriter(sb))
			{
				xmlDoc.Save(sw);
				DumpEnv.addDebug("Extension filter:" + sb.ToString());
				return sb.ToString();
			}
		}

		private XmlElement createServicesNode(XmlDocument xmlDoc)
		{
			XmlElement servicesNode = xmlDoc.CreateElement("services");

			// Full mode includes every service. Any other mode uses an include list, which stays
			// empty for modes other than mail-only and hosting-only.
			if (DumpEnv.Params.m_dumpConfigurationMode == DumpConfigurationMode.DumpFull)
			{
				servicesNode.SetAttribute("filter-policy", "all");
			}
			else
			{
				servicesNode.SetAttribute("filter-policy", "include");
				switch (DumpEnv.Params.m_dumpConfigurationMode)
				{
					case DumpConfigurationMode.DumpMailConfigurationOnly:
						servicesNode.AppendChild(createServiceNode(xmlDoc, "mail"));
						break;
					case DumpConfigurationMode.DumpHostingConfigurationOnly:
						servicesNode.AppendChild(createServiceNode(xmlDoc, "hosting"));
						break;
				}
			}

			return servicesNode;
		}

		private static XmlElement createServiceNode(XmlDocument xmlDoc, string serviceName)
		{
			XmlElement serviceNode = xmlDoc.CreateElement("service");
			serviceNode.SetAttribute("name", serviceName);
			return serviceNode;
		}

	}
}
