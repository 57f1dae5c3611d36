// Stand-in for the PCLStorage package: a folder on disk (env BYME_DATA_DIR, default LocalApplicationData/ByMeConfigurator) over System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum ExistenceCheckResult { NotFound, FileExists, FolderExists }

    public enum CreationCollisionOption { ReplaceExisting, OpenIfExists }

    public enum FileAccess { Read, ReadAndWrite }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess);
        Task DeleteAsync();
    }

    public interface IFolder
    {
        string Name { get; }
        string Path { get; }
        Task<ExistenceCheckResult> CheckExistsAsync(string name);
        Task<IFolder> GetFolderAsync(string name);
        Task<IFile> GetFileAsync(string name);
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
        Task<IList<IFile>> GetFilesAsync();
        Task<IList<IFolder>> GetFoldersAsync();
    }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        /// <summary>Re-read on each access, so a test can move the root by setting BYME_DATA_DIR.</summary>
        public IFolder LocalStorage
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("BYME_DATA_DIR");
                if (string.IsNullOrEmpty(root))
                {
                    root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ByMeConfigurator");
                }
                Directory.CreateDirectory(root);
                return new DiskFolder(root);
            }
        }

        /// <summary>
        /// A missing directory throws here, whereas PCLStorage's desktop implementation returns
        /// null for it.
        /// </summary>
        public Task<IFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            return Task.FromResult<IFolder>(new DiskFolder(path));
        }
    }

    class DiskFolder : IFolder
    {
        public DiskFolder(string path) { Path = System.IO.Path.GetFullPath(path); }

        public string Name => System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar));
        public string Path { get; }

        string Child(string name) => System.IO.Path.Combine(Path, name);

        // Off the calling thread, as PCLStorage's own: an await on the UI thread resumes in a later message.
        public Task<ExistenceCheckResult> CheckExistsAsync(string name)
        {
            string path = Child(name);
            return Task.Run(() => File.Exists(path) ? ExistenceCheckResult.FileExists
                : Directory.Exists(path) ? ExistenceCheckResult.FolderExists : ExistenceCheckResult.NotFound);
        }

        public Task<IFolder> GetFolderAsync(string name)
        {
            string path = Child(name);
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            return Task.FromResult<IFolder>(new DiskFolder(path));
        }

        public Task<IFile> GetFileAsync(string name)
        {
            string path = Child(name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(path);
            }
            return Task.FromResult<IFile>(new DiskFile(path));
        }

        /// <summary>
        /// The collision option is ignored, so an existing folder is kept with its contents, while
        /// PCLStorage deletes and recreates it for ReplaceExisting.
        /// </summary>
        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
        {
            string path = Child(desiredName);
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new DiskFolder(path));
        }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
        {
            string path = Child(desiredName);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
            {
                File.Create(path).Dispose();
            }
            return Task.FromResult<IFile>(new DiskFile(path));
        }

        /// <summary>
        /// Sorted by ordinal path here, while PCLStorage lists files in the file system's own
        /// order; folders below are sorted the same way.
        /// </summary>
        public Task<IList<IFile>> GetFilesAsync()
        {
            return Task.FromResult<IList<IFile>>(Directory.GetFiles(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => (IFile)new DiskFile(p)).ToList());
        }

        public Task<IList<IFolder>> GetFoldersAsync()
        {
            return Task.FromResult<IList<IFolder>>(Directory.GetDirectories(Path).OrderBy(p => p, StringComparer.Ordinal).Select(p => (IFolder)new DiskFolder(p)).ToList());
        }
    }

    class DiskFile : IFile
    {
        public DiskFile(string path) { Path = path; }

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess fileAccess)
        {
            Stream stream = fileAccess == FileAccess.Read
                ? new FileStream(Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                : new FileStream(Path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            return Task.FromResult(stream);
        }

        public Task DeleteAsync()
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    public static class FileExtensions
    {
        public static async Task<string> ReadAllTextAsync(this IFile file)
        {
            using (var reader = new StreamReader(await file.OpenAsync(FileAccess.Read)))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public static async Task WriteAllTextAsync(this IFile file, string contents)
        {
            using (Stream stream = await file.OpenAsync(FileAccess.ReadAndWrite))
            {
                stream.SetLength(0);
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }
    }
}
