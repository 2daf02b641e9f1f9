using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace psadumpschema.Types
{
    /// <summary>
    /// A text value that wraps another value; written as the text of that value.
    /// </summary>
    public class Entity<T>
    {
        public Entity(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Boolean of the dump: "true", "1" and "on" are true; null or empty gives the default.
    /// </summary>
    public class CBoolean : Entity<bool>
    {
        public CBoolean(string value, bool defaultValue)
            : base(string.IsNullOrEmpty(value) ? defaultValue : Array.IndexOf(new[] { "true", "1", "on" }, value.ToLowerInvariant()) >= 0)
        {
        }

        public CBoolean(string value) : this(value, false)
        {
        }

        public CBoolean(bool value) : base(value)
        {
        }

        public static explicit operator CBoolean(bool value)
        {
            return new CBoolean(value);
        }

        public override string ToString()
        {
            return XmlConvert.ToString(Value);
        }
    }

    public class NameValueElement
    {
        public string name;
        public string value;

        public NameValueElement(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// An element that is either the object itself or its XML as given by the panel.
    /// </summary>
    public interface IEmbeddedElement<T>
    {
    }

    public class EmbeddedXml<T> : IEmbeddedElement<T>
    {
        public string xml;

        public EmbeddedXml(string xml)
        {
            this.xml = xml;
        }
    }

    public class IisApplicationPool : IEmbeddedElement<IisApplicationPool>
    {
        public bool? turnedOn;
        public int? cpuUsage;
    }

    public class Forwarding
    {
        public string redirect;
        public string httpcode;
    }

    public enum CidType { CID_TYPE_string, errorpages, userData, skin, statistics, logs, system }

    public class PhpHandlerTypeEntity : Entity<string>
    {
        public PhpHandlerTypeEntity(string value) : base(value)
        {
        }
    }

    public enum TemplateItemName { handler_type, php_version, fcgi_version }

    public class TemplateItemNameEntity : Entity<TemplateItemName>
    {
        public TemplateItemNameEntity(TemplateItemName value) : base(value)
        {
        }
    }

    public enum OnOffStatusType { ON, OFF }

    public class OnOffStatusTypeEntity : Entity<OnOffStatusType>
    {
        public OnOffStatusTypeEntity(OnOffStatusType value) : base(value)
        {
        }
    }

    public enum MailAutoresponderLimitName { MessageInterval }

    public class MailAutoresponderLimitNameEntity : Entity<MailAutoresponderLimitName>
    {
        public MailAutoresponderLimitNameEntity(MailAutoresponderLimitName value) : base(value)
        {
        }
    }

    /// <summary>
    /// Writes an element of the dump: each non-null public field as an element of its name, lists as
    /// repeated elements, EmbeddedXml as the XML it holds, and objects without fields as their text.
    /// </summary>
    public static class DumpWriter
    {
        public static void WriteElement(XmlWriter writer, string name, object value)
        {
            if (value == null)
                return;
            if (value is IList list)
            {
                foreach (object item in list)
                    WriteElement(writer, name, item);
                return;
            }

            Type type = value.GetType();
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(field => field.DeclaringType == type).ToArray();
            writer.WriteStartElement(name);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EmbeddedXml<>))
                writer.WriteRaw((string)fields[0].GetValue(value));
            else if (fields.Length == 0 || type.IsEnum)
                writer.WriteString(value is bool b ? XmlConvert.ToString(b) : Convert.ToString(value, CultureInfo.InvariantCulture));
            else
                foreach (FieldInfo field in fields)
                    WriteElement(writer, field.Name, field.GetValue(value));
            writer.WriteEndElement();
        }
    }
}
