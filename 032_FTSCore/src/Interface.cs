/*
 * Declares the shapes the index stores. A fingerprint carries Uuid, Fingerprint and Category, and
 * a document adds the content bytes. FtsDoc is a fixed implementation built from a key, content
 * and fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FTS.Core
{
    public interface IFtsDocument : IFtsDocumentFingerprint
    {
        byte[]? Content { get; }
    }

    public interface IFtsDocumentFingerprint
    {
        string? Uuid { get; }
        long Fingerprint { get; }
        int Category { get; }
    }

    public class FtsDoc : IFtsDocument
    {
        public long Fingerprint { get; }

        public byte[]? Content { get; }

        public string? Uuid { get; }

        /// <summary>
        /// Always 0, because FtsDoc has no way to set a category.
        /// </summary>
        public int Category => 0;

        public FtsDoc(string key, byte[]? content, long fingerPrint)
        {
            Fingerprint = fingerPrint;
            Content = content;
            // The key becomes the Uuid that documents are matched, updated and removed by.
            Uuid = key;
        }
    }

    public interface IFtsDbConnection : IDisposable
    {
        Task<IEnumerable<string>> GetKeysByContentAsync(string content, CancellationToken token = default);
        Task RemoveByKeyAsync(string key, CancellationToken token = default);
        Task AddOrUpdateAsync(IFtsDocument source, CancellationToken token = default);
        Task AddOrUpdateAsync(IEnumerable<IFtsDocument> source, CancellationToken token = default);
        Task<IEnumerable<IFtsDocumentFingerprint>> GetAllFingerprintsAsync(CancellationToken token = default);
    }
}
