using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using System.Collections.Generic;
using System.Xml.Linq;
using ViperEngine.Util;

namespace ViperEngine.Tests
{
    [TestFixture]
    public class CompoundMetaInfoTests
    { 
        #region Fields

        #region MetaInfoElement
        /// <summary>
        /// Names of meta_info's child elements and the version attribute, matched exactly with no
        /// XML namespace.
        /// </summary>
        private const string MetaInfoName = "meta_info";
        private const string GraphVersionName = "graph_version";
        private const string GraphVersionNumberName = "number";
        private const string AuthorName = "author";
        private const string CompanyName = "company";
        private const string CopyrightName = "copyright";
        private const string UrlName = "url";
        #endregion

        #region Category sub-elements
        private const string IdentifierName = "identifier";
        private const string DisplayNameName = "displayName";
        private const string DescriptionName = "description";
        private const string CategoryName = "category";
        #endregion

        #region Deprecation
        private const string DeprecatedName = "deprecated";
        private const string DeprecatedMessageName = "deprecatedMessage";
        #endregion

        #region Meta Info content
        /// <summary>
        /// Used whenever a version attribute is missing or cannot be split into exactly three
        /// parts.
        /// </summary>
        private const string GraphVersionNumberContent = "1.0.0";
        /// <summary>
        /// Appears only in a console message and describes the rule checked in
        /// IsMetaInfoContentValid.
        /// </summary>
        private const string GraphVersionNumberAccepted = "#.#.0 (and at least 1.0.0)";
        /// <summary>
        /// Read once, at type initialization, from the company attribute of the test assembly
        /// itself. The expected company therefore follows the test build's metadata, not a literal.
        /// </summary>
        private static readonly string CompanyContent = GetAssemblyAttribute<System.Reflection.AssemblyCompanyAttribute>(a => a.Company);
        private static readonly string CopyrightContent = "Copyright © 2017 Autodesk, Inc. All rights reserved.";
        private const string AuthorContent = "Autodesk 3ds Max";
        private const string UrlContent = "http://www.autodesk.com";
        #endregion
        
        #region Common file name extensions
        /// <summary>
        /// Used with Directory.GetFiles, so only the top level of the compounds folder is searched.
        /// </summary>
        private const string CompoundFilesFilter = "*.maxcompound";
        #endregion

        #region Compound Constants
        /// <summary>
        /// Both prefixes are tested with StartsWith in the deprecation rule, so a category such as
        /// "Deprecated.Compounds.Math" also qualifies.
        /// </summary>
        private const string DeprecatedDisplayNamePrefix = "DEPRECATED ";
        private const string DeprecatedCategoryPrefix = "Deprecated.Compounds";
        #endregion

        #endregion


        #region Properties
        /// <summary>
        /// Resolved relative to the test assembly's folder, so it depends on the compounds being
        /// deployed there; both tests assert it exists first.
        /// </summary>
        public static string SysCompoundsDirectory => Path.Combine(ViperEngine.Util.ViperTestFramework.AssemblyDirectory, "MaxCreationGraph", "Compounds");
        #endregion

        #region Private static methods
        /// <summary>
        /// Looks up a single attribute of type T on the executing assembly and returns the string
        /// chosen by the selector.
        /// </summary>
        private static string GetAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
        {
            var attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            return value(attribute);
        }

