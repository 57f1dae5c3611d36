using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using ByMeConfigurator.Common.Model;
using PCLStorage;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;

namespace ByMeConfigurator.Common
{
    public class FileRepository
    {
        public static string DefaultLogFilesFolderName { get; private set; } = "logs";
        public static string DefaultFWUpdateFilesFolderName { get; private set; } = "fw_update";
        public static string DefaultTempFilesFolderName { get; private set; } = "temp";

        /// <summary>
        /// Unzipped file with folder structure using PCLStorage
        /// </summary>
        /// <param name="fileOpenReadStream"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public async Task UnzipFile(Stream fileOpenReadStream, string folderName)
        {
            // The static writeLock serializes this method with DeleteFile and AppendTextToFile
            // across all callers, since there is a single shared semaphore with a count of one.
            await writeLock.WaitAsync();
            
             //unzip filestream
            try
            {
                var rootFolder = FileSystem.Current.LocalStorage;
                var folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                using (var reader = SharpCompress.Readers.ReaderFactory.Open(fileOpenReadStream))
                {
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            // Entries whose resolved path would leave the target folder, such as a
                            // key with "../" segments, are skipped without being written, so an
                            // archive cannot place files outside folderName.
                            if (!IsInsideFolder(folder.Path, reader.Entry.Key))
                            {
                                continue;
                            }
                            using (EntryStream stream = reader.OpenEntryStream())
                            {
                                string filename = Path.GetFileName(reader.Entry.Key);
                                string directoryNameFullPath = Path.GetDirectoryName(reader.Entry.Key);

                                // Create the directory first
                                var directoryFolder = folder;
                                if (!string.IsNullOrWhiteSpace(directoryNameFullPath))
                                {
                                    // The entry's directory part is created in one call relative
                                    // to the target folder, so nested paths like "a/b" are created
                                    // as needed.
                                    directoryFolder = await folder.CreateFolderAsync(directoryNameFullPath, CreationCollisionOption.OpenIfExists);
                                }

                                // Create file and add data to file; an existing file of that name is replaced
                                var file = await directoryFolder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);

                                // Open the file
                                using (var openedFile = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                                {
                                    stream.CopyTo(openedFile);
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception e)
            {
                // Any failure is logged and thrown to the caller; files written before the error
                // remain.
                PCLLogger.Error("Decompress unzip " + e.Message);
                throw e;
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Both paths go through GetFullPath so "." and ".." segments are resolved before the
        /// prefix comparison; the comparison is ordinal and case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string entryKey)
        {
            // The trailing separator makes the prefix test exact: base "/data/fw" becomes
            // "/data/fw/", so a sibling like "/data/fw2/a.bin" does not match.
            var baseFullPath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var targetFullPath = Path.GetFullPath(Path.Combine(basePath, entryKey));
            return targetFullPath.StartsWith(baseFullPath, StringComparison.Ordinal);
        }

        public async Task<FirmwareMetadata> ExtractFirmwareMetadata(Stream source)
        {
            using (var reader = SharpCompress.Readers.ReaderFactory.Open(source))
            {
                while (reader.MoveToNextEntry())
                {
                    var file = Path.GetFileName(reader.Entry.Key);
                    // The match is on the file name only, case-sensitive, so metadata.json in any
                    // subfolder of the archive is accepted, and only the first one found is used.
                    if (file.Equals("metadata.json"))
                    {
                        using (var stream = reader.OpenEntryStream())
                        {
                            // The entry is read to its end, however the decompression splits it.
                            string json = await new StreamReader(stream, System.Text.Encoding.UTF8).ReadToEndAsync();
                            return JsonConvert.DeserializeObject<FirmwareMetadata>(json);
                        }
                    }
                }
            }
            // Also reached when the archive has no metadata.json entry at all.
            throw new ArgumentException("Invalid archive file");
        }

        internal async Task<(string, long, Stream, Action)> ExtractFirmwareFromArchive(Stream source, string extension)
        {
            // The reader is not in a using block because the returned entry stream depends on it;
            // on the throw path below it is disposed before the throw.
            var reader = SharpCompress.Readers.ReaderFactory.Open(source);
            while (reader.MoveToNextEntry())
            {
                var file = Path.GetFileName(reader.Entry.Key);
                // The first entry whose name ends with ".<extension>" wins, compared without
                // regard to case; later matches are ignored.
                if (file.EndsWith("." + extension, StringComparison.CurrentCultureIgnoreCase))
                {
                    var payloadStream = reader.OpenEntryStream();
                    // The reader must stay open while the caller reads payloadStream, so disposal
                    // is handed back as the Action; the caller owns both objects and must invoke
                    // it when finished, or the reader and source stay open.
                    return (reader.Entry.Key, reader.Entry.Size, payloadStream, new Action(() => { reader.Dispose(); payloadStream.Dispose(); }));
                }
            }

            reader.Dispose();
            throw new ArgumentException("Invalid archive file");
        }

        /// <summary>
        /// Open file with folder structure using PCLStorage
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public async Task<Stream> OpenFile(string fileName, PCLStorage.FileAccess accessRights, string folderName = null)
        {
            try
            {
                var rootFolder = FileSystem.Current.LocalStorage;
                // A rooted fileName folder path opens that folder as is; a relative or null path
                // is resolved under local storage through GetFolderAsync.
                var folder = await GetFolderAsync(folderName);
                var file = await folder.GetFileAsync(fileName);
                return await file.OpenAsync(accessRights);
            }
            catch (Exception e)
            {
                PCLLogger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Gets the subfolder names.
        /// </summary>
        /// <param name="rootFolderName">The root folder to search in.</param>
        /// <returns>Path folder from root</returns>
        public async Task<List<string>> GetSubfolderNames(string rootFolderName)
        {
            try
            {
                var folderNames = new List<string>();
                var rootFolder = FileSystem.Current.LocalStorage;
                // When the folder does not exist, an empty list is returned rather than an error.
                if (await rootFolder.CheckExistsAsync(rootFolderName) == ExistenceCheckResult.FolderExists)
                {
                    var folder = await rootFolder.GetFolderAsync(rootFolderName);
                    foreach (var subfolder in await folder.GetFoldersAsync())
                    {
                        folderNames.Add(subfolder.Name);
                    }
                }
                return folderNames;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Gets the folder file names.
        /// </summary>
        /// <param name="folderName">The folder to search in.</param>
        /// <returns></returns>
        public async Task<List<string>> GetFolderFileNames(string folderName)
        {
            try
            {
                var fileNames = new List<string>();
                var rootFolder = FileSystem.Current.LocalStorage;
                // A missing folder yields an empty list; only file names directly in the folder
                // are returned, not those in subfolders.
                if (await rootFolder.CheckExistsAsync(folderName) == ExistenceCheckResult.FolderExists)
                {
                    var folder = await rootFolder.GetFolderAsync(folderName);
                    foreach (var file in await folder.GetFilesAsync())
                    {
                        fileNames.Add(file.Name);
                    }
                }
                return fileNames;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns></returns>
        public async Task DeleteFile(string fileName, string folderName = null)
        {
            await writeLock.WaitAsync();

            try
            {
                var rootFolder = FileSystem.Current.LocalStorage;
                var folder = rootFolder;
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    // CreateFolderAsync with OpenIfExists means deleting from a missing folder
                    // creates that folder first before GetFileAsync fails on the missing file.
                    folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                }
                var file = await folder.GetFileAsync(fileName);
                await file.DeleteAsync();
            }
            catch (Exception e)
            {
                PCLLogger.Error(e);
                throw e;
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Reads all text of a file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public async Task<string> ReadTextFile(string fileName, string folderName)
        {
            // An empty string is returned both when the folder or file is missing and when the
            // file is empty, so callers cannot distinguish these cases.
            var logFileContent = string.Empty;
            var rootFolder = FileSystem.Current.LocalStorage;
            if (await rootFolder.CheckExistsAsync(folderName) == ExistenceCheckResult.FolderExists)
            {
                //get folder
                var folder = await rootFolder.GetFolderAsync(folderName);
                if (await folder.CheckExistsAsync(fileName) == ExistenceCheckResult.FileExists)
                {
                    var log = await folder.GetFileAsync(fileName);
                    logFileContent = await log.ReadAllTextAsync();
                }
            }
            return logFileContent;
        }

        /// <summary>
        /// Append text to file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="folderName"></param>
        /// <param name="textToWrite"></param>
        /// <returns></returns>
        public async Task AppendTextToFile(string fileName, string textToWrite, string folderName = null)
        {
            await writeLock.WaitAsync();

            try
            {
                var rootFolder = FileSystem.Current.LocalStorage;
                var folder = rootFolder;
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    folder = await rootFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
                }
                // The file is created if missing, so appending to a new name starts a new file.
                var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
                // Encode user text with UTF8 Bytes and Write To file
                byte[] bufferArray = Encoding.UTF8.GetBytes(textToWrite);
                // Create Stream Object for Appending Data
                using (Stream streamToWrite = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite).ConfigureAwait(false))
                {
                    // Set Position of Stream to the End of File
                    streamToWrite.Position = streamToWrite.Length;
                    // When the stream is not writable the text is dropped silently, with no error
                    // raised.
                    if (streamToWrite.CanWrite)
                    {
                        // Write Data into Stream Object
                        await streamToWrite.WriteAsync(bufferArray, 0, bufferArray.Length).ConfigureAwait(false);
                    }
                }

            }
            catch (Exception e)
            {
                PCLLogger.Error(e);
                throw e;
            }
            finally
            {
                writeLock.Release();
            }
        }

        static SemaphoreSlim writeLock = new SemaphoreSlim(1);

        /// <summary>
        /// The constructor is private; Instance is the only instance, reached through the static
        /// property.
        /// </summary>
        FileRepository()
        {

        }

        public static FileRepository Instance { get; } = new FileRepository();

        /// <summary>
        /// Returns a <see cref="T:PCLStorage.IFolder"/> for the specified path.
        /// If the path is relative, it is taken from the local storage folder
        /// </summary>
        /// <returns>The folder async.</returns>
        /// <param name="path">Path.</param>
        async Task<IFolder> GetFolderAsync(string path)
        {
            // Check that the path is relative
            if (Path.IsPathRooted(path))
            {
                return await FileSystem.Current.GetFolderFromPathAsync(path);
            }
            // Relative paths are created under local storage if missing, so every caller that
            // resolves a folder here may create it as a side effect.
            return await FileSystem.Current.LocalStorage.CreateFolderAsync(path, CreationCollisionOption.OpenIfExists);
        }

        /// <summary>
        /// Saves a file into a file given a target path. 
        /// If the path is relative, it generates relative to the local folder.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="path">Path.</param>
        /// <param name="filename">Filename.</param>
        /// <param name="content">Content.</param>
        /// <param name="isAbsolute">If set to <c>true</c> is absolute.</param>
        public async Task  SaveAsync(string path, string filename, byte[] content, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            await SaveFileAsync(folder, filename, content);
        }

        public async Task SaveAsync(string path, string filename, string content, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            await SaveFileAsync(folder, filename, Encoding.UTF8.GetBytes(content));
        }

        public async Task SaveAsync(Stream destination, byte[] content)
        {
            await destination.WriteAsync(content, 0, content.Length);
            await destination.FlushAsync();
        }

        public async Task SaveAsync(string path, string filename, Stream content, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            await SaveFileAsync(folder, filename, content);
        }

		/// <summary>
		/// Gets the filenames asynchronously.
		/// </summary>
		/// <returns>The filenames awaiter.</returns>
		/// <param name="path">Path.</param>
		/// <param name="isAbsolute">If set to <c>true</c> is absolute.</param>
		public async Task<IEnumerable<string>> GetFilenamesAsync(string path, bool isAbsolute = false)
		{
			var folder = await GetFolderAsync(path);
			var files = await folder.GetFilesAsync();

			return files.Select(f => f.Name);
		}

        public async Task<IEnumerable<string>> GetBackupFilenamesAsync(string rootPath)
        {
            var backups = new List<string>();
            var rootFolder = await GetFolderAsync(rootPath);
            var subfolders = await rootFolder.GetFoldersAsync();
            foreach (var folder in subfolders)
            {
                IList<IFile> filesList;
                // Each subfolder of rootPath contributes the files of its "backup" child when that
                // exists, otherwise its own files; full paths are returned, not names.
                if (await folder.CheckExistsAsync("backup") == ExistenceCheckResult.FolderExists)
                {
                    var backupFolder = await folder.GetFolderAsync("backup");
                    filesList = await backupFolder.GetFilesAsync();
                }
                else
                {
                    filesList = await folder.GetFilesAsync();
                }
                backups.AddRange((filesList).Select(f => f.Path));
            }
            return backups;
        }

        /// <summary>
        /// Gets the filename's content asynchronously.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="path">Path.</param>
        /// <param name="filename">Filename.</param>
        /// <param name="isAbsolute">If set to <c>true</c> is absolute.</param>
        public async Task<byte[]> GetAsync(string path, string filename, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            return await LoadFileAsync(folder, filename);
        }

        /// <summary>
        /// Verifies the specified filename exists or not
        /// </summary>
        /// <returns><c>true</c>, if if filename exists, <c>false</c> otherwise.</returns>
        /// <param name="path">Path.</param>
        /// <param name="filename">Filename.</param>
        /// <param name="isAbsolute">If set to <c>true</c> is absolute.</param>
        public async Task<bool> ExistsAsync(string path, string filename, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            ExistenceCheckResult result = await folder.CheckExistsAsync(filename);
            return result == ExistenceCheckResult.FileExists;
		}

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="path">Path.</param>
        /// <param name="filename">Filename.</param>
        /// <param name="isAbsolute">If set to <c>true</c> is absolute.</param>
        public async Task DeleteAsync(string path, string filename, bool isAbsolute = false)
        {
            var folder = await GetFolderAsync(path);
            // ExistsAsync resolves the folder again from the same path; a missing file is ignored
            // rather than raising an error.
            var exists = await ExistsAsync(path, filename, isAbsolute);
            if (exists)
            {
                var file = await folder.GetFileAsync(filename);
                await file.DeleteAsync();
            }
        }

        /// <summary>
        /// Loads the file byte array asynchronously.
        /// </summary>
        /// <returns>The file awaiter.</returns>
        /// <param name="folder">Folder.</param>
        /// <param name="filename">Filename.</param>
        async Task<byte[]> LoadFileAsync(IFolder folder, string filename)
        {
            var file = await folder.GetFileAsync(filename);
            using (var fileStream = await file.OpenAsync(PCLStorage.FileAccess.Read))
            using (var memoryStream = new MemoryStream())
            {
                await fileStream.CopyToAsync(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Saves the byte array content to a file asynchronously.
        /// </summary>
        /// <returns>The file awaiter.</returns>
        /// <param name="folder">Folder.</param>
        /// <param name="filename">Filename.</param>
        /// <param name="content">Content.</param>
        private async Task SaveFileAsync(IFolder folder, string filename, byte[] content)
        {
            using (var memoryStream = new MemoryStream(content))
            {
                await SaveFileAsync(folder, filename, memoryStream);
            }
        }

		/// <summary>
		/// Saves the stream content to a file asynchronously.
		/// </summary>
		/// <returns>The file awaiter.</returns>
		/// <param name="folder">Folder.</param>
		/// <param name="filename">Filename.</param>
		/// <param name="content">Content.</param>
		async Task SaveFileAsync(IFolder folder, string filename, Stream content)
        {
            // ReplaceExisting discards any previous file, so the whole content replaces it; the
            // write is not guarded by writeLock.
            var file = await folder.CreateFileAsync(filename, CreationCollisionOption.ReplaceExisting);
            using (var fileStream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
            {
                // Copying starts at the stream's current position, so a caller's stream must be
                // positioned where the data begins.
                await content.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Deletes backup files async.
        /// </summary>
        /// <returns>The backup files async.</returns>
        /// <param name="path">Path.</param>
        internal async Task DeleteBackupFilesAsync(string path, string customId)
        {
            var folder = await GetFolderAsync(path);
            var files = await folder.GetFilesAsync();

            // Matching is a substring test, so any file whose name contains customId anywhere is
            // deleted; an empty customId matches every file.
            foreach (var file in files.Where(f => f.Name.Contains(customId)))
                await file.DeleteAsync();
        }

        /// <summary>
        /// Deletes temp files that were created
        /// </summary>
        internal async Task DeleteTempFilesAsync()
        {
            var folder = await GetFolderAsync(DefaultTempFilesFolderName);
            var files = await folder.GetFilesAsync();

            foreach (var file in files)
                await file.DeleteAsync();
        }

        /// <summary>
        /// Delete files from path
        /// </summary>
        /// <param name="path"></param>
        internal async Task DeleteFilesAsync(string path)
        {
            var folder = await GetFolderAsync(path);
            var files = await folder.GetFilesAsync();
            foreach (var file in files)
                await file.DeleteAsync();
        }

        #region helper methods

        /// <summary>
        /// Gets the absolute path of the file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="folderName">sub folder where the file is stored</param>
        /// <returns></returns>
        public static async Task<string> GetFilePath(string fileName, string folderName)
        {
            try
            {
                var rootFolder = FileSystem.Current.LocalStorage;
                if (await rootFolder.CheckExistsAsync(folderName) == ExistenceCheckResult.FolderExists)
                {
                    var folder = await rootFolder.GetFolderAsync(folderName);
                    var files = await folder.GetFilesAsync();
                    foreach (var file in files)
                    {
                        // Only the file of that very name matches, compared without regard to case.
                        if (fileName.Equals(file.Name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return file.Path;
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task<List<string>> GetFilesAndFoldersNamesRecursively(string rootFolder, int level = 0)
        {
            List<string> contentInfo = new List<string>();

            //get the folder file names
            var name = rootFolder.Split(Path.DirectorySeparatorChar).LastOrDefault();
            // Level 0 adds no indentation; each nested folder is listed after the files of its
            // parent, depth-first.
            contentInfo.Add(GetSeparator(level) + name);
            var fileNames = await Instance.GetFolderFileNames(rootFolder);
            foreach (var item in fileNames)
            {
                var file = item.Split(Path.DirectorySeparatorChar).LastOrDefault();
                contentInfo.Add(GetSeparator(level, true) + file);
            }

            //get the files of the folders
            var folderNames = await Instance.GetSubfolderNames(rootFolder);
            foreach (var folder in folderNames)
            {
                // Recursion goes one level per subfolder and stops when a folder has no
                // subfolders.
                var files = await FileRepository.GetFilesAndFoldersNamesRecursively(Path.Combine(rootFolder, folder), level + 1);
                foreach (var file in files)
                {
                    contentInfo.Add(file);
                }
            }

            return contentInfo;
        }

        public static async Task<List<string>> GetFilenamesRecursively(string rootFolder)
        {
            List<string> contentInfo = new List<string>();

            //get the folder file names
            var fileNames = await Instance.GetFolderFileNames(rootFolder);
            foreach (var item in fileNames)
            {
                var file = item.Split(Path.DirectorySeparatorChar).LastOrDefault();
                contentInfo.Add(file);
            }

            //get the files of the folders
            var folderNames = await Instance.GetSubfolderNames(rootFolder);
            foreach (var folder in folderNames)
            {
                // Names are returned flat without their folder, so equal names in different
                // folders appear as duplicates.
                var files = await FileRepository.GetFilenamesRecursively(Path.Combine(rootFolder, folder));
                foreach (var file in files)
                {
                    contentInfo.Add(file);
                }
            }

            return contentInfo;
        }

        private static string GetSeparator(int level, bool isAFile = false)
        {
            string sep = "";

            // For level 2, a folder line gets one five-space block then "|--- ", while a file line
            // gets two five-space blocks.
            if (level == 0) return sep;

            for (int i = 1; i < level; i++)
            {
                sep += "     ";
            }
            if (isAFile)
            {
                sep += "     ";
                return sep;
            }
            sep += "|--- ";
            return sep;
        }

        #endregion
    }
}
