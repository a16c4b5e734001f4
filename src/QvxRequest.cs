/*
 * Reads a generic command and its string parameters from an XML document, and writes a reply's
 * output values back as XML.
 */
using System.Collections.Generic;
using System.Xml;

namespace IxroRa.Qvx.QvxLibrary
{
    /// <summary>
    /// A generic command read from its XML form:
    /// &lt;QvxRequest&gt;&lt;Command/&gt;&lt;Parameters&gt;&lt;String/&gt;...&lt;/Parameters&gt;&lt;/QvxRequest&gt;
    /// </summary>
    public class QvxRequest
    {
        public QvxRequest(XmlDocument document)
        {
            var root = document.DocumentElement;

            // Paths are relative to the root element, whose name is not checked; a missing Command
            // element leaves Command null.
            Command = root.SelectSingleNode("Command")?.InnerText;

            // Parameters keep document order, so Parameters[0] is the first String element.
            foreach (XmlNode parameter in root.SelectNodes("Parameters/String"))
            {
                Parameters.Add(parameter.InnerText);
            }
        }

        public string Command { get; set; }

        public List<string> Parameters { get; } = new List<string>();
    }

    /// <summary>
    /// The reply to a generic command, written in XML as
    /// &lt;QvxReply&gt;&lt;OutputValues&gt;&lt;String/&gt;...&lt;/OutputValues&gt;&lt;/QvxReply&gt;
    /// </summary>
    public class QvxReply
    {
        public List<string> OutputValues { get; } = new List<string>();

        public void GenerateXML(XmlWriter writer)
        {
            writer.WriteStartElement("QvxReply");
            writer.WriteStartElement("OutputValues");

            foreach (var outputValue in OutputValues)
            {
                // WriteElementString escapes the text, so values holding < or & come out escaped.
                writer.WriteElementString("String", outputValue);
            }

            writer.WriteEndElement();
            writer.WriteEndElement();
        }
    }
}
