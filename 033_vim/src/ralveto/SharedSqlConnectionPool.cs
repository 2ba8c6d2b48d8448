/*
 * Shares one SQLite connection per database path and closes it when its reference count drops to
 * zero. GetOrCreateSharedSqlc returns the pooled wrapper for a path or opens a new one. Holders
 * add references with CopyReference and drop them with Release; the last Release removes the
 * wrapper from the pool list and disposes the connection. Each wrapper also carries three flag
 * bits behind boolean properties.
 */
using System.Collections.Generic;
using SQLite;
using System.Runtime.CompilerServices;
using System;



namespace ralveto {
    internal class SharedSqlConnectionPool {
        /// <summary>
        /// Private to the pool, so only pool code can reach the factory method that calls
        /// SharedSqlc's private constructor.
        /// </summary>
        private interface IPrivateFactory {
            SharedSqlc CreateInstance( string dbPropsPath, SharedSqlConnectionPool pool, bool createOnly, SharedSqlc.Flags initFlags );
        }

        internal class SharedSqlc {
            /// <summary>
            /// Starts at 0 and is not raised by GetOrCreateSharedSqlc; only CopyReference and
            /// ReleaseNonReferenced increase it.
            /// </summary>
            private int _refCount;
            private readonly SharedSqlConnectionPool _pool;
            private Flags _flags;

            private void SetFlag( bool set, Flags flag ) {
                if( set )
                    _flags |= flag;
                else
                    _flags &= ~flag;
            }

            public bool isExistEdit {
                get => _flags.HasFlag( Flags.ExistEdit );
                set => SetFlag( value, Flags.ExistEdit );
            }

            public bool isExistUserContent {
                get => _flags.HasFlag( Flags.ExistUserContent );
                set => SetFlag( value, Flags.ExistUserContent );
            }


            public bool isUserOnly {
                get => _flags.HasFlag( Flags.UserOnly );
                set => SetFlag( value, Flags.UserOnly );
            }

            public SQLiteConnection sqlc { get; private set; }

            public Dictionary<long, string> userAttribSheme = [];

            /// <summary>
            /// A wrapper built this way has no pool, so Release disposes its connection without
            /// touching any list.
            /// </summary>
            public SharedSqlc( SQLiteConnection sqlc ) {
                this.sqlc = sqlc;
            }

            private SharedSqlc( string dbPropsPath, SharedSqlConnectionPool pool,
                                bool createOnly, Flags initFlags ) {
                _pool = pool;
                _flags = initFlags;
                SQLiteOpenFlags openFlags =
                    SQLiteOpenFlags.ReadWrite |
                    SQLiteOpenFlags.FullMutex;
                // The database file is created only when createOnly is set; otherwise the file
                // must already exist.
                if( createOnly ) {
                    openFlags |=
                        SQLiteOpenFlags.Create;
                }
                sqlc = new( new SQLiteConnectionString( dbPropsPath, openFlags, true, storeTimeSpanAsTicks: false ) );
            }

            internal SharedSqlc CopyReference() {
                _refCount++;
                return this;
            }

            /// <summary>
            /// Raises the count before releasing, so a wrapper with count 0 goes to 1, then back to
            /// 0, and is closed, while one at 2 ends at 2 again.
            /// </summary>
            public void ReleaseNonReferenced() {
                _refCount++;
                Release();
            }

            public void Release() {
                // Any count at or below zero closes; failures while removing or disposing are
                // logged, not rethrown.
                if( --_refCount <= 0 ) {
                    try {
                        if( _pool != null ) {
                            _pool._sharedSqlcList.Remove( this );
                        }

                        // sqlc is cleared before disposal, so GetOrCreateSharedSqlc's path match
                        // no longer finds this wrapper.
                        SQLiteConnection c = sqlc;
                        sqlc = null;

                        if( c != null ) {
                            c.Dispose();
                        }
                    } catch( Exception ex ) {
                        amazon.lib.Log.Write( "Exception at SharedSqlc: [" + ex.Message + "]" );
                    }
                }
            }

            [Flags]
            internal enum Flags {
                None = 0,
                ExistEdit = 0b001,
                ExistUserContent = 0b010,
                UserOnly = 0b100
            }

            public class Factory : IPrivateFactory {
                SharedSqlc IPrivateFactory.CreateInstance( string dbPropsPath, SharedSqlConnectionPool pool,
                                                           bool createOnly, Flags initFlags ) {
                    return new( dbPropsPath, pool, createOnly, initFlags );
                }
            }
        }

        private readonly Project _project;
        private readonly List<SharedSqlc> _sharedSqlcList = [];

        public SharedSqlConnectionPool( Project project ) {
            _project = project;
        }

        internal SharedSqlc GetOrCreateSharedSqlc( string dbPropsPath, bool createOnly,
                                                   SharedSqlc.Flags initFlags ) {
            // Matches on the open connection's DatabasePath, and a closed wrapper has a null sqlc
            // so it never matches. When a wrapper is found, createOnly and initFlags are ignored
            // and its existing flags are kept.
            SharedSqlc sharedSqlc = _sharedSqlcList.Find( s => s.sqlc?.DatabasePath == dbPropsPath );
            if( sharedSqlc == null ) {
                IPrivateFactory factory = new SharedSqlc.Factory();
                sharedSqlc = factory.CreateInstance( dbPropsPath, this, createOnly, initFlags );
                _sharedSqlcList.Add( sharedSqlc );
            }
            return sharedSqlc;
        }
    }
}
