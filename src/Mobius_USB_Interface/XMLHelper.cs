using System.Text;
using System.Xml;

namespace Mobius_USB_Interface
{
    /// <summary>
    /// Writers for the calibration XML files. Numbers are written with XmlConvert, which is
    /// culture-invariant and is what XmlReader.ReadElementContentAsInt/Float reads back.
    /// </summary>
    public static class XMLHelper
    {
        /// <summary>
        /// Creates (or overwrites) the file and returns an indented writer on it. The caller
        /// writes the document and closes the writer.
        /// </summary>
        public static XmlTextWriter CreateXMLFile(string strFileName)
        {
            XmlTextWriter writer = new XmlTextWriter(strFileName, Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.Indentation = 4;
            return (writer);
        }

        public static void WriteXMLElementInt(string strName, int value, XmlTextWriter writer)
        {
            writer.WriteElementString(strName, XmlConvert.ToString(value));
        }

        public static void WriteXMLElementFloat(string strName, float value, XmlTextWriter writer)
        {
            writer.WriteElementString(strName, XmlConvert.ToString(value));
        }

        public static void WriteXMLElementDouble(string strName, double value, XmlTextWriter writer)
        {
            writer.WriteElementString(strName, XmlConvert.ToString(value));
        }

        public static void WriteXMLElementString(string strName, string value, XmlTextWriter writer)
        {
            writer.WriteElementString(strName, value);
        }

        /// <summary>
        /// Writes the time stamp as one element holding an element per field.
        /// </summary>
        public static void WriteTimeStampStruct(string strName, TIME_STAMP_STRUCT timeStamp, XmlTextWriter writer)
        {
            writer.WriteStartElement(strName);
            writer.WriteElementString("Year", XmlConvert.ToString(timeStamp.Year));
            writer.WriteElementString("Month", XmlConvert.ToString(timeStamp.Month));
            writer.WriteElementString("Date", XmlConvert.ToString(timeStamp.Date));
            writer.WriteElementString("Hour", XmlConvert.ToString(timeStamp.Hour));
            writer.WriteElementString("Minute", XmlConvert.ToString(timeStamp.Minute));
            writer.WriteElementString("Second", XmlConvert.ToString(timeStamp.Second));
            writer.WriteEndElement();
        }
    }
}
