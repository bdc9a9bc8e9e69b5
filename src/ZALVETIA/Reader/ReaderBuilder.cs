/*
 * Creates the library's Reader from an installation folder, with a fixed default folder when none
 * is given. The latest reader is kept in a static field shared by all builders, so each new build
 * disposes the previous one.
 */
namespace ZALVETIA.Reader
{
    using System;
    using System.IO;

    // Provides methods for building <code>Reader</code> instances.
    public class ReaderBuilder : _ReaderBuilder
    {
        private static Reader reader;

        public Reader Build()
        {
            return this.Build(PathToInstallation);
        }
        
        private static string PathToInstallation = @"C:\Program Files (x86)\HID\Crescendo\Secure Seamless Reader Framework\";

        public Reader Build(string Path)
        {
            try
            {
                // Disposal comes before the folder checks, so a failed build still disposes the
                // previous reader while the field keeps pointing at it.
                if (reader != null)
                {
                    reader.Dispose();
                }

                if (!Directory.Exists(Path))
                {
                    throw new Exception(string.Format("The directory {0} could not be found. Make sure Lanvalia Digital Services Foundation is installed.", Path));
                }

                // Path is joined by plain concatenation, so it must end with a directory
                // separator.
                if (!File.Exists(Path + "RFIDKit.dll"))
                {
                    throw new Exception("Missing file RFIDKit.dll. Make sure Lanvalia Digital Services Foundation is installed correctly.");
                }

                reader = new Reader(Path);
                return reader;
            }
            catch (Exception ex)
            {
                // Every failure, including those from the Reader constructor, reaches callers as
                // RFIDException with the cause as inner exception.
                throw new RFIDException("An error occurred initializing the reader.", ex);
            }
        }
    }
}
