/*
 * Turns an Inventor solid body into a triangle mesh with one surface per appearance. Faces with no
 * override, or whose appearance cannot be read, go into a single default surface that uses the
 * body's material id. Faces with an override are grouped by asset hash, and each group becomes its
 * own surface, with its material found in the scene cache or created there. Every triangle corner
 * becomes its own point, with matching UVs. Material ids are pushed onto the linker in the same
 * order as the surfaces they belong to.
 */
using amazon.lib;
using Inventor;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vimexp;

namespace Evvirel
{
    class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Set to true only at the end of the constructor, when at least one point was added; if an
        /// exception is thrown, it stays false.
        /// </summary>
        public bool isValid = false; // to get and delete empty faces
        /// <summary>
        /// Holds one material id per surface, in surface order.
        /// </summary>
        public vim.Vimexp2.vMaterialLinker m_ml; // to correct connection with material of mesh
        public bool b_f = false;

        public Mesh(SurfaceBody sbody, vimexp.Guid mat_base_id, double maxFarSceneDistSq)
        {
            try
            {
                Scene scene = Export.GetScene();
                m_ml = new vim.Vimexp2.vMaterialLinker();
                vimexp.Guid curMatId = vimexp.Guid.Empty;

                Dictionary<int, List<Face>> faceFragment = new Dictionary<int, List<Face>>();
                List<Face> defaultAppearance = new List<Face>();

                foreach (Face face in sbody.Faces)
                {
                    Asset asset = null;
                    bool isAppearance = true;
                    try
                    {
                        // Reading the face appearance can throw; in that case the body's
                        // appearance is hashed instead, and the face goes to the default group.
                        asset = face.Appearance;
                    }
                    catch (Exception)
                    {
                        asset = sbody.Appearance;
                        isAppearance = false;
                    }
                    int tmpHashName = MaterialDesc.GetAssetHash(asset);

                    if (isAppearance)
                    {
                        if (face.AppearanceSourceType == AppearanceSourceTypeEnum.kFaceOverrideAppearance ||
                           face.AppearanceSourceType == AppearanceSourceTypeEnum.kFaceOverrideLocalColor) // Custom appearance
                        {
                            // Finds or creates the material for this appearance hash. The
                            // ContainsKey guard is needed because the MaterialDesc constructor
                            // usually registers the hash itself, and a second Add would throw.
                            if ((!scene.m_mats.TryGetValue(tmpHashName, out curMatId)))
                            {
                                MaterialDesc md = new MaterialDesc(asset);
                                scene.Add(md);
                                curMatId = md.Id;
                                if (!scene.m_mats.ContainsKey(tmpHashName))
                                {
                                    scene.m_mats.Add(tmpHashName, curMatId);
                                }
                            }
                            if (faceFragment.ContainsKey(tmpHashName))
                            {
                                faceFragment[tmpHashName].Add(face);
                            }
                            else
                            {
                                List<Face> tmpFaceFragmentList = new List<Face>() { face };
                                faceFragment.Add(tmpHashName, tmpFaceFragmentList);
                            }

                        }
                        else // Use default appearance (kFaceHasNoOverrideApperance)
                        {
                            defaultAppearance.Add(face);
                        }
                    }
                    else
                    {
                        defaultAppearance.Add(face);
                    }

                }

                double[] normalArray = new double[0];
                double[] coordArray = new double[0];
                double[] uvCoord = new double[0];
                double[] uvCoord2 = new double[0];
                int[] diceVert = new int[0];

                int vertCount = 0;
                int normCount = 0;
                double twoCoordTol = 0.0;
                // Picks the smallest existing facet tolerance, so faceting reuses the finest
                // facets already computed; deviations {0.05, 0.01, 0.02} give 0.01. If there are
                // none, the tolerance stays 0.0.
                sbody.GetExistingFacetTolerances(out int nFacetSurfaces, out double[] maxDeviation);

                for (int i = 0; i < nFacetSurfaces; i++)
                {
                    twoCoordTol = i == 0 ? maxDeviation[i] : twoCoordTol > maxDeviation[i] ? maxDeviation[i] : twoCoordTol;
                }

                if (defaultAppearance.Count > 0)
                {
                    foreach (Face face in defaultAppearance)
                    {
                        normalArray = new double[0];
                        coordArray = new double[0];
                        uvCoord = new double[0];
                        uvCoord2 = new double[0];
                        diceVert = new int[0];
                        // diceVert holds 1-based vertex indices, three per triangle; each vertex
                        // has 3 coordinates and 2 UVs.
                        face.GetExistingFacetsAndTextureMap(twoCoordTol, ref vertCount, ref normCount, ref coordArray, ref normalArray, ref diceVert, ref uvCoord);

                        foreach (int vertIndex in diceVert)
                        {
                            // Indexes just counts upwards, so shared vertices are repeated;
                            // vertIndex 4 reads coordinates 9 to 11 and UVs 6 to 7.
                            this.Indexes.Add((uint)this.Indexes.Count);
                            this.AddPoint(coordArray[(vertIndex - 1) * 3], coordArray[(vertIndex - 1) * 3 + 1], coordArray[(vertIndex - 1) * 3 + 2]);
                            this.UV0.Add((float)uvCoord[(vertIndex - 1) * 2]); // point add for uv coord
                            this.UV0.Add((float)uvCoord[(vertIndex - 1) * 2 + 1]);
                        }
                    }

                    // The default surface is always surface 0, so its material is added first.
                    m_ml.data.materials.Add(mat_base_id); //Mat Base_id ==  SurfaceBody Material
                    vimexp.SurfaceDef sDef = new vimexp.SurfaceDef(); //Единый mesh без сабсетов.
                    sDef.first_face = 0;
                    // Here a surface face is a triangle of three points: 120 points give 40
                    // triangles.
                    sDef.face_count = this.NumPoints / 3 - sDef.first_face;

                    data.surfaces.Add(sDef);
                }

                foreach (KeyValuePair<int, List<Face>> frags in faceFragment)
                {
                    List<Face> facesFragment = frags.Value;
                    vimexp.SurfaceDef sDef = new vimexp.SurfaceDef();
                    // Each group starts at the number of triangles already emitted; after 40
                    // default triangles, the first group begins at 40.
                    sDef.first_face = this.NumPoints / 3;

                    foreach (Face face in facesFragment)
                    {

                        normalArray = new double[0];
                        coordArray = new double[0];
                        uvCoord = new double[0];
                        uvCoord2 = new double[0];
                        diceVert = new int[0];

                        face.GetExistingFacetsAndTextureMap(twoCoordTol, ref vertCount, ref normCount, ref coordArray, ref normalArray, ref diceVert, ref uvCoord);

                        // In this path faces that return no normals are skipped, while in the
                        // default path they are not.
                        if (normCount > 0)
                        {
                            foreach (int vertIndex in diceVert)
                            {
                                this.Indexes.Add((uint)this.Indexes.Count);
                                this.AddPoint(coordArray[(vertIndex - 1) * 3], coordArray[(vertIndex - 1) * 3 + 1], coordArray[(vertIndex - 1) * 3 + 2]);
                                this.UV0.Add((float)uvCoord[(vertIndex - 1) * 2]); // point add for uv coord
                                this.UV0.Add((float)uvCoord[(vertIndex - 1) * 2 + 1]);
                            }
                        }
                    }
                    sDef.face_count = this.NumPoints / 3 - sDef.first_face;
                    data.surfaces.Add(sDef);

                    if (scene.m_mats.TryGetValue(frags.Key, out curMatId))
                    {
                        m_ml.data.materials.Add(curMatId);
                    }
                }

                // GUIDs are computed only after all geometry and material ids have been added.
                CheckFarMesh(maxFarSceneDistSq, true);
                CalculateGuid();
                m_ml.CalculateGuid();

                if (NumPoints > 0)
                {
                    isValid = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"During creating of Mesh (surfacebody) exception ocurred: {ex.ToString()}");
            }
        }
    }
}
