/*
 * Loads one CAD part's scene data from a folder storage into memory: textures, materials,
 * fragments and objects, each read as fixed-size structs from memory-mapped slices of blob files.
 * Get picks the point-cloud or regular subclass from the scene definition. The generic subclass
 * sets the storage and sizes the Materials and Objects arrays in its constructor, before Load
 * runs. Load goes in order: materials, which load textures first, then fragments, then objects,
 * and a false result from materials or fragments stops the later stages. Blob file paths are
 * resolved on demand and cached per blob index.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using amazon.lib;
using static ralveto.Project.Props5;
using ralveto.ProjectExtensions.Extensions;
using ralveto.ProjectExtensions.Fragments;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.CadParts.PointCloud;
using ralveto.ProjectExtensions.CadParts.Regular;
using ralveto.Utility;
using vim;

namespace ralveto.ProjectExtensions.CadParts
{
    public abstract class CadPart
    {
        private readonly Project.Cad _projectCad;
        private readonly Project.CadPart _projectCadPart;
        /// <summary>
        /// Loaded fragments keyed by fragment id; ids whose LoadFragment returned null get no
        /// entry, so the keys can have gaps.
        /// </summary>
        protected Dictionary<int, Fragment> Fragments { get; } = new Dictionary<int, Fragment>();
        
        protected CadPart(Project.Cad projectCad, Project.CadPart projectCadPart)
        {
            _projectCad = projectCad;
            _projectCadPart = projectCadPart;
        }
        
        public vim.Scene3Def SceneDef { get; protected set; }
        public vim.Object3Def[] Objects { get; protected set; }
        /// <summary>
        /// Read through on every access, so it reflects the latest UpdateMatrices call.
        /// </summary>
        public Transform_d CombinedMatrix => _projectCad.CombinedMatrix;
        public CoordinateSystem LinkCoordinateSystem => _projectCad.link.coordinate_system;

        protected FolderStorage3 Storage { get; set; }
        protected Material[] Materials { get; set; }
        /// <summary>
        /// One cached full path per blob index, filled by GetEntryFullFileName; a null or empty
        /// slot means not resolved yet.
        /// </summary>
        protected string[] EntryFullFileNames { get; set; }

        /// <summary>
        /// Picks the point-cloud implementation when the scene has a point-cloud record with a
        /// nonzero content hash, otherwise the regular one; this is the same test as IsPointCloud.
        /// </summary>
        public static CadPart Get(Project.Cad projectCad, Project.CadPart projectCadPart, FolderStorage3 storage)
        {
            return storage.scene3Def.point_cloud_js != null && storage.scene3Def.point_cloud_js.content_hash != 0
                ? (CadPart)new CadPartPointCloud(projectCad, projectCadPart, storage)
                : (CadPart)new CadPartRegular(projectCad, projectCadPart, storage);
        }
        
        protected abstract bool TryLoadFragments(CoordinatesSystem coordinatesSystem, Matrix4 rotation, ModelScale modelScale, ProgressWrapper progress);

        /// <summary>
        /// Applies the same transform to the CAD matrix first and then to the user matrix of the
        /// owning project CAD.
        /// </summary>
        public void UpdateMatrices(vim.UnitTransform transform)
        {
            _projectCad.UpdateCadMatrix(transform);
            _projectCad.UpdateUserMatrix(transform);
        }

        /// <summary>
        /// Returns null when the part has no scene properties.
        /// </summary>
        public string FullLocalPathByIndex(int index) => _projectCadPart.scene_props?.FullLocalPathByIndex(index);
        
        /// <summary>
        /// Materials come first because each material looks up its textures by index; stopping
        /// early leaves later arrays holding default entries.
        /// </summary>
        public void Load(CoordinatesSystem coordinatesSystem, Matrix4 rotation, ModelScale modelScale, ProgressWrapper progress)
        {
            if (!TryLoadMaterials(progress))
                return;
            if (!TryLoadFragments(coordinatesSystem, rotation, modelScale, progress))
                return;
            TryLoadObjects(progress);
        }

        public bool TryGetFragment(int index, out Fragment fragment) => Fragments.TryGetValue(index, out fragment);
        
        private bool TryLoadTextures(ProgressWrapper progress, out Texture[] textures)
        {
            // Sized by the summed items_count of all texture storages and filled through one
            // running index i, so a texture's slot is its position across storages in order, which
            // is the index materials use.
            textures = new Texture[GetStorageItemsCount(SceneDef.textures)];
            var i = 0;
            foreach (var storage in SceneDef.textures)
            {
                if (progress.IsCanceled()) return false;

                var sceneFile = GetEntryFullFileName(storage.blob_index);
                // Stream, mapping and view are disposed at the end of each storage's iteration;
                // leaveOpen true leaves closing the stream to its own using.
                using var fs = File.Open(sceneFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);
                // The view covers only this storage's slice, so record offsets below start at zero
                // within it.
                using var accessor = mmf.CreateViewAccessor(storage.offset, storage.lenght, MemoryMappedFileAccess.Read);
                var size = Marshal.SizeOf(typeof(Texture3Def));

                for (var j = 0; j < storage.items_count; ++j)
                {
                    // Record j sits at j * size bytes into the view; with a 40-byte struct, j = 2
                    // reads bytes 80 to 119.
                    accessor.Read(j * size, out Texture3Def def);
                    textures[i++] = new Texture(def);
                }
            }
            Log.Write($"Textures count: {i}");

            return true;
        }

        private bool TryLoadMaterials(ProgressWrapper progress)
        {
            if (!TryLoadTextures(progress, out var textures))
                return false;

            // j runs across all material storages, matching the array sized in SetStorage from the
            // same items_count totals.
            var j = 0;
            foreach (var storage in SceneDef.materials)
            {
                if (progress.IsCanceled()) return false;

                var sceneFile = GetEntryFullFileName(storage.blob_index);
                using var fs = File.Open(sceneFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.Inheritable, true);
                using var accessor = mmf.CreateViewAccessor(storage.offset, storage.lenght, MemoryMappedFileAccess.Read);
                
                var size = Marshal.SizeOf(typeof(Material3Def));
                for (var i = 0; i < storage.items_count; ++i)
                {
                    accessor.Read(i * size, out Material3Def def);
                    // A map index outside the texture array, negative or too large, yields a null
                    // texture instead of an exception.
                    var diffuse = def.diffuseMap_index >= 0 && def.diffuseMap_index < textures.Length ? textures[def.diffuseMap_index] : null;
                    var bump = def.normalMap_index >= 0 && def.normalMap_index < textures.Length ? textures[def.normalMap_index] : null;
                    Materials[j++] = new Material(def, diffuse, bump);
                }
            }
            Log.Write($"Materials count: {j}");
      
            return true;
        }
        
        protected string GetEntryFullFileName(int index)
        {
            // Out-of-range indexes give null instead of throwing.
            if (index < 0 || index >= EntryFullFileNames.Length)
                return null;

            var result = EntryFullFileNames[index];
            // An empty string counts as unresolved, so it is resolved again.
            if (!string.IsNullOrEmpty(result))
                return result;

            var blobPath = GetBlobPath(index);
            EntryFullFileNames[index] = this.Storage.EntryFullFileName(blobPath);

            return EntryFullFileNames[index];
        }

        protected string GetBlobPath(int index)
        {
            // Null when the index is negative, the blob list is missing, or the index is past its
            // end.
            return index < 0 || SceneDef?.blobs == null || index >= SceneDef.blobs.Count ? null : SceneDef.blobs[index].path;
        }
        
        private bool TryLoadObjects(ProgressWrapper progress)
        {
            var j = 0;
            // Objects are copied as raw structs, in storage order, into the array sized in
            // SetStorage.
            foreach (var storage in SceneDef.objs)
            {
                if (progress.IsCanceled()) return false;

                var sceneFile = GetEntryFullFileName(storage.blob_index);
                using var fs = File.Open(sceneFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);
                using var accessor = mmf.CreateViewAccessor(storage.offset, storage.lenght, MemoryMappedFileAccess.Read);

                var size = Marshal.SizeOf(typeof(Object3Def));
                for (var i = 0; i < storage.items_count; ++i)
                {
                    accessor.Read(i * size, out Object3Def def);
                    Objects[j++] = def;
                }
            }
            progress.SetObjectsCount(j);
            Log.Write($"Objects count: {j}");
            
            return true;
        }
        
        /// <summary>
        /// A null storage list counts as zero items.
        /// </summary>
        private static int GetStorageItemsCount(IEnumerable<Storage3Def> storages) => storages?.Sum(item => item.items_count) ?? 0;
    }

    public abstract class CadPart<TFragment, TFragmentDef> : CadPart where TFragment : Fragment where TFragmentDef : struct
    {
        protected CadPart(Project.Cad projectCad, Project.CadPart projectCadPart, FolderStorage3 storage)
            : base(projectCad, projectCadPart)
        {
            // The storage is set during construction, so the arrays exist before Load is called.
            SetStorage(storage);
        }

        private void SetStorage(FolderStorage3 storage)
        {
            Storage = storage;
            SceneDef = storage.scene3Def;
            // One path slot per blob, so any blob_index below blobs.Count can be cached.
            EntryFullFileNames = new string[SceneDef.blobs.Count];
            
            // Sized from summed items_count so the load loops can fill them through one running
            // index.
            Materials = new Material[GetStorageItemsCount(SceneDef.materials)];
            Objects = new Object3Def[GetStorageItemsCount(SceneDef.objs)];
        }
        
        private static int GetStorageItemsCount(IEnumerable<Storage3Def> storages) => storages?.Sum(item => item.items_count) ?? 0;
        
        /// <summary>
        /// Reads the fixed-size fragment records of each fragment storage in order; the fragment id
        /// is the record's index over all storages. Stops when canceled.
        /// </summary>
        protected override bool TryLoadFragments(CoordinatesSystem coordinatesSystem, Matrix4 rotation, ModelScale modelScale, ProgressWrapper progress)
        {
            // The total record count is reported before reading so that progress can be measured
            // against it.
            progress.SetFragmentsCount(GetStorageItemsCount(SceneDef.fragments));
            var id = 0;
            var size = Marshal.SizeOf(typeof(TFragmentDef));
            // A missing fragment list is treated as empty, so loading succeeds with no fragments.
            foreach (var storage in SceneDef.fragments ?? new List<Storage3Def>())
            {
                if (progress.IsCanceled()) return false;

                var sceneFile = GetEntryFullFileName(storage.blob_index);
                using var fs = File.Open(sceneFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var mmf = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);
                using var accessor = mmf.CreateViewAccessor(storage.offset, storage.lenght, MemoryMappedFileAccess.Read);
                // id keeps counting across storages: with storages of 3 and 2 records, the second
                // storage's records get ids 3 and 4.
                for (var i = 0; i < storage.items_count; ++i, ++id)
                {
                    if (progress.IsCanceled()) return false;
                    accessor.Read(i * size, out TFragmentDef def);
                    var fragment = LoadFragment(id, def, coordinatesSystem, rotation, modelScale);
                    // A null result still uses up its id and still calls OnFragmentLoaded, which
                    // keeps progress in step with the reported total.
                    if (fragment != null)
                        Fragments[id] = fragment;
                    OnFragmentLoaded(progress);
                }
            }
            Log.Write($"Fragments count: {id}");
            return true;
        }

        /// <summary>
        /// Builds one fragment from its record, or returns null to leave that id out of Fragments.
        /// </summary>
        protected abstract TFragment LoadFragment(int id, TFragmentDef fragmentDef, CoordinatesSystem coordinatesSystem, Matrix4 rotation, ModelScale modelScale);
        protected abstract void OnFragmentLoaded(ProgressWrapper progress);
    }
}
