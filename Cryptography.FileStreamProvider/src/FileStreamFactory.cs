/*
 * Opens the stored path directly as a file stream; reading requires the file to exist, while
 * writing creates it or truncates it.
 */
using System.IO;

namespace Cryptography.FileStreamProvider {
    public class FileStreamFactory : AbstractFileStreamFactory{
        public FileStreamFactory(string filePath) : base(filePath) { }

        public override Stream CreateReadStream() {
            return new FileStream(mFilePath, FileMode.Open, FileAccess.Read);
        }

        public override Stream CreateWriteStream() {
            // Without this, FileMode.Create on a read-only file throws
            // UnauthorizedAccessException.
            SetReadOnly(false);
            return new FileStream(mFilePath, FileMode.Create, FileAccess.Write);
        }
    }
}
