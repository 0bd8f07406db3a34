/*
 * Loads a graph's XML from a file, or wraps an already parsed element, and fills in missing
 * metadata defaults. In the meta_info element, a missing identifier is set to the file name
 * without its extension. A missing displayName then copies the identifier's value. The defaults
 * are added to the held element itself, so anyone reading xElement sees them. If meta_info is
 * absent, nothing is added.
 */
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace ViperEngine
{
    public class GraphXML 
    {
        public XElement xElement;
        public string fileName;
        /// <summary>
        /// Loads the file at the given path and also uses that path as the source name.
        /// </summary>
        public GraphXML(string fname) : this(XElement.Load(fname), fname)
        {

        }
        public GraphXML(XElement xml, string source)
        {
            fileName = source;
            xElement = xml;
            // Inject identifier and display name
            InjectIdentifierAndDisplayName(xElement, Path.GetFileNameWithoutExtension(fileName));
        }
        private void InjectIdentifierAndDisplayName(XElement rootElement, string defaultIdentifier)
        {
            var metaInfoXML = rootElement.Element("meta_info");

            if (metaInfoXML == null)
                return;

            // Get existing identifier or create one from filename
            var identifierXML = metaInfoXML.Element("identifier");
            if (identifierXML == null)
            {
                identifierXML = new XElement("identifier", defaultIdentifier);
                metaInfoXML.Add(identifierXML);
            }

            // Get existing display name, or create from identifier XML
            var displayNameXML = metaInfoXML.Element("displayName");
            if (displayNameXML == null)
            {
                // Because this reads identifierXML after the step above, a defaulted identifier
                // also becomes the display name; for example, "a/Blur.xml" gives both as "Blur".
                displayNameXML = new XElement("displayName", identifierXML.Value);
                metaInfoXML.Add(displayNameXML);
            }
        }
    }
}
