/*
 * Tracks what changed in the scene's visual state, budgets memory, accounts for texture memory,
 * and builds smart selections for SceneBuilder. CollectChangedVisualState scopes nest through a
 * counter on the current builder, and only the outermost one flushes the cached changes and
 * refreshes the render. Strategy holds running memory totals under lock_mem, and MemReserve and
 * TextureMem add to and subtract from those totals. A TextureMem moves from estimate, through a
 * loaded buffer and an optional native handle, to a Unity texture, adjusting the counters at each
 * step. SmartSelection and SmartSelectionRW copy condition lists and append Add or Remove
 * conditions to them.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Concurrent;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;
using UnityEngine.Rendering;
using amazon.lib;
using ProtoBuf;
using protects = vim;
using messagesqueue;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using EntityID = ralveto.Project.Props5.EntityID;
using Color32 = UnityEngine.Color32;
using ralveto;
using ralveto.ProjectExtensions.CadParts;

public sealed partial class SceneBuilder
{
    //---------------------------------------------------------------------------
    internal class SelectedStatesCadData
    {
        /// <summary>
        /// Starts as an empty dictionary, so callers can add entries without a null check.
        /// </summary>
        public Dictionary<string, ArrayStates> SelectedStates { get; set; } = new();
    }

    //---------------------------------------------------------------------------
    public struct ChangedVisualState
    {
        /// <summary>
        /// Each flag marks one kind of visual change. A default instance has every flag false,
        /// which IsEmpty reports as true.
        /// </summary>
        public bool Selection;
        public bool PostSelection;
        public bool Hidden;
        public bool Color;
        public bool Transparency;
        public bool Require;
        public bool LastInteracted;
        public bool SelectionHeads;

        /// <summary>
        /// Joins the names of the set flags in declaration order. With Selection and Color set it
        /// returns "Selection, Color", and with no flags set it returns an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The separator is written only when the builder already holds text, so the result
            // never starts with a comma.
            Action<string> appendName = delegate (string str) {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(str);
            };

            if (Selection)
                appendName("Selection");
            if (PostSelection)
                appendName("PostSelection");
            if (Hidden)
                appendName("Hidden");
            if (Color)
                appendName("Color");
            if (Transparency)
                appendName("Transparency");
            if (Require)
                appendName("Require");
            if (LastInteracted)
                appendName("LastInteracted");
            if (SelectionHeads)
                appendName("SelectionHeads");

            return sb.ToString();
        }
        public bool IsEmpty { get { return !Selection && !PostSelection && !Hidden && !Color && !Transparency && !Require && !LastInteracted && !SelectionHeads; } }
        /// <summary>
        /// Each flag is combined with OR, so a flag that is set stays set. Merging in any order
        /// gives the same result, and merging the same state twice changes nothing.
        /// </summary>
        public void Merge(ChangedVisualState other)
        {
            Selection |= other.Selection;
            PostSelection |= other.PostSelection;
            Hidden |= other.Hidden;
            Color |= other.Color;
            Transparency |= other.Transparency;
            Require |= other.Require;
            LastInteracted |= other.LastInteracted;
            SelectionHeads |= other.SelectionHeads;
        }
    }
    /// <summary>
    /// Meant for a using block. Each instance increments the builder's lock counter, and nested
    /// scopes stack. Only the Dispose that brings the counter back to zero flushes the cached
    /// changes.
    /// </summary>
    public class CollectChangedVisualState: IDisposable
    {
        /// <summary>
        /// The builder is captured at construction so that Dispose decrements the same counter it
        /// incremented, even if SceneBuilder.Instance has since been replaced.
        /// </summary>
        private SceneBuilder THIS = null;
        private bool onlyBlockUpdateAndEvents = false;

        /// <summary>
        /// With onlyBlockUpdateAndEvents true, the scope still holds back flushing for enclosing
        /// scopes but never flushes itself, even when it is the last to close.
        /// </summary>
        public CollectChangedVisualState(bool onlyBlockUpdateAndEvents = false)
        {
            this.onlyBlockUpdateAndEvents = onlyBlockUpdateAndEvents;
            THIS = SceneBuilder.Instance;
            // With no current builder the scope does nothing, and Dispose also returns early
            // because THIS stays null.
            if (THIS == null)
                return;

            lock (THIS)
            {
                THIS.changedVisualStateCacheLockCounter++;
            }
        }

        public void Dispose()
        {
            if(THIS == null)
                return;

            // The counter value is copied inside the lock, so the check below uses the value this
            // Dispose produced even if another thread changes the counter afterwards.
            int counter = 0;
            lock (THIS)
            {
                THIS.changedVisualStateCacheLockCounter--;
                counter = THIS.changedVisualStateCacheLockCounter;
            }

            // Flushing needs three things: the counter reached zero, the scope is not block-only,
            // and the captured builder is still the current instance. Otherwise the cached changes
            // stay in place for a later flush.
            if(counter == 0 && !onlyBlockUpdateAndEvents && THIS == SceneBuilder.Instance)
            {
                // A selection change may leave post-selection out of step. If
                // CorrectPostSelectedFromSelected reports a correction, PostSelection is added to
                // the cache so the flush includes it.
                if (THIS.changedVisualStateCache.Selection)
                {
                    if((THIS.TreeModel as TreeModelScene).CorrectPostSelectedFromSelected())
                        THIS.changedVisualStateCache.PostSelection = true;
                }

                // An empty state is passed here. The changes gathered during the scope are in
                // changedVisualStateCache, which the previous step may have extended.
                THIS.sendChangedVisualState(new ChangedVisualState());
                SceneBuilder.RefreshRender(false);
            }
        }
    }

    //---------------------------------------------------------------------------
    private struct Strategy
    {
        public object lock_mem;                              ///< lock для доступа ко всем переменным с префиксом strategy_.
        /// <summary>
        /// Set only at the end of Init. CheckAppMem returns false until it is set, and Init does
        /// nothing once it is set.
        /// </summary>
        public bool inited;

        public long black_hidden_zone_mem;                   ///< Граница фатальной зоны памяти. Вместе с black_zone_mem - чёрная зона памяти. В чёрной зоне не выделяется память.
        public long black_zone_mem;                          ///< Граница фатальной зоны памяти. Вместе с black_hidden_zone_mem - чёрная зона памяти. В чёрной зоне не выделяется память.
        public long red_zone_mem;                            ///< Граница критической зоны памяти, когда выделять память уже опасно. Обычно отстоит от максимальной памяти на величину в несколько текстур самого большого размера, равного 8192x8192.
        public long yellow_zone_mem;                         ///< Граница зоны предупреждения памяти.
        public long max_mem;                                 ///< Максимально возможная память приложения, запрашиваемая из ОС.
        public long last_max_mem;                            ///< Максимально возможная память приложения, ограниченная памятью на момент последнего запуска.
        public long red_mem;                                 ///< Граница критической зоны памяти, когда выделять память уже опасно. Обычно отстоит от максимальной памяти на величину в несколько текстур самого большого размера, равного 8192x8192.
        /// <summary>
        /// Lower threshold set by computeRedGreenMem: yellow_zone_mem below red_mem, but never
        /// below min_mem.
        /// </summary>
        public long green_mem;
        public long min_mem;                                 ///< Минимально возможная память приложения, запрашиваемая из ОС. Приложению гарантируется доступность такой памяти всегда.
        public long max_frustum_mem;                         ///< Максимальная память для видимой области.
        public long min_frustum_mem;                         ///< Минимальная память для видимой области.
        public long cur_mem;                                 ///< Память занятая.
        public long cur_mem_real;                            ///< Память занятая, не включая кеш буферов и прочей памяти (тут уже при создании текстуры его память учтена)
        public long cur_mem_textures;                        ///< Текущая занятая память под текстуры.
        public long cur_mem_fragments;                       ///< Текущая занятая память под треугольники каднодов.
        public int cur_mem_buf;                              ///< Текущая занятая память под буфферы.
        public long cur_mem_texture_cache;                   ///< Текущая занятая память под кеширование текстур.
        public long cur_mem_texture_tracker;                 ///< Память занятая текущим генератором пневматик текстур.
        public long cur_mem_reserve;                         ///< Текущая память зарезервированная под пользователей SceneBuilder.
        public long cur_mem_static;                          ///< Текущая память под полигоны рендерера.
        public long cur_check_frustum_mem;                   ///< Для вычисления занятой памяти под кадноды, видимые в данный момент времени.
        /// <summary>
        /// Update increments this on every call. TextureMem.MemCheckFrustum compares its own tick
        /// against it so that each texture is counted once per tick.
        /// </summary>
        public volatile int cur_tick;                        ///< Для отслеживания изменения текущего кадра
        public int LowMemoryWarning_counter;
        public long LowMemoryWarning_available_mem;
        public volatile bool LowMemoryWarning_activated;     ///< анализ памяти приводит к выводу при первой же проверке

        public bool MemCurGtMax                              ///< Занятая память больше максимально возможной.
        {
            get { bool r = false; lock (lock_mem) { r = cur_mem > max_mem; } return r; }
        }

        public bool MemCurGtRed                              ///< Занятая память больше границы критической зоны.
        {
            get { bool r = false; lock (lock_mem) { r = cur_mem > red_mem; } return r; }
        }

        public void OnLowMemoryWarning(SceneBuilder builder)
        {
        }

        /// <summary>
        /// Folds the current texture-cache and texture-helper usage into the totals as deltas
        /// against the last reading. For example, if the cache was at 40 MB and now reports 50 MB,
        /// diff is 10 MB and is added to cur_mem, cur_mem_real and min_frustum_mem. Returns true if
        /// either reading changed or CheckAppMem reports a recalculation.
        /// </summary>
        public bool Update(SceneBuilder builder)
        {
            ++cur_tick;
            bool result = false;
            lock (lock_mem)
            {
                long val = (long)aux.TextureCache.GetCacheMemoryUsage();
                long diff = val - cur_mem_texture_cache;
                cur_mem_texture_cache = val;
                cur_mem += diff;
                cur_mem_real += diff;

                // min_frustum_mem moves by the same delta, the same way MemReserve shifts it for
                // reservations.
                min_frustum_mem += diff;
                result = result || (diff != 0);

                val = (long)aux.TextureHelper.GetTextureMemoryUsage();
                diff = val - cur_mem_texture_tracker;
                cur_mem_texture_tracker = val;
                cur_mem += diff;
                cur_mem_real += diff;

                min_frustum_mem += diff;
                result = result || (diff != 0);
            }

            bool onlyCheckAvailableMem = false;
            // CheckAppMem is placed before the OR so it runs even when result is already true.
            // Reversing the operands would skip it through short-circuiting.
            result = CheckAppMem(builder, onlyCheckAvailableMem) || result;
            return result;
        }

        /// <summary>
        /// Returns false before Init. When performanceQualityChanged is set, it recomputes max_mem,
        /// max_frustum_mem, red_mem and green_mem under lock_mem, clears the flag and returns true.
        /// Otherwise it returns false.
        /// </summary>
        public bool CheckAppMem(SceneBuilder builder, bool from_main_thread = false)
        {
            if(!inited) return false;

            if(performanceQualityChanged) 
            {
                lock (lock_mem)
                {
                    updateDesktopMaxMem();
                    computeRedGreenMem();
                }
                // The flag is cleared only after the limits have been recomputed, so a concurrent
                // check that sees it still set repeats the recalculation instead of skipping it.
                performanceQualityChanged = false;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Sums memUsage.all over every cad part and instance cad part whose AccessibleDraw is
        /// true. Parts that cannot be drawn add nothing.
        /// </summary>
        private long computeMemStatic(SceneBuilder builder)
        {
            long res = 0;
            foreach (var cad in builder.cads)
            {
                foreach (var cadPart in cad.cadParts)
                {
                    if (cadPart.AccessibleDraw)
                        res += cadPart.memUsage.all;
                }

                foreach (var cadPart in cad.instanceCadParts)
                {
                    if (cadPart.AccessibleDraw)
                        res += cadPart.memUsage.all;
                }
            }
            return res;
        }

        /// <summary>
        /// Derives the two thresholds from max_mem. Example: with max 1000 MB, red zone 100 MB,
        /// yellow zone 200 MB and min 75 MB, red_mem is 900 MB and green_mem is 700 MB. With max
        /// 150 MB, 150-100 is not above 75, so red_mem falls back to the midpoint (112.5 MB). Then
        /// 112.5-200 is below 75, so green_mem is (112.5+75)/2 = 93.75 MB. While max_mem exceeds
        /// min_mem, this keeps min_mem ≤ green_mem ≤ red_mem ≤ max_mem.
        /// </summary>
        private void computeRedGreenMem()
        {
            long value = max_mem - red_zone_mem;
            red_mem = (value > min_mem) ? value : (max_mem + min_mem) / 2;

            value = red_mem - yellow_zone_mem;
            green_mem = (value >= min_mem)? value : (red_mem + min_mem) / 2;
        }

        public void UpdateAfterReload(SceneBuilder builder)
        {
        }

        /// <summary>
        /// The frustum budget is two thirds of the allowed total. For example, 3 GB allowed gives
        /// max_frustum_mem of 2 GB.
        /// </summary>
        private void updateDesktopMaxMem()
        {
            long desktopMaxMem = AllowedMemoryConsumptionMem();
            max_mem = desktopMaxMem;
            max_frustum_mem = desktopMaxMem * 2 / 3;
        }

        /// <summary>
        /// Runs once. It creates lock_mem, gives allowedMemoryConsumption its default when the
        /// value is negative, clears the pending quality change, and sets the zone sizes.
        /// updateDesktopMaxMem must run before computeRedGreenMem, because the latter reads
        /// max_mem.
        /// </summary>
        public void Init(SceneBuilder builder)
        {
            if(inited) return;

            // Every member that locks lock_mem depends on this object, so Init has to run before
            // any of them.
            lock_mem = new object();

            Log.Write(String.Format("SceneBuilder: materials: {0}/{1}", MaterialMem.globalUniqueIndex, MaterialMem.globalCount));

            if (SceneBuilder.allowedMemoryConsumption < 0)
                SceneBuilder.allowedMemoryConsumption = SceneBuilder.AllowedMemoryConsumptionDefault();

            SceneBuilder.performanceQualityChanged = false;

            Log.Write(String.Format("SceneBuilder: SystemMemorySize:{0} GraphicsMemorySize:{1}", SystemInfo.systemMemorySize, SystemInfo.graphicsMemorySize));

            red_zone_mem = 100L * 1024 * 1024;
            yellow_zone_mem = 200L * 1024 * 1024;
            min_frustum_mem = 75L * 1024 * 1024;
            min_mem = min_frustum_mem;

            updateDesktopMaxMem();

            // Both totals start at min_mem, so the 75 MB floor counts as already in use before
            // anything is loaded.
            cur_mem = min_mem;
            cur_mem_real = min_mem;

            computeRedGreenMem();

            inited = true;
        }

        /// <summary>
        /// Estimates usable memory from physical memory as the estimated maximum minus a fixed 600
        /// MB floor. With 8192 MB physical, max is 6144 MB and the result is 5544 MB.
        /// </summary>
        public long AproximateMemAvailable()
        {
            long memPhisySize = strategyGetPhysicalMemory();
            long min_mem, max_mem;
            aproximateMinMaxMem(memPhisySize, out min_mem, out max_mem);

            return max_mem - min_mem;
        }

        private void aproximateMinMaxMem(long memSize, out long min_mem, out long max_mem)
        {
            // memSize is taken as megabytes. Three quarters of it is converted to bytes, using
            // long arithmetic throughout. If that falls below the 600 MB floor, as with 512 MB
            // physical (384 MB), max becomes 700 MB, so the available figure is 100 MB.
            max_mem = 3 * memSize/ 4 * 1024 * 1024;
            min_mem = 600L * 1024 * 1024;

            if (min_mem > max_mem)
            {
                max_mem = min_mem + 100L * 1024 * 1024;
            }
        }
    }

    //---------------------------------------------------------------------------
    public struct AproximateUseResources
    {
        public const int socket_nofiles = 100;
        public const int reserv_nofiles = 50;
        public const int min_mmap_nofiles = 50;

        public int db_nofiles;
        public int max_nofiles;
        public long ram;
        public long max_ram;

        public enum StateEnum { Ok, OutOfMemory, OutOfNoFiles}
        public StateEnum State
        {
            get 
            {
                // The file-handle check comes first. It compares 100 + 50 + db_nofiles + 50
                // against max_nofiles; for example, db_nofiles 60 against a limit of 256 gives 260
                // > 256, so the result is OutOfNoFiles. A limit of zero or less disables that
                // check, and the same holds for max_ram in the memory check below.
                if (max_nofiles > 0 && (socket_nofiles + min_mmap_nofiles + db_nofiles + reserv_nofiles) > max_nofiles)
                    return StateEnum.OutOfNoFiles;
                if(max_ram > 0 && ram > max_ram)
                    return StateEnum.OutOfMemory;
                return StateEnum.Ok; 
            }
        }
    }

    //---------------------------------------------------------------------------
    public class MemReserve: IDisposable
    {
        /// <summary>
        /// A MemReserve adds its size to the strategy totals on construction and removes it on
        /// Dispose or finalization. The answer callback runs once cur_mem drops below red_mem,
        /// either immediately in the constructor or later from the Updater polling loop.
        /// </summary>
        public bool Ready { get { return ready; } }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        void Dispose(bool disposing)
        {
            close();
        }
        /// <summary>
        /// Also true once the reservation has been closed (sb is null) or when the builder it was
        /// taken from is no longer the current instance. Such a reservation is then never
        /// subtracted from a newer builder.
        /// </summary>
        public bool IsDisposed { get { return sb == null || sb != Instance; } }
        /// <summary>
        /// The finalizer also releases the reservation, so counters are restored even if Dispose is
        /// never called.
        /// </summary>
        ~MemReserve()
        {
            Dispose(false);
        }
        void close()
        {
            // Closing is idempotent: sb is cleared inside the lock below, so a second close
            // returns here.
            if (IsDisposed) 
                return;

            lock (sb.strategy.lock_mem)
            {
                sb.strategy.cur_mem_reserve -= memSize;
                sb.strategy.cur_mem -= memSize;
                sb.strategy.min_frustum_mem -= memSize;
                sb = null;
            }

            // After memory is released, the current builder's revision is bumped and its thread
            // woken, so pending work can see the lower usage.
            if(SceneBuilder.Instance != null)
            {
                ++SceneBuilder.Instance.env.revision;
                SceneBuilder.Instance.thread._wakeup();
            }
        }
        /// <summary>
        /// Holds the reservation only through a weak reference, so the polling loop does not keep
        /// it alive. If the reservation is collected or disposed, the loop ends without calling the
        /// answer.
        /// </summary>
        private class Updater
        {
            System.WeakReference weak;
            public async Task update()
            {
                // Polls once per yield until update reports ready. It then yields once more,
                // rechecks disposal, and calls doAnswer.
                while (true)
                {
                    MemReserve reserve = weak.Target as MemReserve;
                    if (reserve == null || reserve.IsDisposed)
                        break;
                    if (reserve.update())
                    {
                        await Task.Yield();
                        if (reserve.IsDisposed) break;
                        reserve.doAnswer();
                        break;
                    }
                    await Task.Yield();
                }
            }
            /// <summary>
            /// Unloads everything the builder has loaded, waits timeoutSec seconds, then runs the
            /// same polling loop as update.
            /// </summary>
            public async Task clearAll(double timeoutSec)
            {
                Instance.unloadAllLoaded();
                await Task.Delay(TimeSpan.FromSeconds(timeoutSec));
                await update();
            }
            public Updater(MemReserve reserve)
            {
                weak = new System.WeakReference(reserve);
            }
        }
        protected Action<MemReserve> answer;
        protected bool ready;
        const long MB = 1024 * 1024;
        SceneBuilder sb;
        long memSize;

        /// <summary>
        /// The answer is cleared before it is invoked, so it runs at most once even if doAnswer is
        /// reached again.
        /// </summary>
        void doAnswer()
        {
            var tmpAsw = answer;
            answer = null;
            if (tmpAsw == null)
                return;
            tmpAsw(this);
        }

        /// <summary>
        /// Ready when cur_mem is below red_mem. Failing that, it is also ready when no fragment
        /// memory is counted, so a reservation too large for the red limit still completes once
        /// fragment memory reaches zero.
        /// </summary>
        bool update()
        {
            if(!IsDisposed)
            {
                lock (sb.strategy.lock_mem)
                {
                    ready = sb.strategy.cur_mem < sb.strategy.red_mem;
                    if (!ready)
                        ready = sb.strategy.cur_mem_fragments == 0;
                }
                return ready;
            }
            return false;
        }

        /// <summary>
        /// Requires SceneBuilder.Instance to be set; RequestMB checks this before calling. A
        /// negative size is clamped to zero, so the reservation never lowers the totals.
        /// </summary>
        MemReserve(long memSizeBytes, Action<MemReserve> answer)
        {
            this.answer = answer;
            if (memSizeBytes < 0)
                memSizeBytes = 0;
            sb = SceneBuilder.Instance;
            memSize = memSizeBytes;
            lock(sb.strategy.lock_mem)
            {
                sb.strategy.cur_mem_reserve += memSizeBytes;
                sb.strategy.cur_mem += memSizeBytes;
                sb.strategy.min_frustum_mem += memSizeBytes;
                // The first readiness test here uses only the red_mem limit. The fallback on zero
                // fragment memory applies only during polling.
                ready = sb.strategy.cur_mem < sb.strategy.red_mem;
            }
            // When memory is already below the limit, the answer runs synchronously, before
            // RequestMB returns.
            if (ready)
            {
                doAnswer();
            }
            else
            {
                sb.thread._wakeup();
                Updater updater = new Updater(this);
                updater.update().HandleExceptions();
            }

        }
        /// <summary>
        /// Used when there is no builder. sb stays null, so IsDisposed is true and Dispose changes
        /// no counters.
        /// </summary>
        MemReserve(Action<MemReserve> answer)
        {
            this.answer = answer;
        }

        /// <summary>
        /// The size is widened to long before it is multiplied. For example, 4096 MB is 4294967296
        /// bytes, which does not fit in an int.
        /// </summary>
        public static MemReserve RequestMB(int mb, Action<MemReserve> answer)
        {
            // Without a builder there is nothing to budget, so the answer is invoked at once and
            // the reservation is ready.
            if (SceneBuilder.Instance == null)
            {
                MemReserve res = new MemReserve(answer);
                res.ready = true;
                res.doAnswer();
                return res;
            }
            return new MemReserve(((long)mb) * MB, answer);
        }
        public static MemReserve RequestAll(Action<MemReserve> answer = null)
        {
            return RequestMB(MEMORY_ALL, answer);
        }
    } 

    //---------------------------------------------------------------------------
    private readonly struct TestFitObject
    {
        /// <summary>
        /// Pairs an entity with the minimum and maximum corners of an axis-aligned box. All fields
        /// are fixed at construction.
        /// </summary>
        public readonly EntityID entityID;
        public readonly Vector3 aabbMin;
        public readonly Vector3 aabbMax;
        public TestFitObject(EntityID entityID, Vector3 aabbMin, Vector3 aabbMax)
        {
            this.entityID = entityID;
            this.aabbMin = aabbMin;
            this.aabbMax = aabbMax;
        }
    }

    //---------------------------------------------------------------------------
    public class TextureMem
    {
        public vim.Texture3Def def;

        /// <summary>
        /// Estimates the texture's memory from its format and size. Each case multiplies the base
        /// size by 4/3 to allow for the full mip chain (1 + 1/4 + 1/16 + …).
        /// </summary>
        public TextureMem(vim.Texture3Def def)
        {
            this.def = def;
            switch (def.storage.format)
            {
                // Counted at 4 bytes per pixel. For 1024x1024 that is 4194304 bytes, times 4/3,
                // giving 5592405.
                case (int)vim.Storage3Def.Format.SF_Texture4444: memSize = (int)(def.width * def.height * 4 * 4 / 3.0); break;

                // Format value 5 uses the same estimate as 4444, and IsNative groups the two
                // together as well.
                case 5: memSize = (int)(def.width * def.height * 4 * 4/3.0); break;

                //--- DXT
                case (int)vim.Storage3Def.Format.SF_TextureDXT1:
                    // DXT1 uses 8 bytes per 4x4 block, with dimensions rounded up to whole blocks.
                    // For 1000x600 that is 250*150*8 = 300000 bytes, times 4/3 = 400000. DXT5
                    // below uses 16 bytes per block.
                    memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 8 * 4 / 3.0);
                    break;
                case (int)vim.Storage3Def.Format.SF_TextureDXT5:
                    memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 16 * 4 / 3.0);
                    break;
                case (int)vim.Storage3Def.Format.SF_TexturePVRTC2:
                case (int)vim.Storage3Def.Format.SF_TexturePVRTC4:
                {

                    // Estimated as width/8 by height/4 blocks of 8 bytes (32*2/8), with at least 2
                    // blocks in each direction. For 1024x1024 that is 128*256*8 = 262144 bytes,
                    // times 4/3 = 349525.
                    int bitsPerPixel = 32;
                    int blockPixelsW = def.width / 8;
                    int blockPixelsH = def.height / 4;
                    int compressionRatio = 2;
                    if (blockPixelsW < 2)
                        blockPixelsW = 2;
                    if (blockPixelsH < 2)
                        blockPixelsH = 2;
                    int bytes = (blockPixelsW * blockPixelsH * (bitsPerPixel * compressionRatio / 8));
                    memSize = (int)(bytes * 4 / 3.0);
                    break;
                }
                case (int)vim.Storage3Def.Format.SF_TextureASTC4x4:
                case (int)vim.Storage3Def.Format.SF_TextureASTC6x6:
                {

                    // Both ASTC block sizes use the same estimate: width/4 by height/4 blocks of 8
                    // bytes (16*4/8), with at least 2 blocks each way. For 1024x1024 that is
                    // 256*256*8 = 524288 bytes, times 4/3 = 699050.
                    int bitsPerPixel = 16;
                    int blockPixelsW = def.width / 4;
                    int blockPixelsH = def.height / 4;
                    int compressionRatio = 4;
                    if (blockPixelsW < 2)
                        blockPixelsW = 2;
                    if (blockPixelsH < 2)
                        blockPixelsH = 2;
                    int bytes = (blockPixelsW * blockPixelsH * (bitsPerPixel * compressionRatio / 8));
                    memSize = (int)(bytes * 4 / 3.0);
                    break;
                }
                default: memSize = (int)(def.width * def.height * 4 * 4 / 3.0); break;
            }
        }

        /// <summary>
        /// The estimated size in bytes. It is the amount added to and removed from cur_mem,
        /// cur_mem_textures, cur_mem_real and the frustum counter.
        /// </summary>
        private int memSize;
        private Texture2D instance;
        public byte[] buffer;
        /// <summary>
        /// Incremented by Use and decremented by UnUse. RemoveUnUsed destroys the texture only when
        /// this is zero.
        /// </summary>
        internal int useCounter = 0;
        /// <summary>
        /// The last strategy tick in which this texture was added to the frustum total.
        /// </summary>
        private int strategy_tick;
        private bool instanceCreated = false;

        public bool error = false;
        private static int _SIZEOF;

        public long VideoMemSize { get { return memSize; } }
        /// <summary>
        /// Computed on first access and cached. A value of zero means it has not been computed yet.
        /// </summary>
        public unsafe static int SIZEOF 
        { 
            get 
            {
                if (_SIZEOF == 0)
                    _SIZEOF = sizeof(vim.Texture3Def) + 16 + 24 + sizeof(int);
                return _SIZEOF;
            } 
        }
        
        public bool InstanceCreated{get{return instanceCreated;}}
        public Texture2D Instance { get { return instance; } }
        public IntPtr native = IntPtr.Zero;
        public int nativeIndex = -1;
        /// <summary>
        /// Every format except 4444 and value 5 goes through the native loader and
        /// CreateExternalTexture. Those two are decoded from the buffer with
        /// ImageConversion.LoadImage in Update.
        /// </summary>
        public bool IsNative { get { return def.storage.format != 5 && def.storage.format != (int)vim.Storage3Def.Format.SF_Texture4444; } }

        //---------------------------------------------------------------------------
        public static unsafe TextureMem[] CreateAll(CadPart cadPart)
        {
            // Chooses which texture list to read. It starts with the standard list and takes the
            // hires list when the device allows 8192-pixel textures. When DXT is supported, a
            // non-empty DXT list replaces that, and then a DXT hires list replaces it again. Later
            // choices win, and a missing list keeps the earlier choice.
            List<vim.Storage3Def> defs = cadPart.sceneDef.textures;
            if (SystemInfo.maxTextureSize >= 8192 && cadPart.sceneDef.textures_hires != null && cadPart.sceneDef.textures_hires.Count > 0)
            {
                defs = cadPart.sceneDef.textures_hires;
            }

            if (SceneBuilder.supportedTextureFormat == SupportedTextureFormat.DXT)
            {
                if (cadPart.sceneDef.textures_dxt != null && cadPart.sceneDef.textures_dxt.Count > 0)
                {
                    defs = cadPart.sceneDef.textures_dxt;
                }
                if (SystemInfo.maxTextureSize >= 8192 && cadPart.sceneDef.textures_dxt_hires != null && cadPart.sceneDef.textures_dxt_hires.Count > 0)
                {
                    defs = cadPart.sceneDef.textures_dxt_hires;
                }
            }

            if (defs != null && defs.Count > 0)
            {
                if(defs == cadPart.sceneDef.textures)
                    Log.Write("use standart textures");
                else if (defs == cadPart.sceneDef.textures_dxt)
                    Log.Write("use textures_dxt");
                else if (defs == cadPart.sceneDef.textures_pvrtc)
                    Log.Write("use textures_pvrtc");
                else if (defs == cadPart.sceneDef.textures_hires)
                    Log.Write("use textures_hires");
                else if (defs == cadPart.sceneDef.textures_dxt_hires)
                    Log.Write("use textures_dxt_hires");
            }
            // The array is sized from the total item count of the chosen lists, and filled by one
            // running index across all of them.
            int items_count = cadPart.getStorageItemsCount(defs);
            TextureMem[] res = new TextureMem[items_count];
            if (items_count > 0)
            {
                int j = 0;
                // Each storage entry points at a blob holding items_count consecutive Texture3Def
                // records. Record i is read at offset + i*size_def.
                foreach (vim.Storage3Def textureDef in defs)
                {
                    string path = cadPart.getEntryFullFileName(textureDef.blob_index);
                    FileMapManager.FileMap fileMap = SceneBuilder.THIS.fileMapManager.Use(path);
                    // One struct is reused as the read target. Because Texture3Def is an unmanaged
                    // struct, each TextureMem receives its own copy.
                    vim.Texture3Def textureDefForRead = new vim.Texture3Def();
                    int size_def = Marshal.SizeOf(typeof(vim.Texture3Def));
                    for (int i = 0; i < textureDef.items_count; ++i)
                    {
                        fileMap.Read(textureDef.offset + i * size_def, new IntPtr(&textureDefForRead), size_def);
                        res[j] = new TextureMem(textureDefForRead);
                        ++j;
                    }
                    fileMap.UnUse();
                }
            }
            return res;
        }
        /// <summary>
        /// Adds the texture to cur_check_frustum_mem only the first time it is checked in a given
        /// tick, so a texture shared by several parts is counted once per tick.
        /// </summary>
        public void MemCheckFrustum()
        {
            if(strategy_tick != SceneBuilder.THIS.strategy.cur_tick)
            {
                strategy_tick = SceneBuilder.THIS.strategy.cur_tick;
                SceneBuilder.THIS.strategy.cur_check_frustum_mem += memSize;
            }
        }

        /// <summary>
        /// Resets the tick marker, so the next MemCheckFrustum counts this texture again.
        /// </summary>
        public void ClearStrategyTick()
        {
            strategy_tick = 0;
        }

        /// <summary>
        /// Counts the texture only when it has exactly one user.
        /// </summary>
        public void MemCheckGC()
        {
            if (useCounter == 1)
            {
                SceneBuilder.THIS.strategy.cur_check_frustum_mem += memSize;
            }
        }

        /// <summary>
        /// Adds memSize to, or removes it from, cur_mem_textures and cur_mem. Load adds it, and
        /// SkipLoad, a failed Update, delete and RemoveUnUsed remove it.
        /// </summary>
        void MemInc(bool bInc)
        {
            int val = (bInc ? memSize : -memSize);
            lock (SceneBuilder.THIS.strategy.lock_mem)
            {
                SceneBuilder.THIS.strategy.cur_mem_textures += val;
                SceneBuilder.THIS.strategy.cur_mem += val;
            }
        }

        /// <summary>
        /// cur_mem_real is raised only after a texture instance is successfully created, and
        /// lowered in RemoveUnUsed.
        /// </summary>
        void MemRealInc(bool bInc)
        {
            int val = (bInc ? memSize : -memSize);
            lock (SceneBuilder.THIS.strategy.lock_mem)
            {
                SceneBuilder.THIS.strategy.cur_mem_real += val;
            }
        }

        /// <summary>
        /// Counts the stored length read from the file, not the estimated video size, because this
        /// tracks the load buffer.
        /// </summary>
        public void MemBufInc(bool bInc)
        {
            lock (SceneBuilder.THIS.strategy.lock_mem)
            {
                SceneBuilder.THIS.strategy.cur_mem_buf += bInc ? (int)def.storage.lenght : -(int)def.storage.lenght;
            }
        }
                
        public void UnUse()
        {
            useCounter--;
        }

        public void Use()
        {
            useCounter++;
        }

        /// <summary>
        /// Only a created texture with no users is released. Its Unity object and any native
        /// texture are freed, and the amounts added by Load and a successful Update are removed.
        /// </summary>
        public void RemoveUnUsed()
        {
            if (useCounter == 0 && instanceCreated == true)
            {
                GameObject.Destroy(instance);
                instance = null;
                instanceCreated = false;
                if (native != IntPtr.Zero)
                {
                    SceneBuilder_DeleteTexture(native);
                    native = IntPtr.Zero;
                }
                MemInc(false);
                MemRealInc(false);
            }
        }

        //---------------------------------------------------------------------------
        public bool Load(CadPart cadPart)
        {
            if (instanceCreated == true || buffer != null || native != IntPtr.Zero || error == true)
                return true;

            if (def.storage.lenght == 0)
            {
                error = true;
                return true;
            }

            if (!CycleBuf.AllocTextureBuf(this, (int)def.storage.lenght))
                return false;

            // Buffer and texture memory are counted before the read, so the error paths in
            // SkipLoad and Update remove exactly these amounts.
            MemBufInc(true);
            MemInc(true);

            try
            {
                using (var fileStream = (((vim.Storage)cadPart.storage).OpenEntry(cadPart.getBlobPath(def.storage.blob_index))))
                {
                    LoadTextureArgs args = new LoadTextureArgs()
                    {
                        buf = buffer
                    };

                    // The arguments are passed to the native loader by handle address, and the
                    // handle is freed immediately after the call.
                    var handle = GCHandleAlloc(args);
                    bool result = SceneBuilder_LoadTexture(((FileStream)fileStream).Handle, def.storage.offset, (int)def.storage.lenght, GCHandleAddr(handle));
                    handle.Free();

                    // A failed read is turned into an exception so that it lands in the same catch
                    // as file errors, which records the error. Update later releases the buffer.
                    if (result == false)
                        throw new Exception(String.Format("Error reading texture from file {0}", cadPart.getBlobPath(def.storage.blob_index)));
                }
            }
            catch (Exception e)
            {
                Log.Write("SceneBuilder thread: {0}", e.ToString());
                error = true;
            }

            // Native formats are queued for creation of a native texture. Update waits until
            // native is set.
            if (IsNative && !error)
            {
                SceneBuilder.THIS.threadAddForLoadNativeTexture(this);
            }

            return true;
        }

        /// <summary>
        /// Gives up on a pending load and removes the buffer and texture memory that Load counted.
        /// With asError, it reports the skipped size in MB and marks an error, so Load will not
        /// retry. Without asError, the texture can be loaded again later.
        /// </summary>
        public void SkipLoad(CadPart cadPart, bool asError)
        {
            if (instanceCreated == true || native != IntPtr.Zero || error == true)
                return;

            if (buffer != null)
            {
                MemBufInc(false);
                CycleBuf.FreeTextureBuf(this);
                MemInc(false);
                buffer = null;
            }

            if (asError)
            {
                Log.Write(String.Format("SceneBuilder Skip load big texture: {0} Mb (format:{1})", memMB(def.storage.lenght), (vim.Storage3Def.Format)def.storage.format));
                aux.LSingleton<messagesqueue.MessagesQueue>.Instance.AddSceneTextureLoadSkipMessage(memMB(def.storage.lenght), (vim.Storage3Def.Format)def.storage.format);
                error = true;
            }
        }

        /// <summary>
        /// True while a native-format buffer is loaded and still waiting for its native handle.
        /// </summary>
        public bool IsNativeCreating()
        {
            if (!IsNative || instanceCreated)
                return false;

            if (buffer != null && native == IntPtr.Zero && !error)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// True when a native-format buffer has either a native handle or an error, which means
        /// Update can finish it.
        /// </summary>
        public bool IsNativeCreated()
        {
            if (!IsNative || instanceCreated)
                return false;

            if (buffer != null)
            {
                if (native != IntPtr.Zero || error == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the texture has reached its final state (created or failed) and false
        /// while it is still waiting for a buffer or native handle. Every finishing path releases
        /// the buffer.
        /// </summary>
        public bool Update(CadPart cadPart)
        {
            if (instanceCreated == true)
                return true;

            if(error == true)
            {
                if (buffer != null)
                {
                    MemBufInc(false);
                    CycleBuf.FreeTextureBuf(this);
                    MemInc(false);
                    buffer = null;
                }
                return true;
            }

            if (buffer == null)
                return false;
            
            if (IsNative)
            {
                if(native != IntPtr.Zero)
                {
                    TextureFormat textureFormat;
                    switch (def.storage.format)
                    {
                        //--- DXT
                        case (int)vim.Storage3Def.Format.SF_TextureDXT1: textureFormat = TextureFormat.DXT1; break;
                        case (int)vim.Storage3Def.Format.SF_TextureDXT5: textureFormat = TextureFormat.DXT5; break;
                        
                        //--- PVRTC
                        case (int)vim.Storage3Def.Format.SF_TexturePVRTC2: textureFormat = TextureFormat.PVRTC_RGB2; break;
                        case (int)vim.Storage3Def.Format.SF_TexturePVRTC4: textureFormat = TextureFormat.PVRTC_RGBA2; break;

                        case (int)vim.Storage3Def.Format.SF_TextureASTC4x4: textureFormat = TextureFormat.PVRTC_RGB4; break;
                        case (int)vim.Storage3Def.Format.SF_TextureASTC6x6: textureFormat = TextureFormat.PVRTC_RGBA4; break;

                        default: textureFormat = TextureFormat.DXT1; break;
                    }


                    // Wraps the existing native texture, declared with mipmaps and linear, instead
                    // of uploading pixel data.
                    instance = Texture2D.CreateExternalTexture(def.width, def.height, textureFormat, true, true, native);
                    if (instance == null)
                    {
                        Log.Write("Can't create external texture, blob: {0}", cadPart.getBlobPath(def.storage.blob_index));
                        error = true;
                    }
                    if (!error)
                        instance.filterMode = FilterMode.Trilinear;
                    instanceCreated = true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // The 2x2 size is only a placeholder that LoadImage replaces with the decoded
                // image size. Apply builds mipmaps and drops the CPU-side copy.
                instance = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(instance, buffer))
                {
                    Log.Write("Can't load image for texture, blob: {0}", cadPart.getBlobPath(def.storage.blob_index));
                    error = true;
                } else {
                    instance.filterMode = FilterMode.Trilinear;
                    instance.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    instanceCreated = true;
                }
            }

            MemBufInc(false);
            CycleBuf.FreeTextureBuf(this);
            buffer = null;

            // On failure, any partly created texture is destroyed and the texture memory counted
            // in Load is removed. On success, the memory moves into cur_mem_real.
            if (error)
            {
                if (instance != null)
                {
                    GameObject.Destroy(instance);
                    if (native != IntPtr.Zero)
                    {
                        SceneBuilder_DeleteTexture(native);
                        native = IntPtr.Zero;
                    }
                    instance = null;
                }
                MemInc(false);
            }
            else
                MemRealInc(true);

            return true;
        }

        /// <summary>
        /// Releases any pending buffer, then forces the use count to zero, so RemoveUnUsed frees a
        /// created texture regardless of how many users it had.
        /// </summary>
        public void delete(CadPart cadPart)
        {
            if (buffer != null)
            {
                MemBufInc(false);
                CycleBuf.FreeTextureBuf(this);
                MemInc(false);
            }
            buffer = null;
            useCounter = 0;
            RemoveUnUsed();
        }
    }

    //---------------------------------------------------------------------------
    public class SmartSelection : SmartSelectionCondition
    {
        /// <summary>
        /// Replaces this selection's items, Mode and ExecLinkFoundStatus with those of other. Only
        /// SelectionCondition items are cloned, and only when asked; all other items are shared by
        /// reference.
        /// </summary>
        public void internalSet(SmartSelectionCondition other, bool cloneSelectionCondition)
        {
            base.Items.Clear();
            foreach (var item in other.Items)
            { 
                if(cloneSelectionCondition && item is SelectionCondition)
                {
                    base.Items.Add((item as SelectionCondition).Clone());
                }
                else
                {
                    base.Items.Add(item);
                }
            }
            base.Mode = other.Mode;
            base.ExecLinkFoundStatus = other.ExecLinkFoundStatus;
        }

        /// <summary>
        /// Builds a copy that shares the existing conditions. It appends an Add condition and then
        /// a Remove condition, each over a new list, so later changes to the caller's lists do not
        /// reach it. Empty or null lists add nothing. The result is the Clone of that working copy.
        /// </summary>
        public SmartSelection Copy(List<EntityID> addSelected, List<EntityID> addUnSelected)
        {
            SmartSelectionRW newSelection = new SmartSelectionRW();
            newSelection.internalSet(this, false);
            if ( addSelected != null && addSelected.Count > 0)
            {
                newSelection.Items.Add(new SelectionCondition( 
                    SelectionCondition.OperationEnum.Add,
                    new List<EntityID>( addSelected )
                ));
            }

            if (addUnSelected != null && addUnSelected.Count > 0)
            {
                newSelection.Items.Add(new SelectionCondition(
                    SelectionCondition.OperationEnum.Remove,
                    new List<EntityID>(addUnSelected)
                ));
            }

            SmartSelection result = newSelection.Clone();
            return result;
        }

        public SmartSelection(vim.SearchProto.SmartSelectionCondition s) : base(s)
        {

        }

        /// <summary>
        /// Parameterless constructor available to derived classes such as SmartSelectionRW.
        /// </summary>
        protected SmartSelection() { }

        public SmartSelection(ModeEnum mode, List<Condition> items) : base(mode, items)
        {
        }
    }

    private partial class SmartSelectionRW: SmartSelection
    {
        /// <summary>
        /// Clears only the conditions; Mode and ExecLinkFoundStatus are kept.
        /// </summary>
        public void Reset()
        {
            base.Items.Clear();
        }
        /// <summary>
        /// Adds entityIds to a trailing Add condition, creating one when the last item is not an
        /// Add. Before that, it tries to take the ids out of the adjacent Remove condition and
        /// continues with the remaining list that TryRemoveRange returns. A Remove condition left
        /// empty is dropped. For example, with items [Add{x}] the ids join that Add, and with no
        /// items a new Add holding them is appended.
        /// </summary>
        public void SelectRange(List<EntityID> entityIds)
        {
            SelectionCondition rangeCond = null;
            if (base.Items.Count > 0)
            {
                int index = base.Items.Count - 1;
                var cond = base.Items[index] as SelectionCondition;
                if (cond != null)
                {
                    if(cond.Operation == SelectionCondition.OperationEnum.Add)
                    {
                        rangeCond = cond;
                        if ( base.Items.Count > 1 )
                        {
                            index = base.Items.Count - 2;
                            var remCond = base.Items[index] as SelectionCondition;
                            if (remCond != null && remCond.Operation == SelectionCondition.OperationEnum.Remove && remCond.TryRemoveRange(entityIds, out var remaining))
                            {
                                entityIds = remaining;
                                if (remCond.Count == 0)
                                    base.Items.RemoveAt(base.Items.Count - 2);
                            }
                        }
                    }
                    else
                    {
                        // When the last item is a Remove, no existing Add is reused, so any ids
                        // left over go into a new Add appended after it.
                        var remCond = cond;
                        if (remCond.TryRemoveRange(entityIds, out var remaining))
                        {
                            entityIds = remaining;
                            if (remCond.Count == 0)
                                base.Items.RemoveAt(base.Items.Count - 1);
                        }
                    }
                }
            }

            // If nothing remains after the Remove step, no Add condition is created or extended.
            if (entityIds.Count == 0)
                return;

            if (rangeCond == null)
            {
                rangeCond = new SelectionCondition(SelectionCondition.OperationEnum.Add, new List<EntityID>() );
                base.Items.Add(rangeCond);
            }
            rangeCond.TryAddRange(entityIds, out var alreadyInContainer);
        }
    }
}
