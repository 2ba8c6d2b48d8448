/*
 * Keeps one entry per texture id and stores each entry's encoded image bytes in a shared
 * append-only cache stream. That stream is a temp file under the app cache path, or an in-memory
 * chunked stream when no file can be opened. An entry decodes its bytes into a Texture2D only
 * while use() calls outnumber unUse() calls, and drops the texture at zero while keeping the
 * bytes. Url requests map to an id, then either answer at once when the entry is finished or queue
 * callbacks until a local file read or cached web download completes. idMap finds entries by id,
 * and map finds them by live texture for the Texture-based calls. The UI helpers release an
 * image's previous texture before assigning a new one, and OnAppQuit closes and deletes the cache
 * file.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon;
using amazon.lib;
using MindTouch.IO;
using ralveto;
using vim;
using vim.AppOp;
using Web = amazon.lib.Web;

namespace aux
{
    	#region local classes

		public class TextureCache 
		{
			/// <summary>
			/// One pending callback in one of three shapes; each public overload sets exactly one
			/// field, and response invokes every field that is non-null.
			/// </summary>
			private struct RequestAction 
			{
				public Action<Texture> texture;
				public Action<byte[]> data;
				public Action<Texture,byte[]> texture_data;
			}

			/// <summary>
			/// Number of outstanding use() calls; texture is created on the 0→1 step and released
			/// on the 1→0 step.
			/// </summary>
			private int						useTextureCounter;

			private Texture2D				texture;

			/// <summary>
			/// Passed on to texture creation; Request also folds it into the id, so readable and
			/// non-readable requests for one url get separate entries.
			/// </summary>
			private bool					noLongerReadable;

			private FilterMode				filterMode;

            /// <summary>
            /// Holds only textures currently in use: use() adds the key on first use and unUse()
            /// removes it at zero.
            /// </summary>
            private static IDictionary<Texture, TextureCache> map = new Dictionary<Texture, TextureCache>();
            /// <summary>
            /// Entries stay here until Remove(string), so an entry that failed keeps answering
            /// later requests with its error at once.
            /// </summary>
            private static IDictionary<string, TextureCache> idMap = new Dictionary<string, TextureCache>();

			/// <summary>
			/// When set, getData reads this file on every call instead of the cache stream.
			/// </summary>
			private string					permanentFileName;

			// cache
			private static Stream			_cache;			// cache stream
			private static string 			cacheFileName;  // if null we use memory cache
			private static object 			memLock =		// mem cache lock
                new object();			
			private static long 			memUsage;		// mem cache size
			private static readonly object	cacheLock =		// cache stream lock
                new object();

			/// <summary>
			/// -1 means no bytes have been stored for this entry.
			/// </summary>
			private long					pos;			// data position
			private long					lenght;			// data lenght, may be 0

			/// <summary>
			/// Callbacks waiting for a download; set to null once they have been answered.
			/// </summary>
			private List<RequestAction> 	requests;		// requests list

			#region UI extensions
			// issue #2433
			// we have texture leaks for UnityEngine.UI.Image and UnityEngine.UI.RawImage
			// after assigning of texture we should call UnuseOverrideSpriteTexture in OnDisable methods 
			// and UnUse() for video textures
			public static void UnuseOverrideSpriteTexture(Image image)
			{ 
				// Calls UnUse on the sprite's texture, then clears overrideSprite so the same
				// reference cannot be given back twice.
				if(image != null && image.overrideSprite != null)
				{
					var texture = image.overrideSprite.texture;
					if(texture != null)
						texture.UnUse();
					image.overrideSprite = null;
				}
			}

			public static void UnuseOverrideSpriteTexture(RawImage image)
			{ 
				if(image != null)
				{
					var texture = image.texture;
					if(texture != null)
						texture.UnUse();
					image.texture = null;
				}
			}

			public static void RefreshOverrideSprite(Image image, Texture texture)
			{ 
				if(texture == null)
				{
					UnuseOverrideSpriteTexture(image);
					return;
				}
				// A non-Texture2D texture, or a missing image, cannot be shown, so the caller's
				// reference is returned through UnUse.
				var texture2D = texture as Texture2D;
				if(texture2D == null || image == null)
				{
					texture.UnUse();
					return;
				}
				// Keeps one held reference per image; without this call the previous texture would
				// stay counted as in use.
				UnuseOverrideSpriteTexture(image);	// must
				image.overrideSprite = TextureHelper.CreateSprite(texture2D);
			}

			public static void RefreshOverrideSprite(RawImage image, Texture texture)
			{ 
				if(texture == null)
				{
					UnuseOverrideSpriteTexture(image);
					return;
				}

				// With no image to hold the texture, the caller's reference is returned at once.
				if(image == null)
				{
					texture.UnUse();
					return;
				}
				UnuseOverrideSpriteTexture(image);	// must
				image.texture = texture;
			}
			#endregion

			#region local methods
			/// <summary>
			/// downloaded is set once bytes are stored or a permanent file is assigned, and error
			/// once a read or download fails; Request checks error first, then downloaded, to
			/// decide between answering now and queueing.
			/// </summary>
			private bool downloaded { get; set; }
			private bool error { get; set; }

			private static Stream getCacheStream()
			{
				// The stream is created once, under cacheLock; later calls return the same
				// instance.
				lock(cacheLock)
				if(_cache == null)
				{
					string path = AppEntryPointBase.Instance.CachePath;
					if(!string.IsNullOrEmpty(path))
					{
						if(path[path.Length - 1] != Path.DirectorySeparatorChar)
							path += Path.DirectorySeparatorChar;
						// in case if we have stale instances
						for(int i=0; i < 10; i++)
						{
							// Tries tmptexturescache0.tmp through tmptexturescache9.tmp in turn. A
							// leftover file is deleted first; if it cannot be deleted, CreateNew
							// throws and the next name is tried.
							cacheFileName = Path.Combine(path, "tmptexturescache" + i + ".tmp" );
							try
							{
								if(File.Exists(cacheFileName))
									File.Delete(cacheFileName);
							}
							catch 
							{ }
							try
							{
								// FileShare.Read lets other handles read the file while this one
								// writes.
								_cache = File.Open(cacheFileName,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read);
							}
							catch 
							{ 
								continue;   // try another file name
							}
							break;
						}
					}
					// we use mem cache if we don't have c.f.
					if(_cache == null)
					{
						// A null cacheFileName marks memory mode, which setData checks for
						// memUsage and deleteCacheFile checks to skip closing.
						cacheFileName = null;
						_cache = new ChunkedMemoryStream();
					}
				}
				return _cache;
			}

			private static void deleteCacheFile()
			{
				// Only a file-backed stream is closed and deleted; a memory stream is left in
				// place.
				lock(cacheLock)
				if(_cache != null && !string.IsNullOrEmpty(cacheFileName))
				{
					try
					{
						_cache.Close();
						File.Delete(cacheFileName);
					}
					catch
					{}
					// Reset so that a later getCacheStream call opens a new file.
					_cache = null;
					cacheFileName = null;
				}
			}

			/// <summary>
			/// Returns a fresh array: the whole permanent file, or lenght bytes read from pos under
			/// cacheLock so Position and Read cannot interleave with setData. Returns null when pos
			/// is -1 or an exception is logged.
			/// </summary>
			private byte[] getData()
			{
				try
				{
					if(permanentFileName != null)
						return File.ReadAllBytes(permanentFileName);

					lock(cacheLock)
					if(pos >= 0)
					{
						Stream cache = getCacheStream();
						if(cache != null)
						{
							// should copy because data will be in use inside Compress library
							byte[] data = new byte[lenght];
							cache.Position = pos;
							cache.Read(data,0,(int)lenght);
							return data;
						}
					} 
				} 
				catch(Exception e)
				{
					DebugConsole.LogError("{0}",e);
				}
				return null;
			}

			#endregion

			#region internal methods (static)
			/// <summary>
			/// Decodes on the first use only, then counts every call, even when no texture could be
			/// made. For example, three Use calls decode once, and the third matching UnUse
			/// releases the texture.
			/// </summary>
			private Texture2D use()
			{
				if(useTextureCounter == 0)
				{
					// Without stored bytes or a permanent file, texture stays null but the counter
					// is still raised below.
					if(pos >= 0 || permanentFileName != null)
					{
						if(getCacheStream() != null)
						{
							// lazy allocation
							try
							{
								byte[] data = getData();
								if( data != null )
									texture = TextureHelper.CreateFromBytes(data, "TextureCache.cs", false, true, noLongerReadable, filterMode, TextureWrapMode.Repeat);
							}
							catch(Exception e)
							{
								if(texture != null)
								{
									useTextureCounter = 1;
									unUse();
								}
								DebugConsole.LogError("{0}",e);
							}
						}
						if(texture != null)
						{
							map.Add(texture, this);
							LocalTextureCache.Use(texture);
						}

					}
				}
				useTextureCounter++;
				return texture;
			}

			/// <summary>
			/// Forces the counter to 1 so a single unUse releases the texture however many users
			/// held it; the bytes stay cached.
			/// </summary>
			private bool remove()
			{
				// force removing in all images
				if(useTextureCounter > 0)
				{
					useTextureCounter = 1;
					return unUse();
				}
				return false;
			}

			/// <summary>
			/// Returns true only on the call that reaches zero; calls made at zero are ignored and
			/// return false.
			/// </summary>
			private bool unUse()
			{
				if(useTextureCounter > 0)
				{
					useTextureCounter--;
					if(useTextureCounter == 0)
					{
						// data will be permanently in cache
						if(texture != null)
						{
							// This class drops its reference here and passes the texture to
							// LocalTextureCache.UnUse.
							map.Remove(texture);
							LocalTextureCache.UnUse(texture);
							texture = null;
						}
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Appends at the end of the stream, so earlier blocks are never overwritten. For
			/// example, with stream length 1000 and 200 bytes of data, pos becomes 1000, lenght
			/// becomes 200, and the stream grows to 1200.
			/// </summary>
			private void setData(byte[] data)
			{
				try
				{
					Stream cache = getCacheStream();
					lock(cacheLock)
					if(cache != null)
					{
						long pos = cache.Length;
						cache.Position = pos; 
						cache.Write(data,0,data.Length);
						this.pos = pos;				// store block position
						this.lenght = data.Length;			    // store block lenght
						
						// memUsage counts only blocks held in the memory stream.
						if(string.IsNullOrEmpty( cacheFileName ))
						{
							lock (memLock)
							{
								memUsage += this.lenght;
							}
						}
					}
				}
				catch(Exception e)
				{
					DebugConsole.LogError("{0}",e);
				}
			}

			/// <summary>
			/// Bytes passed here are stored at once and marked downloaded; null leaves the entry
			/// empty for a later load.
			/// </summary>
			private TextureCache(byte[] data,FilterMode filterMode,bool noLongerReadable)
			{
				this.filterMode = filterMode;
				this.noLongerReadable = noLongerReadable;
				this.pos = -1;					// data is empty

				if(data != null)
				{
					setData(data);
					downloaded = true;
				}

			} 

			/// <summary>
			/// Each texture callback goes through use(), so every texture delivered adds one
			/// reference that the receiver must return with UnUse. Data callbacks get a fresh copy,
			/// or null.
			/// </summary>
			private void response(RequestAction actions)
			{
				if(actions.texture != null) 		// send texture
					actions.texture(use());
				if(actions.data != null) 			// send raw data
					actions.data(getData());
				if(actions.texture_data != null) 	// send texture & raw data
					actions.texture_data(use(),getData());
			}

			/// <summary>
			/// The id is the possibly escaped url up to '?' plus "nr" or "r". So "a.png?v=1" and
			/// "a.png?v=2" share one entry.
			/// </summary>
			private static async Task Request(string url,bool noLongerReadable,FilterMode filterMode,RequestAction actions)
			{
				bool isUri = url.IsUri();
				if(isUri)
					url = url.Escape();
				int index = url.IndexOf('?');
				string id = index == -1 ? url : url.Remove(index);
				id += noLongerReadable ? "nr" : "r";// use this flag for id because we have to convert it into Texture
				// An entry in error or already downloaded answers immediately; one still
				// downloading gets the callback added to its queue.
				if(idMap.ContainsKey(id))
				{
					var item = idMap[id];
					if(item.error)
					{
						item.response(actions);
						return ; 
					} 

					if(item.downloaded)
					{
						item.response(actions);
						// else update requests
					}
					else
						item.requests.Add(actions);
					return;
				}

				// Local path: loaded synchronously, and the caller is answered once whether the
				// read worked or failed.
				if(isUri == false)	// path: file:///...
				{
					var item = new TextureCache(null,filterMode,noLongerReadable);
					idMap.Add(id,item);

					// The markers file is read from its own path on every getData instead of being
					// copied into the cache.
					if(url.IndexOf(".markers_cache",StringComparison.OrdinalIgnoreCase) > 0)
					{
						// no need to read into memory - the markers texture file may be large
						// as a side effect we don't need to delete the file on application quit

						item.permanentFileName = url;
						item.downloaded = true;
					}
					else
					{
						// synchronious load
						var ri = Utils.TryIO(() =>
						{
							var data = File.ReadAllBytes(url);
							item.setData(data);
							item.downloaded = true;
						}, "TextureCache.Request", false);
						if(ri.IsOk == false)
						{
							item.error = true;
						}
					}
					item.response(actions);
				}
				else
				{
					// The entry is registered with this request queued before the first await, so
					// same-id requests made during the download join the queue instead of starting
					// another one.
					var item = new TextureCache(null,filterMode,noLongerReadable);
					idMap.Add(id,item);
					item.requests = new List<RequestAction> { actions };
					if (PlatformHelperShared.AreExtraDelaysAllowed)
						await Task.Delay(1000, ResourceGuard.App.Token); // unity blocks on and off when we initiate requests from iOS plugin

					// Yields the result info and the local path of the downloaded file; an
					// exception is mapped to a failed result with a null path.
					var (ri, path) = await Exec.App(
						"CachedDowload",
						( ctx) => Web.CachedDownloadAsync(ctx,null,url,false), // we don't need to reset progress - this request is very short
						ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), (string)null)
					);
					if(ri.IsOk == false)
					{
						item.error = true;
						// On cancellation the queue is left as is and its callbacks are never
						// invoked.
						if(ResourceGuard.App.Token.IsCancellationRequested)
							return; // don't call back on application exit
						// we also have request timeout(e.g. >5s) inside MainAsync.Main
						// so sucess is not guaranteed
						// use LogError to increase UnityTest confidence level
						UnityEngine.Debug.LogError(ri.ToString() + ", url: " + url);
					}
					else if(Utils.TryIO(() =>
						{
							var data = File.ReadAllBytes(path);
							item.setData(data);
							item.downloaded = true;
						}, "TextureCache.Request", false).IsOk == false)
					{
						item.error = true;
					}
					// requests is cleared before the loop, so any later Request for this id sees
					// downloaded or error and answers directly.
					if(item.requests != null)
					{
						var items = item.requests;
						item.requests = null;
						foreach(var it in items)
							item.response(it);
					}
				}

			}
			#endregion

			#region public interface

			/// <summary>
			/// Uses path as the id exactly as given, with no query stripping or suffix, and never
			/// starts a load; returns false for an unknown id.
			/// </summary>
			public static bool Request(string path,Action<Texture> callback)
			{
				var delegates = new RequestAction {texture = callback};

			    if (!idMap.TryGetValue(path, out var value))
			        return false;
			    
			    if(value.error)
			    {
					value.response(delegates);
					return true;
			    } 

			    if(value.downloaded)
			    {
					value.response(delegates);
					// else update requests
			    }
			    else
					value.requests.Add(delegates);
			    
			    return true;
			}

            /// <summary>
            /// Creates queued entries, keyed by the raw path, for unknown paths, and collects the
            /// paths not yet downloaded. An entry in error is therefore read again. method receives
            /// one closure that reads them all wherever method runs it.
            /// </summary>
            public static void RequestWithMethod(Action<Action> method, FilterMode filterMode, bool noLongerReadable, params string[] paths)
            {
                var workItems = new List<string>();

                foreach (var path in paths)
                {
                    if (path == null) continue;
                    TextureCache item = null;
                    if (idMap.TryGetValue(path, out item))
                    {
                        if (item.downloaded)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        item = new TextureCache(null, filterMode, noLongerReadable)
                        {
                            requests = new List<RequestAction>()
                        };
                        idMap.Add(path, item);
                    }
                    workItems.Add(path);
                }

                if (workItems.Count == 0)
                {
                    return;
                }

                // The closure re-checks downloaded, so a path listed twice is read only once when
                // the first read succeeds.
                method(() =>
                {
                    foreach (var path in workItems)
                    {
                        if (idMap.TryGetValue(path, out var item) && !item.downloaded)
                        {
                            try
                            {
                                var data = File.ReadAllBytes(path);
                                item.setData(data);
                                item.downloaded = true;
                            }
                            catch (Exception e)
                            {
                                Debug.LogError("file: " + path +" Error: "+ e);
                                item.error = true;
                            }

                            // null when the entry was made without a queue or has already been
                            // answered.
                            if (item.requests != null)
                            {
                                List<RequestAction> items = item.requests;
                                item.requests = null;
                                foreach (var it in items)
                                    item.response(it);
                            }
                        }
                    }
                });
            }
            
			/// <summary>
			/// The async load is not awaited; its exceptions go to HandleExceptions.
			/// </summary>
			public static void Request(string url,bool noLongerReadable,FilterMode filterMode,Action<Texture> action)
			{
				Request(url,noLongerReadable,filterMode,new RequestAction {texture = action}).HandleExceptions();
			}

			public static void Request(string url,bool noLongerReadable,FilterMode filterMode,Action<byte[]> action)
			{
				Request(url,noLongerReadable,filterMode,new RequestAction {data = action}).HandleExceptions();
			}

			public static void Request(string url,bool noLongerReadable,FilterMode filterMode,Action<Texture,byte[]> action)
			{
				Request(url,noLongerReadable,filterMode,new RequestAction {texture_data = action}).HandleExceptions();
			}

			/// <summary>
			/// The first Add for an id wins; later calls with the same id are ignored, even with
			/// different bytes.
			/// </summary>
			public static void Add(string id,byte[] data,FilterMode filterMode,bool noLongerReadable)
			{
				if(!idMap.ContainsKey(id))
				{
					var item = new TextureCache(data, filterMode, noLongerReadable);
					idMap.Add(id,item);
				}
			}

			/// <summary>
			/// Releases any live texture and forgets the id; the bytes remain in the cache stream.
			/// </summary>
			public static void Remove(string id)
			{
				if(id == null)
					return;
				
				if (!idMap.TryGetValue(id, out var item))
					return;
				
				// item.texture is null when nothing uses it, and then Remove(Texture) returns
				// false.
				Remove(item.texture);
				idMap.Remove(id);
			}

			public static bool Remove(Texture texture)
			{
				if(texture == null)
					return false;

			    if (!map.TryGetValue(texture, out var item))
			        return false;
			    
				item.remove();
				return true;
			}

			/// <summary>
			/// An entry in error reports false here.
			/// </summary>
			public static bool Contains(string id)
			{
				return idMap.ContainsKey(id) && idMap[id].downloaded;
			}

			/// <summary>
			/// Each non-null result must be balanced by UnUse(texture). Unknown ids and entries not
			/// yet downloaded give null.
			/// </summary>
			public static Texture	Use(string id)
			{
				if(idMap.ContainsKey(id))
				{
					var item = idMap[id];
					if(item.downloaded)
						return item.use();
				}
				return null;
			}

			/// <summary>
			/// Adds one more reference to a texture that is already in use; returns false when the
			/// texture is not in map.
			/// </summary>
			public static bool	Use(Texture texture)
			{
				if(texture == null)
					return false;
				return map.TryGetValue(texture, out var item) && item.use() != null;
			}

			/// <summary>
			/// Returns true for any known texture, whether or not this call released it.
			/// </summary>
			public static bool UnUse(Texture texture)
			{
				if(texture == null)
					return false;
				
				if (!map.TryGetValue(texture, out var item))
					return false;
				
				item.unUse();
				return true;

			}

			/// <summary>
			/// Returns a copy, so changes to it do not reach the cache.
			/// </summary>
			public static byte[] Raw(string id)
			{
				if(idMap.ContainsKey(id))
				{
					var item = idMap[id];
					if(item.downloaded)
						return item.getData();
				}
				return null;
			}

			/// <summary>
			/// Deletes only a file-backed cache; permanent files such as the markers file are not
			/// touched.
			/// </summary>
			public static void OnAppQuit()
			{
				deleteCacheFile();
			}

			public static long GetCacheMemoryUsage() 
			{
				lock(memLock)
				{
					return memUsage;
				}
			}
			#endregion
		}
		#endregion
}
