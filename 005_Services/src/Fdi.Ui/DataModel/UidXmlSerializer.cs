using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.DataModel
{
    /// <summary>
    /// Reads and writes UID documents; on reading, validates them against the UID schema when asked to.
    /// </summary>
    internal static class UidXmlSerializer
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(UidLayoutInformation));

        /// <summary>
        /// Serializes a UID document.
        /// </summary>
        /// <param name="layoutInformation">The UID document.</param>
        /// <returns>The UID xml.</returns>
        internal static string Serialize(UidLayoutInformation layoutInformation)
        {
            using (var writer = new StringWriter())
            {
                _serializer.Serialize(writer, layoutInformation);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Deserializes a UID document.
        /// </summary>
        /// <param name="uidXml">The UID xml.</param>
        /// <param name="validate">Whether the xml is validated against the UID schema.</param>
        /// <param name="trace">Receives the reason of a failure.</param>
        /// <returns>The UID document, or null if the xml is not a valid UID document.</returns>
        internal static UidLayoutInformation Deserialize(string uidXml, bool validate, ITrace trace)
        {
            var settings = new XmlReaderSettings();
            if (validate)
            {
                settings.Schemas = UiEngine.UidSchemaSet;
                settings.ValidationType = ValidationType.Schema;
            }

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(uidXml), settings))
                {
                    return (UidLayoutInformation)_serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException e)
            {
                trace?.TraceEvent(TraceEventTypes.Error, string.Empty, "Invalid UID received: " + (e.InnerException ?? e).Message);
                return null;
            }
        }
    }
}

namespace Fdi.Ui.DataModel
{
    /// <summary>
    /// A new value of a data item (DataItem.DataUpdated).
    /// </summary>
    internal sealed class DataUpdateEventArgs : EventArgs
    {
        internal DataUpdateEventArgs(string nodePath, uFDI.Infrastructure.DeviceAccess.DataValue value, StatusCode statusCode)
        {
            NodePath = nodePath;
            Value = value;
            StatusCode = statusCode;
        }

        internal string NodePath { get; }
        internal uFDI.Infrastructure.DeviceAccess.DataValue Value { get; }
        internal StatusCode StatusCode { get; }
    }
}
