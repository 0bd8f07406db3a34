/*
 * Opens, builds, copies and extracts tool packages, which are zip archives holding one tool file
 * at the archive root and compound files in subfolders. The constructor opens an existing package
 * and runs three extraction steps in order: it registers the compounds into a new context, finds
 * the tool name, and then uses that name to read the tool's XML. CreatePackage builds an archive
 * from a tool file and each of its compound dependencies. InstallPackage copies a package, and
 * UnpackPackage extracts one to a folder. The return values differ by method: the Extract methods
 * and CreatePackage return true on failure, while IsPackageValid, InstallPackage and UnpackPackage
 * return true on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using ViperEngine.Serialization;
using Autodesk.Sequences;
using ViperEngine.Resources;
using System.IO.Compression;
namespace ViperEngine
{
    public class ViperPackage
    {
        /// <summary>
        /// Path as passed to the constructor, kept unchanged even when loading fails.
        /// </summary>
        public readonly string PackageFile;

        /// <summary>
        /// Holds the compounds registered from this package, layered on ViperContext.OpContext; it
        /// is set even when compound extraction fails.
        /// </summary>
        public CmpndAndOpContext PackageContext;
        public string ToolName = "";
        /// <summary>
        /// Root element of the tool file read from the archive, or null if that step failed.
        /// </summary>
        public XElement ToolXml;
        /// <summary>
        /// True if opening the archive or any extraction step failed; details go to the error log
        /// passed in.
        /// </summary>
        public readonly bool Failed;


        /// <summary>
        /// Opens the archive once and shares it across the three steps. Each step runs even after
        /// an earlier one has failed, and `|=` keeps any failure. An exception from opening the
        /// file is logged and marks the package as failed.
        /// </summary>
        public ViperPackage(string packageFile, StringBuilder errorLog)
        {
            PackageFile = packageFile;
            try
            {
                using (ZipArchive zipPackage = ZipFile.Open(packageFile, ZipArchiveMode.Read))
                {
                    Failed |= ExtractCompoundsIntoPackageContext(zipPackage, packageFile, out PackageContext, errorLog);
                    Failed |= ExtractToolName(zipPackage, packageFile, out ToolName, errorLog);
                    // The entry name is the extracted tool name plus the tool extension, so the
                    // tool file must sit at the archive root under that name.
                    Failed |= ExtractToolXml(zipPackage, packageFile, ToolName + ViperFileExtensions.Instance.ToolFileExt, out ToolXml, errorLog);
                }
            }
            catch (Exception e)
            {
                errorLog.AppendFormat(Resource.FailedToLoadPackage, packageFile, e.Message);
                Failed = true;
            }
        }

        /// <summary>
        /// Collects every compound entry in a subfolder, keyed by the identifier in its XML, and
        /// then registers them all in one call. Entries at the root are skipped, so the tool file
        /// there is never treated as a compound. If two entries share an identifier, only the first
        /// one enumerated is kept. Any exception, such as malformed XML, aborts the whole step and
        /// returns true.
        /// </summary>
        private static bool ExtractCompoundsIntoPackageContext(ZipArchive zipPackage, string packageFile, out CmpndAndOpContext packageContext, StringBuilder errorLog)
        {
            packageContext = new CmpndAndOpContext(ViperContext.OpContext);
            try
            {
                Dictionary<string, GraphXML> gomDictionary = new Dictionary<string, GraphXML>();

                foreach (ZipArchiveEntry entry in zipPackage.Entries)
                {
                    if (entry == null)
                        continue;
                    // An empty directory name means the entry sits at the archive root.
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(entry.FullName)))
                        continue;

                    if (entry.FullName.EndsWith(ViperFileExtensions.Instance.CompoundFileExt, StringComparison.OrdinalIgnoreCase))
                    {
                        var model = new GraphXML(ZipEntryToXElement(entry), entry.FullName);
                        var nameFromXml = GomSerialization.GetIdentifierFromXml(model.xElement);
                        if (!gomDictionary.ContainsKey(nameFromXml))
                        {
                            gomDictionary.Add(nameFromXml, model);
                        }
                    }
                }

                ViperCompound.LoadAndRegisterCompounds(gomDictionary, packageContext, errorLog, false);
            }
            catch (Exception e)
            {
                errorLog.AppendFormat(Resource.FailedToExtractCompoundsFromPackage, packageFile, e.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans only root-level entries for the tool extension. If several match, the last one
        /// enumerated sets the name. If none match, the name stays empty and the method still
        /// returns false.
        /// </summary>
        public static bool ExtractToolName(ZipArchive zipPackage, string packageFile, out string toolName, StringBuilder errorLog)
        {
            toolName = "";

            try
            {
                foreach (ZipArchiveEntry entry in zipPackage.Entries)
                {
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(entry.FullName)))
                    {
                        // This is a direct descendant of the archive
                        if (entry.FullName.EndsWith(ViperFileExtensions.Instance.ToolFileExt, StringComparison.OrdinalIgnoreCase))
                        {
                            toolName = Path.GetFileNameWithoutExtension(entry.FullName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorLog.AppendFormat(Resource.FailedToExtractViperToolInfo, packageFile, e.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true without reading anything when the entry name is empty. GetEntry returns
        /// null for a missing entry, so the Open call then throws, and that is logged and reported
        /// as a failure.
        /// </summary>
        public static bool ExtractToolXml(ZipArchive zipPackage, string packageFile, string toolEntryName, out XElement toolXml, StringBuilder errorLog)
        {
            toolXml = null;
            if (toolEntryName == "")
            {
                return true;
            }

            try
            {
                ZipArchiveEntry toolEntry = zipPackage.GetEntry(toolEntryName);
                toolXml = ZipEntryToXElement(toolEntry);
            }
            catch (Exception e)
            {
                errorLog.AppendFormat(Resource.FailedToExtractViperToolInfo, packageFile, e.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the whole entry as text and parses it, so a malformed document throws to the
        /// caller's catch block.
        /// </summary>
        private static XElement ZipEntryToXElement(ZipArchiveEntry entry)
        {
            using (var reader = new StreamReader(entry.Open()))
            {
                return XElement.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Checks only that the file exists and that its extension matches the package extension
        /// with a case-sensitive comparison. The archive contents are not examined.
        /// </summary>
        public static bool IsPackageValid(string packageFile, StringBuilder errorLog)
        {
            if (!File.Exists(packageFile))
            {
                errorLog.Append(string.Format(Resource.FileNotFound, packageFile)).AppendLine();
                return false;
            }

            // check the file extension, make sure it is the package extension
            var extension = Path.GetExtension(packageFile);
            if (extension != null && !extension.Equals(ViperFileExtensions.Instance.PackageFileExt))
            {
                errorLog.AppendFormat(Resource.InvalidPackage, packageFile).AppendLine();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works in stages: it validates the source, loads it as a graph model to find its
        /// dependencies, replaces any existing destination, and then writes the archive. A failure
        /// at any stage logs a message and returns true.
        /// </summary>
        public static bool CreatePackage(string sourceToolFile, string destinationPackageFile, StringBuilder errorLog)
        {
            // check it exists
            if (!File.Exists(sourceToolFile))
            {
                errorLog.Append(string.Format(Resource.FileNotFound, sourceToolFile)).AppendLine();
                return true;
            }

            // check extension on the file - we can only package tool files
            if (Path.GetExtension(sourceToolFile) != ViperFileExtensions.Instance.ToolFileExt)
            {
                errorLog.Append(string.Format(Resource.InvalidPackage, sourceToolFile)).AppendLine();
                return true;
            }

            // attempt to load the file as a graph model
            GraphObjectModel gom = new GraphObjectModel();
            try
            {
                GomSerialization.LoadGraphObjectModelFromXElement(gom, new GraphXML(sourceToolFile), ViperContext.GlobalContext);
            }
            catch (Exception e)
            {
                errorLog.Append(string.Format(Resource.FailedToLoadPackage, sourceToolFile, e.Message)).AppendLine();
                return true;
            }

            // dump out errors from reading the file
            if (gom.GetErrorCount() > 0)
            {
                errorLog.AppendLine(string.Join("\n", gom.GetErrorList()));
                return true;
            }

            // The converted graph is used only for its Dependencies list, which supplies the
            // compound files to bundle.
            ViperGraph graph = GomUtilities.GomToViperGraph(gom, ViperContext.GlobalContext);

            if (File.Exists(destinationPackageFile))
            {
                try
                {
                    File.Delete(destinationPackageFile);
                }
                catch (Exception e)
                {
                    // A failed delete is only logged; the method goes on to create the archive.
                    errorLog.Append(string.Format(Resource.ErrorDeletingExistingFile, destinationPackageFile, e.Message));
                }
            }

            // render out to a zip, all the dependencies
            try
            {
                using (ZipArchive zipPackage = ZipFile.Open(destinationPackageFile, ZipArchiveMode.Create))
                {
                    // add the tool file
                    zipPackage.CreateEntryFromFile(sourceToolFile, Path.GetFileName(sourceToolFile), CompressionLevel.Optimal);
                    
                    var toolName = Path.GetFileNameWithoutExtension(sourceToolFile);

                    if (toolName == null)
                    {
                        errorLog.Append(string.Format(Resource.FileNotFound, sourceToolFile)).AppendLine();
                        return true;
                    }

                    // next - go through all the dependencies
                    foreach (var compound in graph.Dependencies.ToList())
                    {
                        // and add them in as "[toolname]/Compounds/[filename]"
                        var fileName = Path.GetFileName(compound.LoadingFileName);

                        if (fileName == null)
                        {
                            errorLog.Append(string.Format(Resource.FileNotFound, compound.LoadingFileName)).AppendLine();
                            return true;
                        }

                        // For example, tool "Blur" and compound "Edge.maxcompound" give the entry
                        // "Blur\Compounds\Edge.maxcompound" on Windows. When reading,
                        // Path.GetDirectoryName accepts either separator.
                        var entryFileName = Path.Combine(Path.Combine(toolName, "Compounds"), fileName);

                        // Each compound is read from its LoadingFileName on disk, so every
                        // dependency file must still exist there. A missing file throws and is
                        // reported by the catch below.
                        zipPackage.CreateEntryFromFile(compound.LoadingFileName, entryFileName, CompressionLevel.Optimal);
                    }
                }
            }
            catch (Exception e)
            {
                errorLog.Append(string.Format(Resource.AssetZipPackagingForFileFailed,
                    destinationPackageFile, e.Message));
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Copies the package file as-is, overwriting the destination and creating its folder if
        /// needed. The same-file check compares the two full paths as exact strings.
        /// </summary>
        public static bool InstallPackage(string packageFile, string newPackageLocation, StringBuilder errorLog)
        {
            if (Path.GetExtension(newPackageLocation) != ViperFileExtensions.Instance.PackageFileExt)
            {
                errorLog.AppendLine(string.Format(Resource.InvalidDestinationPackageFile, newPackageLocation));
                return false;
            }

            if (Path.GetFullPath(packageFile) == Path.GetFullPath(newPackageLocation))
            {
                errorLog.AppendLine(string.Format(Resource.SourceDestinationPackageAreTheSame, packageFile, newPackageLocation));
                return false;
            }

            try
            {
                string directory = Path.GetDirectoryName(newPackageLocation);
                // A bare file name has an empty directory name, which means the current directory,
                // so no folder is created for it.
                if (directory != "" && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
                File.Copy(packageFile, newPackageLocation, true);
            }
            catch (Exception e)
            {
                // The whole exception is formatted into the log, not just its message.
                errorLog.AppendLine(string.Format(Resource.FailedToInstallPackage, packageFile, e));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Extracts every entry under destinationFolder, overwriting existing files, and appends
        /// each written path to newFiles. Files written before an exception stay on disk and remain
        /// listed in newFiles.
        /// </summary>
        public static bool UnpackPackage(string packageFile, string destinationFolder, List<string> newFiles, StringBuilder errorLog)
        {
            if (!IsPackageValid(packageFile, errorLog))
            {
                // error messages happened in call above
                errorLog.AppendLine(string.Format(Resource.InvalidPackageFile, packageFile));
                return false;
            }

            // check destination folder exists - create if it doesn't
            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            try
            {
                // The trailing separator makes the prefix test match whole folder names only. For
                // example, a root of "C:\out\" does not match "C:\outside\a.txt", although
                // "C:\out" would.
                string destinationRoot = Path.GetFullPath(destinationFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                // extract the zip
                using (ZipArchive zipPackage = ZipFile.Open(Path.GetFullPath(packageFile), ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in zipPackage.Entries)
                    {
                        if (entry == null)
                            continue;

                        string entryPath = Path.Combine(destinationFolder, entry.FullName);
                        // Any entry whose resolved path falls outside the destination folder, for
                        // example one containing "..\", is silently skipped. The comparison
                        // ignores case.
                        if (!Path.GetFullPath(entryPath).StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Parent folders are created per entry because the archive may not contain
                        // separate entries for its directories.
                        if (!Directory.Exists(Path.GetDirectoryName(entryPath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                        }

                        string destinationFile = Path.Combine(destinationFolder, entry.FullName);
                        entry.ExtractToFile(destinationFile, true);
                        newFiles.Add(destinationFile);
                    }
                }
            }
            catch (Exception e)
            {
                errorLog.AppendFormat(Resource.FailedToExtractAssetZip, packageFile, e.Message);
                return false;
            }

            return true;
        }
    }
}
