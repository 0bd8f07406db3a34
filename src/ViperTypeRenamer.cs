/*
 * Maps type names to display names for the type strings written onto sockets. An instance either
 * has no mappings or reads them from an XML file whose root is "renamings", each child holding
 * "type_name" and "type_display_name" elements. Rename returns the mapped name, or its input
 * unchanged when no mapping exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;


namespace ViperEngine
{
    public class ViperTypeRenamer
    {
        private ViperTypeRenamer()
        {
        }

        private ViperTypeRenamer(string typeRenamingFile)
        {
            if (!File.Exists(typeRenamingFile))
            {
                throw new Exception("File did not exist.");
            }

            var root = System.Xml.Linq.XElement.Load(typeRenamingFile);
            if (root.Name != "renamings")
            {
                throw new Exception("Unable to find 'renamings' parent tag in XML.");
            }

            // Children lacking either element, or with an empty type name, are skipped; a repeated
            // type name keeps the last display name read.
            var rTypes = root.Elements();
            foreach (var rType in rTypes)
            {
                var typeName = rType.Element("type_name");
                var typeDisplayName = rType.Element("type_display_name");
                if (typeName == null || typeDisplayName == null || typeName.Value == "")
                {
                    continue;
                }

                NewNameMappings[typeName.Value] = typeDisplayName.Value;
            }
        }

        public Dictionary<string, string> NewNameMappings = new Dictionary<string, string>();

        public string Rename(string str)
        {
            return this.NewNameMappings.ContainsKey(str) ? this.NewNameMappings[str] : str;
        }

        public static ViperTypeRenamer NoRenaming()
        {
            return new ViperTypeRenamer();
        }

        public static ViperTypeRenamer FromFile(string typeRenamingFile)
        {
            try
            {
                return new ViperTypeRenamer(typeRenamingFile);
            }
            catch (Exception e)
            {
                // Load failures, such as a missing file or a wrong root tag, are reported through
                // NUnit's Assert.Fail with the file path and exception message.
                Assert.Fail("Error: ViperTypeRenamer, failed to laod file: " + typeRenamingFile + "\nException: " +
                            e.Message);
            }

            return NoRenaming();
        }
    }
}
