using System;
using System.IO;
using ViperEngine.Util;

namespace ViperEngine
{
    public class ViperMain
    {
        /// <summary>
        ///     Initializes the graph evaluator.
        /// </summary>
        /// <param name="state">state that holds resource information</param>
        public static void InitializeEvaluation(InstanceState state)
        {
            CacheBuffer.UpdateCaches(state);
        }

        /// <summary>
        ///     Creates the file, or a file of the same name in the temporary MCG folder if that fails
        /// </summary>
        /// <param name="fileName">filename of the file that needs to be created</param>
        /// <returns>final path to the created file</returns>
        public static string CreateFileOrGenerateTemp(string fileName)
        {
            var tempfileRequired = false;
            try
            {
                // Close releases the handle straight away, so the file stays usable by later
                // writers. An existing file is truncated to zero length.
                File.Create(fileName).Close();
            }
            catch (Exception)
            {
                tempfileRequired = true;
            }

            if (tempfileRequired)
            {
                // Any failure, whether from an invalid path, missing rights or a missing
                // directory, falls back to the same file name inside the temp MCG folder. That
                // second attempt is not caught.
                fileName = CreateMCGTempFile(fileName);
                File.Create(fileName).Close();
            }

            return fileName;
        }

        /// <summary>
        ///     Gets the path of a file in the temporary MCG folder, creating the folder if needed
        /// </summary>
        /// <param name="fileName">filename of the MCG files that needs a temporary file path</param>
        /// <returns>path to the temporary path</returns>
        public static string CreateMCGTempFile(string fileName)
        {
            // The folder is created when missing, so repeated calls reuse it; a file of the same
            // name already in the folder is overwritten.
            var temppath = Path.Combine(Path.GetTempPath(), "MCG");
            if (!Directory.Exists(temppath))
            {
                Directory.CreateDirectory(temppath);
            }

            // Drops the directory part, so "C:\out\a.mcg" becomes "%TEMP%\MCG\a.mcg".
            fileName = Path.GetFileName(fileName);
            if (fileName == null)
            {
                throw new ArgumentException();
            }

            fileName = Path.Combine(temppath, fileName);
            return fileName;
        }
    }
}
