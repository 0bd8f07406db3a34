/*
 * Holds the file extensions for tool, compound and package files and their matching wildcard
 * filters, such as "*.maxtool", through one shared static instance.
 */
namespace ViperEngine
{
    public class ViperFileExtensions
    {
        public static ViperFileExtensions Instance = new ViperFileExtensions();
        public string ToolFileExt => ".maxtool";
        public string CompoundFileExt => ".maxcompound";
        public string PackageFileExt => ".mcg";

        public string ToolFilesFilter => "*" + this.ToolFileExt;
        public string CompoundFilesFilter => "*" + this.CompoundFileExt;
        public string PackageFilesFilter => "*" + this.PackageFileExt;
    }
}
