// Stand-in for the DocumentStore library (not in the repo, not served): named documents kept as
// files in one folder, with sub-folders, written through the caller's serializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DocumentStore
{
    public interface IDataSerializer
    {
        byte[] Serialize(object data);
        T Deserialize<T>(byte[] data);
    }

    public class DocumentInfo
    {
        public long Size { get; }
        public DateTime LastModified { get; }

        public DocumentInfo(long size, DateTime lastModified)
        {
            Size = size;
            LastModified = lastModified;
        }
    }

    public interface IDocumentStore
    {
        bool Initialize();
        List<string> ListFolders(string folder);
        List<string> ListDocuments(string folder);
        bool Contains(string name);
        Stream Create(string name, bool append);
        Stream Open(string name);
        Task<byte[]> Load(string name);
        Task<T> Load<T>(string name);
        Task Save<T>(string name, T item);
        Task Move(string name, string newName);
        Task<bool> Delete(string name);
        void DeleteFolderIfEmpty(string folder);
        DocumentInfo GetDocumentInfo(string name);
    }

    /// <summary>
    /// A network share is used as the system has it mounted: the credentials are kept, not used
    /// to log on.
    /// </summary>
    public class FileDocumentStore : IDocumentStore
    {
        readonly string root;
        readonly int bufferSize;
        readonly IDataSerializer serializer;

        public NetworkCredential Credentials { get; }

        public FileDocumentStore(string path, int bufferSize, IDataSerializer serializer, NetworkCredential credentials)
        {
            root = path;
            this.bufferSize = bufferSize;
            this.serializer = serializer;
            Credentials = credentials;
        }

        public FileDocumentStore(string path, int bufferSize, string userName, string password, IDataSerializer serializer)
            : this(path, bufferSize, serializer, new NetworkCredential(userName, password))
        {
        }

        string FullName(string name) => Path.Combine(root, name);

        public bool Initialize()
        {
            try
            {
                Directory.CreateDirectory(root);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public List<string> ListFolders(string folder) => Directory.GetDirectories(FullName(folder)).Select(Path.GetFileName).ToList();

        public List<string> ListDocuments(string folder) => Directory.GetFiles(FullName(folder)).Select(Path.GetFileName).ToList();

        public bool Contains(string name) => File.Exists(FullName(name));

        public Stream Create(string name, bool append) =>
            new FileStream(FullName(name), append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize, true);

        public Stream Open(string name) =>
            new FileStream(FullName(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize, true);

        public async Task<byte[]> Load(string name)
        {
            using (var stream = Open(name))
            using (var content = new MemoryStream())
            {
                await stream.CopyToAsync(content).ConfigureAwait(false);
                return content.ToArray();
            }
        }

        public async Task<T> Load<T>(string name) => serializer.Deserialize<T>(await Load(name).ConfigureAwait(false));

        public async Task Save<T>(string name, T item)
        {
            var bytes = serializer.Serialize(item);
            using (var stream = Create(name, false))
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        public Task Move(string name, string newName)
        {
            File.Delete(FullName(newName));
            File.Move(FullName(name), FullName(newName));
            return Task.CompletedTask;
        }

        public Task<bool> Delete(string name)
        {
            try
            {
                File.Delete(FullName(name));
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        public void DeleteFolderIfEmpty(string folder)
        {
            if (!Directory.EnumerateFileSystemEntries(FullName(folder)).Any())
                Directory.Delete(FullName(folder));
        }

        public DocumentInfo GetDocumentInfo(string name)
        {
            var file = new FileInfo(FullName(name));
            return new DocumentInfo(file.Length, file.LastWriteTimeUtc);
        }
    }
}