        private static bool IsMetaInfoContentValid(string fileName)
        {
            if (!File.Exists(fileName)) { return false; }
            
            var doc = XDocument.Load(fileName);
            var rootElt = doc.Root;
            if (rootElt == null)
            {
                Console.WriteLine($"Root element is null");
                return false;
            }

            var metaInfoElt = rootElt.Element(MetaInfoName);
            if (metaInfoElt == null)
            {
                Console.WriteLine($"Metainfo element is null");
                return false;
            }

            #region Graph Version
            var graphVersionElt = metaInfoElt.Element(GraphVersionName);
            if (graphVersionElt != null)
            {
                var version = graphVersionElt.Attribute(GraphVersionNumberName);
                if (version == null)
                {
                    Console.WriteLine($"Graph version element is null");
                    return false;
                }

                var graphVersion = version.Value;
                // "1.2" yields two parts and is rejected. "1.2.0" yields three.
                var versionParts = graphVersion.Split('.');
                if (versionParts.Count() != 3)
                {
                    Console.WriteLine($"Graph version was invalid:{graphVersion}");
                    return false;
                }

                // Parts are compared as strings. "0.3.0" fails on the major part, "1.2.00" fails
                // because "00" is not "0", and "2.5.0" passes. The middle part is never inspected.
                if ((versionParts[0].Equals("0", StringComparison.Ordinal)) || !versionParts[2].Equals("0", StringComparison.Ordinal))
                {
                    Console.WriteLine($"An accepted graph version is {GraphVersionNumberAccepted}");
                    return false;
                }
            }
            else
            {
                Console.WriteLine($"Graph version element is null");
                return false;
            }
            #endregion

            #region Author
            var authorElt = metaInfoElt.Element(AuthorName);
            if (authorElt != null)
            {
                // Value joins all descendant text, and the comparison is ordinal. Differences in
                // case or surrounding whitespace fail.
                if (!authorElt.Value.Equals(AuthorContent, StringComparison.Ordinal))
                {
                    Console.WriteLine($"Author should be {AuthorContent}");
                    return false;
                }
            }
            else
            {
                Console.WriteLine($"Author element is null");
                return false;
            }
            #endregion

            #region Company
            var companyElt = metaInfoElt.Element(CompanyName);
            if (companyElt != null)
            {
                // Unlike the other checks, a missing or mismatched company fails without any
                // console message.
                if (!companyElt.Value.Equals(CompanyContent, StringComparison.Ordinal)) { return false; }
            }
            else { return false; }
            #endregion

            #region Copyright
            var copyrightElt = metaInfoElt.Element(CopyrightName);
            if (copyrightElt != null)
            {
                if (!copyrightElt.Value.Equals(CopyrightContent, StringComparison.Ordinal))
                {
                    Console.WriteLine($"Copyright should be {CopyrightContent}");
                    return false;
                }

            }
            else
            {
                Console.WriteLine($"Copyright element is null");
                return false;
            }
            #endregion

            #region Url
            var urlElt = metaInfoElt.Element(UrlName);
            if (urlElt != null)
            {
                if (!urlElt.Value.Equals(UrlContent, StringComparison.Ordinal))
                {
                    Console.WriteLine($"URL should be {UrlContent}");
                    return false;
                }
            }
            else
            {
                Console.WriteLine($"URL element is null");
                return false;
            }
            #endregion
            
            #region Category fields have content
            // All short-circuits, so only the first empty field in this list is reported.
            if (!(new[] { IdentifierName, DisplayNameName, CategoryName, DescriptionName }).All(elementName =>
            {
                // Whitespace-only text counts as content here.
                var hasValue = (ElementValueOrEmptyString(metaInfoElt, elementName) != string.Empty);
                if (!hasValue)
                {
                    Console.WriteLine($"{elementName} has no value.");
                }
                return hasValue;
            }))
            { return false; }
            #endregion
            
            #region Deprecation
            var displayName = ElementValueOrEmptyString(metaInfoElt, DisplayNameName);
            var isDeprecatedStr = ElementValueOrEmptyString(metaInfoElt, DeprecatedName);
            // A missing or empty deprecated element means not deprecated. Any other text goes to
            // Convert.ToBoolean, which accepts "true"/"false" in any case and throws on anything
            // else.
            var isDeprecated = !isDeprecatedStr.Equals(string.Empty) && Convert.ToBoolean(isDeprecatedStr);
            var deprecatedMessage = ElementValueOrEmptyString(metaInfoElt, DeprecatedMessageName);
            var category = ElementValueOrEmptyString(metaInfoElt, CategoryName);

            // The four deprecation signals must be all false or all true. A category under
            // Deprecated.Compounds with no deprecated flag sets one signal but not all, so the
            // file is invalid.
            var conditions = new[]
            {
                isDeprecated,
                !deprecatedMessage.Equals(string.Empty),
                category.StartsWith(DeprecatedCategoryPrefix),
                displayName.StartsWith(DeprecatedDisplayNamePrefix)
            };

            if (conditions.Any(b => b))
            {
                // If deprecation is set, make sure that the deprecation flag, message, category and display name prefix have been set correctly.
                if (!conditions.All(b => b))
                {
                    Console.WriteLine($"Compound deprecation information is missing or is inconsistent. If a compound is deprecated, (1) its deprecated flag must be set to True; (2) it must contain a deprecated message; (3) its category must be in Deprecated.Compounds; (4) its displayName must be prefixed with 'DEPRECATED '.");

                    return false;
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// A missing child or a self-closing one such as &lt;description/&gt; gives an empty
        /// string. An open/close pair with no text also gives an empty string, through Value.
        /// </summary>
        private static string ElementValueOrEmptyString(XElement parentElement, string childElementName)
        {
            var childElement = parentElement.Element(childElementName);
            return (childElement == null || childElement.IsEmpty) ? string.Empty : childElement.Value;
        }

        private static bool IsAttributeContentValid(string attrName, string refContent, XElement element)
        {
            var attribute = element.Attribute(attrName);
            if ((attribute != null) && attribute.Value.Equals(refContent, StringComparison.Ordinal)) { return true; }
            return false;
        }

        /// <summary>
        /// Adds the attribute with refContent when absent; otherwise it normalizes the existing
        /// value. Examples: "0.0.4" becomes "1.0.0", "1.3.2" becomes "1.3.0", and "2.1" is replaced
        /// by GraphVersionNumberContent. It returns false only for a null parent.
        /// </summary>
        private static bool UpdateVersionAttributeContent(string refContent, string attributeName, XElement parentElt)
        {
            if (parentElt == null) { return false; }

            var attribute = parentElt.Attribute(attributeName);
            if (attribute == null)
            {
                parentElt.Add(new XAttribute(attributeName, refContent));
            }
            else
            {
                var versionParts = attribute.Value.Split('.');

                // We expect to have all three numbers. If not, just use the new version number
                if (versionParts.Count() != 3)
                {
                    attribute.SetValue(GraphVersionNumberContent);
                }
                else
                {
                    // 0.0.4 -> 1.0.0?
                    if (versionParts[0].Equals("0", StringComparison.Ordinal))
                    {
                        // A zero major version also resets the minor part, so the result matches
                        // the "at least 1.0.0" rule.
                        versionParts[0] = "1";
                        versionParts[1] = "0";
                    }
                    // 1.0.4 -> 1.0.0?
                    if (!versionParts[2].Equals("0", StringComparison.Ordinal)) { versionParts[2] = "0"; }

                    // Reassembles the three parts, keeping any minor value that was already there.
                    attribute.SetValue(versionParts[0] + "." + versionParts[1] + "." + versionParts[2]);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true whether the value was already correct, replaced, or added. SetValue
        /// replaces all existing child nodes with the text, and a missing child is appended as the
        /// last element of the parent.
        /// </summary>
        private static bool UpdateElementContent(string refContent, string childName, XElement parentElt)
        {
            if (parentElt == null) { return false; }
            var childElt = parentElt.Element(childName);
            if (childElt != null)
            {
                if (childElt.Value.Equals(refContent, StringComparison.Ordinal)) { return true; }
                // Update content
                childElt.SetValue(refContent);
            }
            else
            {
                parentElt.Add(new XElement(childName, refContent));
            }

            return true;
        }

        /// <summary>
        /// Needs the same root, meta_info and graph_version path as validation. All five updates
        /// run, since each result is stored before they are combined. Category and deprecation
        /// fields are not touched, so a file that failed only those rules is still rewritten and
        /// reported as updated.
        /// </summary>
        private static bool CheckAndUpdateMetaInfoSubElements(string fileName)
        {
            if (!File.Exists(fileName)) { return false; }

            var doc = XDocument.Load(fileName);
            var rootElt = doc.Root;
            if (rootElt == null) { return false; }
            var metaInfoElt = rootElt.Element(MetaInfoName);
            if (metaInfoElt == null) { return false; }
            var compoundElt = metaInfoElt.Element(GraphVersionName);
            if (compoundElt == null) { return false; }

            bool b1 = UpdateVersionAttributeContent(GraphVersionNumberContent, GraphVersionNumberName, compoundElt);
            bool b2 = UpdateElementContent(AuthorContent, AuthorName, metaInfoElt);
            bool b3 = UpdateElementContent(CompanyContent, CompanyName, metaInfoElt);
            bool b4 = UpdateElementContent(CopyrightContent, CopyrightName, metaInfoElt);
            bool b5 = UpdateElementContent(UrlContent, UrlName, metaInfoElt);

            bool result = (b1 && b2 && b3 && b4 && b5);

            // The file is written only when every update succeeded. The copy keeps the source file
            // name and holds only the root element's markup, so the XML declaration and anything
            // outside the root are dropped.
            if (result)
            {
                // Save the new xml into a temp file.
                var path = Path.Combine(Path.GetTempPath(), "MCG");
                if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

                var newFileName = Path.GetFileName(fileName);
                if (newFileName == null) { return false; }
                newFileName = Path.Combine(path, newFileName);

                // File.CreateText overwrites a copy left by an earlier run.
                using (TextWriter tw = File.CreateText(newFileName))
                {
                    tw.Write(rootElt.ToString());
                }
            }

            return result;
        }
        #endregion


        /// <summary>
        /// A maintenance driver rather than a check: it never fails on content, and files that
        /// already pass validation are skipped.
        /// </summary>
        [Test(Description = "Goes through all the compound files and updates, if necessary, the number attribute, author, company, copyright, and url elements of meta_info.")]
        [Ignore(@"This test should be activated by a developer when trying to update any new compound that might have wrong information.

The new version of the compound is saved into a new file with the same name under a MCG folder on the user's Temp folder (C:\Users\UserName\AppData\Local\Temp\MCG\)")]
        public void TestLoadVerifyAndSaveCompoundInfo()
        {
            Assert.IsTrue(Directory.Exists(SysCompoundsDirectory));

            foreach (var file in Directory.GetFiles(SysCompoundsDirectory, CompoundFilesFilter))
            {
                var compoundName = Path.GetFileNameWithoutExtension(file);
                if (IsMetaInfoContentValid(file)) { continue; }
                
                var isValidNow = CheckAndUpdateMetaInfoSubElements(file);
                if (!isValidNow)
                {
                    // Printed only when an update returned false, which happens when the meta_info
                    // or graph_version path is missing.
                    Console.WriteLine($"{compoundName} {"Could not be updated for some unknown reason!"}");
                }
            }
        }

        [Test(Description = "Checks the validity of certain sub-elements of a compound's meta_info element.")]
        public void TestMetaInfoContentValidity()
        {
            Assert.IsTrue(Directory.Exists(SysCompoundsDirectory));

            // Invalid names are collected instead of asserting per file, so one run lists every
            // failing compound before the single final assertion.
            var invalidFiles = new List<string>();
            foreach (var file in Directory.GetFiles(SysCompoundsDirectory, CompoundFilesFilter))
            {
                var compoundName = Path.GetFileNameWithoutExtension(file);

                if (!IsMetaInfoContentValid(file))
                {
                    invalidFiles.Add(compoundName);
                    Console.WriteLine($"{compoundName} is INVALID!");
                }
            }
            Assert.IsTrue(invalidFiles.Count == 0);
        }
    }
}
