/*
 * Keeps a SQLite full-text index of documents keyed by Uuid, storing a fingerprint and a category
 * for each document. The constructor opens the database and builds the schema when the file is new
 * or empty. It then prepares the search and delete statements; a file that fails this is deleted
 * and rebuilt once. Every public operation goes through one shared SerialQueue and runs its
 * synchronous SQLite work inside Task.Run. Dispose cancels pending work, waits on the queue, then
 * releases the statements and the connection.
 */
using Evvirel;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FTS.Core
{
		/// <summary>
		/// Marker attribute with no members, placed on the properties of the row classes below.
		/// </summary>
		internal class PreserveAttribute : System.Attribute {}

    public sealed class FtsConnection : IDisposable
    {
        private const string DocumentContentTableName = "DocumentContent";
        private const string DocumentTableName = "Document";
        private const string FtsDataViewName = "FtsData";

        /// <summary>
        /// Cancelled only by Dispose; its token is passed to every Task.Run, so work that has not
        /// started when it fires is cancelled instead of run, and the batch insert also checks it
        /// between documents.
        /// </summary>
        private readonly CancellationTokenSource _internalCts = new CancellationTokenSource();

        private bool _disposed = false;

        /// <summary>
        /// Every public operation is enqueued here, and Dispose waits on it before releasing the
        /// connection.
        /// </summary>
        private readonly SerialQueue _asyncQueue = new SerialQueue();
        /// <summary>
        /// Set by InitializeSqlConnection, which replaces it when the open is retried.
        /// </summary>
        private SQLiteConnection? _sql;

        /// <summary>
        /// Prepared search returning Uuid strings, built on _sql after the schema exists.
        /// </summary>
        private SimpleTypeQueryProxy<string>? _queryKeysByContentProxy;
        /// <summary>
        /// Prepared delete of a Document row by Uuid; the Document_DELETE trigger then removes its
        /// text.
        /// </summary>
        private CommandProxy? _removeContentByKeyProxy;

        internal FtsConnection(string path)
        {
            InitializeSqlConnection(path);
        }

        public void Dispose()
        {
            if (_disposed) 
                return;

            _disposed = true;

            _internalCts.Cancel();

            // The last queued operation may have failed or been cancelled above; its error is its caller's,
            // so the wait only waits for it and the release below still runs.
            try { _asyncQueue.WaitAsync().GetAwaiter().GetResult(); } catch (Exception) { }

						// Both statements are built on _sql, so they are released before the
						// connection itself.
						_queryKeysByContentProxy?.Dispose();
						_removeContentByKeyProxy?.Dispose();
            _sql?.Dispose();
        }

        /// <summary>
        /// Maps the rowid and content columns of the FTS table.
        /// </summary>
        class DocumentContent
        {
            [Column("rowid")]
            public int Id { get; set; }

            [Column("content")]
            public string? Content { get; set; }
        }

        /// <summary>
        /// Row of the Document table; the attributes mirror the columns created in InitDb, and
        /// GetAllFingerprintsAsync returns these rows as fingerprints.
        /// </summary>
        class Document : IFtsDocumentFingerprint
        {
						[Preserve, PrimaryKey, NotNull] public int Id { get; set; }
						[Preserve] public int Category { get; set; }
						[Preserve, NotNull, Unique, Indexed(Unique = true)] public string Uuid { get; set; }
						[Preserve, NotNull] public long Fingerprint { get; set; }
        }

        /// <summary>
        /// Insert shape for the FtsData view, matched by class name; the writers never set Id, and
        /// the view's INSTEAD OF INSERT trigger never reads it.
        /// </summary>
        class FtsData
        {
						[Preserve] public int Id { get; set; }
						[Preserve] public int Category { get; set; }
						[Preserve] public string Uuid { get; set; }
						[Preserve] public long Fingerprint { get; set; }
						[Preserve] public byte[]? Content { get; set; }
        }

        /// <summary>
        /// depth counts attempts: a failure at depth 0 deletes the file and retries once, and a
        /// failure at depth 1 throws a new error.
        /// </summary>
        private void InitializeSqlConnection(string path, int depth = 0)
        {
            try
            {
                _sql = new SQLiteConnection(path, true);

                // The connection is opened first, so a new database file can exist yet be empty;
                // both cases get the schema.
                if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
                {
                    // create db 
                    InitDb(_sql);
                }

                // A document can match through several joined rows, so DISTINCT keeps each Uuid
                // once.
                string selectUuid = $"SELECT DISTINCT {DocumentTableName}.Uuid FROM {DocumentTableName} JOIN {DocumentContentTableName} ON {DocumentTableName}.Id = {DocumentContentTableName}.rowid WHERE {DocumentContentTableName} MATCH ?";
                _queryKeysByContentProxy = new SimpleTypeQueryProxy<string>(_sql, selectUuid);

                _removeContentByKeyProxy = new CommandProxy(_sql, $"DELETE FROM {DocumentTableName} WHERE {DocumentTableName}.Uuid = ?");
            }
            catch (SQLiteException sqex)
            {
                // A file that cannot be opened is not deleted; the original error goes to the
                // caller.
                if (sqex.Result == SQLite3.Result.CannotOpen)
                    throw;

                if (depth > 0)
                    throw SQLiteException.New(SQLite3.Result.Error, "Unable create cache database file: " + sqex.Message);
                else
                {
                    // delete and repeat
                    if (System.IO.File.Exists(path))
                    {
                        // The failed connection is closed before its file is deleted and the open
                        // is retried.
                        _sql?.Dispose();
                        System.IO.File.Delete(path);
                    }
                    InitializeSqlConnection(path, depth + 1);
                }
            }
        }

        private static void InitDb(SQLiteConnection sql)
        {
            // SQLite accepts an encoding change only before the database content is created, so
            // this runs first.
            sql.Execute("PRAGMA encoding = \"UTF-8\";");

            // The UNIQUE Uuid column is the ON CONFLICT (Uuid) target used by the view's insert
            // trigger.
            sql.Execute($@"CREATE TABLE {DocumentTableName} (
                Id INTEGER PRIMARY KEY NOT NULL,
                Category INTEGER NOT NULL,
                Uuid TEXT UNIQUE NOT NULL,
                Fingerprint INTEGER NOT NULL
                );");

            sql.Execute($"CREATE UNIQUE INDEX DocumentUuid ON {DocumentTableName}(Uuid);");

            // The FTS4 table holds the searchable text; its rowid links to Document.Id, and
            // unicode61 with remove_diacritics=2 lets matches ignore accents.
            sql.Execute($"CREATE VIRTUAL TABLE {DocumentContentTableName} USING fts4({"tokenize=unicode61 \"remove_diacritics=2\""})");

            // Deleting a Document row removes its text, so removal by key only has to touch
            // Document.
            sql.Execute($@"CREATE TRIGGER Document_DELETE AFTER DELETE ON {DocumentTableName}
                BEGIN
                    DELETE FROM {DocumentContentTableName} WHERE rowid = OLD.Id;
                END;");

            sql.Execute($@"CREATE VIEW {FtsDataViewName} AS
                    SELECT {DocumentTableName}.Id AS Id, {DocumentTableName}.Category, {DocumentTableName}.Uuid, {DocumentTableName}.Fingerprint, {DocumentContentTableName}.Content
                    FROM {DocumentTableName} JOIN {DocumentContentTableName} ON {DocumentTableName}.Id = {DocumentContentTableName}.rowid;");

            // Inserting into the view is the add-or-update path. For a known Uuid the subquery
            // yields its Id, the text is replaced at that rowid, and only Fingerprint is updated,
            // so Category keeps its first value. For a new Uuid the subquery yields NULL, so
            // SQLite assigns the content rowid, and then a new Document row is inserted.
            sql.Execute($@"CREATE TRIGGER {FtsDataViewName}_INSERT INSTEAD OF INSERT ON {FtsDataViewName}
                BEGIN
                    INSERT OR REPLACE INTO {DocumentContentTableName}(rowid, Content) VALUES ((SELECT Id FROM {DocumentTableName} WHERE {DocumentTableName}.Uuid = NEW.Uuid), NEW.Content);
                    INSERT INTO {DocumentTableName}(Category, Uuid, Fingerprint) VALUES (NEW.Category, NEW.Uuid, NEW.Fingerprint)
                        ON CONFLICT (Uuid) DO UPDATE SET Fingerprint = NEW.Fingerprint;
                END;");
        }

        /// <summary>
        /// Returns the Uuids whose text matches; the argument is wrapped in single quotes before it
        /// is bound to the MATCH placeholder.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetKeysByContentAsync(string text, CancellationToken token = default)
        {
            return await _asyncQueue.Enqueue(async () =>
            {
                return await Task.Run(() => _queryKeysByContentProxy!.With($"'{text}'").ToList(), _internalCts.Token)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes one document by Uuid; an unknown key deletes nothing.
        /// </summary>
        public async Task RemoveByKeyAsync(string key, CancellationToken token = default)
        {
            await _asyncQueue.Enqueue(async () =>
                {
                    await Task.Run(() => _removeContentByKeyProxy!.With(key), _internalCts.Token).ConfigureAwait(false);
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// All deletes share one transaction; if any of them throws, the earlier ones are rolled
        /// back and the error goes to the caller.
        /// </summary>
        public async Task RemoveByKeyAsync(IReadOnlyList<string> keys, CancellationToken token = default)
        {
            await _asyncQueue.Enqueue(async () =>
                {
                    await Task.Run(() => {
                        _sql!.BeginTransaction();

                        try
                        {
                            foreach (string key in keys)
                                _removeContentByKeyProxy!.With(key);

                            _sql.Commit();
                        }
                        catch (Exception)
                        {
                            _sql.Rollback();
                            throw;
                        }
                    }, _internalCts.Token).ConfigureAwait(false);
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Writes through the FtsData view, whose trigger turns the insert into an add or an update
        /// by Uuid.
        /// </summary>
        public async Task AddOrUpdateAsync(IFtsDocument ftsDocument, CancellationToken token = default)
        {
            await _asyncQueue.Enqueue(async () =>
                {
                    await Task.Run(() => {
                        FtsData ftsData = new FtsData
                        {
                            Category = ftsDocument.Category,
                            Uuid = ftsDocument.Uuid,
                            Fingerprint = ftsDocument.Fingerprint,
                            Content = ftsDocument.Content,
                        };
                        _sql!.Insert(ftsData);
                    }, _internalCts.Token)
                        .ConfigureAwait(false);
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The whole list is one transaction. Cancellation is checked before each document and only
        /// ends the loop, so rows already inserted are still committed: with three documents and
        /// cancellation after the second, two are stored. An exception rolls back all of them.
        /// </summary>
        public async Task AddOrUpdateAsync(IReadOnlyList<IFtsDocument> source, CancellationToken token = default)
        {
            await _asyncQueue.Enqueue(async () =>
                {
                    await Task.Run(() => {
                        _sql!.BeginTransaction();
                        try
                        {
                            // A single row object is reused, and its fields are overwritten for
                            // each document.
                            FtsData ftsData = new FtsData();

                            foreach (var ftsDocument in source)
                            {
                                if (_internalCts.IsCancellationRequested || token.IsCancellationRequested)
                                    break;

                                ftsData.Category = ftsDocument.Category;
                                ftsData.Uuid = ftsDocument.Uuid;
                                ftsData.Fingerprint = ftsDocument.Fingerprint;
                                ftsData.Content = ftsDocument.Content;
                                _sql!.Insert(ftsData);
                            }
                            _sql.Commit();
                        }
                        catch (Exception)
                        {
                            _sql!.Rollback();
                            throw;
                        }
                    }, _internalCts.Token).ConfigureAwait(false);
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reads every Document row, without its text, and returns each as a fingerprint.
        /// </summary>
        public async Task<IReadOnlyList<IFtsDocumentFingerprint>> GetAllFingerprintsAsync(CancellationToken token = default)
        {
            return await _asyncQueue.Enqueue(async () =>
            {
                return await Task.Run(() => _sql!.Table<Document>().ToList(), _internalCts.Token).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
    }
}
