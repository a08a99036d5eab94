using System.IO;
using System.Text;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// A StringWriter that reports a caller-chosen encoding, for example when serializing an object to XML.
    /// Defaults to UTF-8.
    /// </summary>
    public sealed class CustomStringWriter : StringWriter
    {
        private readonly Encoding stringWriterEncoding;

        public CustomStringWriter() : this(Encoding.UTF8)
        {
        }

        public CustomStringWriter(Encoding encoding)
        {
            stringWriterEncoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return stringWriterEncoding; }
        }
    }
}
