/*
 * Immutable record of one file-management problem: its message, an export flag, the affected file
 * or empty folder, and an optional destination folder.
 */
using Windows.Storage;

namespace Utilities
{
    public class FileManagementProblem
    {
        public FileManagementProblem(string message, bool export, IStorageItem2 file_or_empty_dir, StorageFolder dest = null)
        {
            Message = message;
            IsExport = export;
            Item= file_or_empty_dir;
            Dest = dest;
        }

        public string Message { get; }
        public bool IsExport { get; }
        public IStorageItem2 Item { get; }
        public StorageFolder Dest { get; }
    }
}
