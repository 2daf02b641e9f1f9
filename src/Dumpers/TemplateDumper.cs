/*
 * Extends the base plan dumper with two additions. After the base class fills template references,
 * server plans also get their default database servers, fetched without credentials. Failures in
 * that lookup go to DumpEnv.onError and do not stop the template dump. When the data carries a PHP
 * handler type, that key and the raw php_version and fcgi_version keys are consumed. Items are
 * then built from the handler's registered attributes instead. Without a handler type, the base
 * PHP handling is kept.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using psadumpagent;
using psadumpagent.Dumpers;
using psadumpschema;
using psa104dumpagent.Dumpers;
using psadumpagent.SQL;
using psa9dumpagent.PSADBDataParser;
using psa9dumpagent;
using psadumpagent.SQL.DataParser;
using Types = psadumpschema.Types;

namespace psa111dumpagent.Dumpers
{
    public class TemplateDumper : psa104dumpagent.Dumpers.TemplateDumper
    {
        public TemplateDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        protected override void fillObjectsByReferencesFromTemplate(Template template, Dictionary<string, string> templateItemsData)
        {
            base.fillObjectsByReferencesFromTemplate(template, templateItemsData);

            try
            {
                // Only server-type plans carry default DB servers; other plan types skip the
                // lookup.
                if (template.type == TemplateType.server)
                {
                    template.defualtDbServers = new DefaultDbServersDumper(DumpAgent).getDefaultsWithoutCredentials(templateItemsData);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Unable to backup default DB servers for plan {0}", template.name), ex);
            }
        }

        protected override void addPhpHandlerSettings(TemplateType type, List<TemplateItem> templateItems, Dictionary<string, string> templateItemsData)
        {
            string handlerType = null;
            if (templateItemsData.ContainsKey(Types.TemplateItemName.handler_type.ToString()))
            {
                handlerType = templateItemsData[Types.TemplateItemName.handler_type.ToString()];
                // The key is consumed, so the caller's dictionary no longer holds handler_type
                // after this method.
                templateItemsData.Remove(Types.TemplateItemName.handler_type.ToString());
            }

            // A missing or empty handler type falls back to the base handling. The base still sees
            // php_version and fcgi_version, because they are only removed below.
            if (string.IsNullOrEmpty(handlerType))
            {
                base.addPhpHandlerSettings(type, templateItems, templateItemsData);
                return;
            }

            templateItemsData.Remove(Types.TemplateItemName.php_version.ToString());
            templateItemsData.Remove(Types.TemplateItemName.fcgi_version.ToString());

            var templateItem = new TemplateItem(handlerType);
            templateItem.name = new Types.TemplateItemNameEntity(Types.TemplateItemName.handler_type);
            templateItems.Add(templateItem);

            // The lookup maps handler id to its attributes. For a known id, "type" becomes a
            // php_version item and "version" becomes an fcgi_version item. An unknown id leaves
            // only the handler_type item.
            var handlersData = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(DumpEnv);
            if (handlersData != null && handlersData.ContainsKey(handlerType))
            {
                var handlerData = handlersData[handlerType];
                if (handlerData.ContainsKey("type"))
                {
                    templateItem = new TemplateItem(handlerData["type"]);
                    templateItem.name = new Types.TemplateItemNameEntity(Types.TemplateItemName.php_version);
                    templateItems.Add(templateItem);
                }
                if (handlerData.ContainsKey("version"))
                {
                    templateItem = new TemplateItem(handlerData["version"]);
                    templateItem.name = new Types.TemplateItemNameEntity(Types.TemplateItemName.fcgi_version);
                    templateItems.Add(templateItem);
                }
            }
        }
    }
}
