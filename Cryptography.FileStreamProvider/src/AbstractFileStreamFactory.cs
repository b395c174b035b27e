/*
 * Holds one file path, fixed at construction, for subclasses that open read and write streams over
 * it and may change the file's read-only flag.
 */
using System.IO;

namespace Cryptography.FileStreamProvider {
    public abstract class AbstractFileStreamFactory {

        public abstract Stream CreateReadStream();
        public abstract Stream CreateWriteStream();

        protected string mFilePath = string.Empty;
        public AbstractFileStreamFactory(string filePath) {
            mFilePath = filePath;
        }
        protected void SetReadOnly(bool readOnly) {
            // Skipped when no file exists yet, so the attribute is only touched on an existing
            // file.
            if (System.IO.File.Exists(mFilePath)) {
                FileInfo fileInfo = new FileInfo(mFilePath);
                fileInfo.IsReadOnly = readOnly;
            }
        }
    }
}
