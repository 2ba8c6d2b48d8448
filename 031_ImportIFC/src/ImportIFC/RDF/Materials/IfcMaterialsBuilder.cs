/*
 * Splits an IFC item's primitive index list into runs that share one material and appends those
 * runs to the item's Materials linked list. Vertex data is a flat sequence of doubles, ten per
 * vertex, and slots 6 to 9 hold packed ambient, diffuse, specular and emissive colors. The two
 * public overloads read that data either from an in-memory array or from a binary file of doubles,
 * and both pass a lookup delegate to the private worker. The worker reads the first vertex of each
 * primitive and starts a new Materials node whenever any of its four color values differs from the
 * current run. Each node records where its run starts in the index array and how many primitives
 * it holds. During long runs the progress text gains a percentage, and it is restored at the end.
 */
using amazon.lib;
using Evvirel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ImportIFC.RDF.Materials;

/// <summary>
/// Each value is the number of indices one primitive takes in the index array, so it doubles as a
/// stride: a face takes three, a line two and a point one.
/// </summary>
public enum Primitive
{
    Face = 3,
    Line = 2,
    Point = 1
}

public class IfcMaterialsBuilder
{
    public static bool TryExtractMaterialsIntoItem(
      IfcItem ifcItem,
      long primitivesCount,
      uint[] indices,
      double[] vertices,
      Primitive primitive,
      IProgressBar progress)
    {
        // Reads vertex doubles straight from the array; the uint index is cast to int for array
        // access.
        return TryExtractMaterialsIntoItem(ifcItem, primitivesCount, indices, primitive, i => vertices[(int)i], progress);
    }

    public static bool TryExtractMaterialsIntoItem(
      IfcItem ifcItem,
      long primitivesCount,
      uint[] indices,
      Primitive primitive,
      string verticesPath,
      IProgressBar progress)
    {
        try
        {
            // The reader stays open only while the extraction runs, because the delegate seeks
            // inside it. An exception from opening the file or from the extraction itself is
            // logged and reported as false.
            using (var asBinaryReader = new BinaryReader(File.Open(verticesPath, FileMode.Open)))
            {
                return TryExtractMaterialsIntoItem(ifcItem, primitivesCount, indices, primitive, delegate(uint i)
                {
                    // Each double is eight bytes, so value i of the flat vertex data sits at byte
                    // offset i * 8.
                    asBinaryReader.BaseStream.Position = i * 8;
                    return asBinaryReader.ReadDouble();
                }, progress);
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Unable to open swap file " + verticesPath, e, null, true);
            return false;
        }
    }

    private static bool TryExtractMaterialsIntoItem(
      IfcItem ifcItem,
      long primitivesCount,
      IReadOnlyList<uint> indices,
      Primitive primitive,
      Func<uint, double> verticesSource,
      IProgressBar progress)
    {
        // Nothing to split: the item is left unchanged and the call counts as a success.
        if (primitivesCount == 0L)
        {
            return true;
        }

        // Point primitives are accepted only for point-cloud items; otherwise the item is left
        // untouched and false is returned.
        if (primitive == Primitive.Point && !ifcItem.IsPointCloud)
        {
            return false;
        }

        if (!indices.Any())
        {
            return false;
        }

        // Kept so the original progress message can be extended with a percentage and then
        // restored.
        string info = progress.GetInfo();
        // The first primitive's colors seed the first run; with ten doubles per vertex, vertex 5
        // has its ambient value at slot 56.
        double rawAmbient = verticesSource(indices[0] * 10 + 6);
        double rawDiffuse = verticesSource(indices[0] * 10 + 7);
        double rawSpecular = verticesSource(indices[0] * 10 + 8);
        double rawEmissive = verticesSource(indices[0] * 10 + 9);
        // The new chain starts with its counts at zero; the first loop iteration compares the
        // first primitive with itself and raises the count to one.
        var materials = Materials.Get(new Material(rawAmbient, rawDiffuse, rawEmissive, rawSpecular));
        // Appending at the tail keeps runs added by earlier calls for the same item, such as faces
        // and then lines, in one list.
        if (ifcItem.Materials != null)
        {
            var materialsTail = ifcItem.Materials;
            while (materialsTail.Next != null)
            {
                materialsTail = materialsTail.Next;
            }

            materialsTail.Next = materials;
        }
        else
        {
            ifcItem.Materials = materials;
        }

        var sw = Stopwatch.StartNew();
        int lastReportedPercent = 0;
        for (int i = 0; i < primitivesCount; i++)
        {
            // After five seconds the stopwatch is stopped, so its elapsed time stays above the
            // limit and every later iteration recomputes the percentage. The text changes only
            // when the whole-number percent rises.
            if (sw.ElapsedMilliseconds > 5000L)
            {
                sw.Stop();
                // For i = 250 of 1000 primitives this gives 25.
                int primitivesPercentage = (int)(((i * 100) / primitivesCount));
                if (primitivesPercentage - lastReportedPercent > 0)
                {
                    lastReportedPercent = primitivesPercentage;
                    progress.SetInfo(info + " (materials: " + lastReportedPercent + "%)", false);
                }
            }

            // The first index of primitive i sits at i times the stride; for faces, primitive 2
            // starts at indices[6].
            uint index = indices[i * (int)primitive];
            double ambient = verticesSource(index * 10 + 6);
            double diffuse = verticesSource(index * 10 + 7);
            double specular = verticesSource(index * 10 + 8);
            double emissive = verticesSource(index * 10 + 9);
            // Only an exact match, a difference below the smallest positive double, extends the
            // current run by one primitive of the given kind.
            if (Math.Abs(rawAmbient - ambient) < double.Epsilon && Math.Abs(rawDiffuse - diffuse) < double.Epsilon && Math.Abs(rawSpecular - specular) < double.Epsilon &&
                Math.Abs(rawEmissive - emissive) < double.Epsilon)
            {
                switch (primitive)
                {
                    case Primitive.Face:
                        materials.PrimitivesForFacesCount++;
                        break;
                    case Primitive.Line:
                        materials.PrimitivesForLinesCount++;
                        break;
                    case Primitive.Point:
                        materials.PrimitivesForPointsCount++;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(primitive), primitive, "Unknown type of primitives");
                }
            }
            else
            {
                // A change in any color ends the run, and the new values become the baseline for
                // the primitives that follow.
                rawAmbient = ambient;
                rawDiffuse = diffuse;
                rawSpecular = specular;
                rawEmissive = emissive;
                var material = new Material(rawAmbient, rawDiffuse, rawEmissive, rawSpecular);
                materials.Next = Materials.Get(material);
                var lengthForPrimitive = primitive switch
                {
                    Primitive.Face => materials.PrimitivesForFacesCount,
                    Primitive.Line => materials.PrimitivesForLinesCount,
                    Primitive.Point => materials.PrimitivesForPointsCount,
                    _ => throw new ArgumentOutOfRangeException(nameof(primitive), primitive, "Unknown type of primitives")
                };
                // The new run starts where the previous one ends in the index array: a face run at
                // offset 0 holding 4 faces puts the next run at 0 + 3 * 4 = 12.
                materials.Next.IndexArrayOffset = materials.IndexArrayOffset + ((int)primitive * lengthForPrimitive);
                materials = materials.Next;
                switch (primitive)
                {
                    case Primitive.Face:
                        // The primitive that opened the run is its first member.
                        materials.PrimitivesForFacesCount = 1;
                        break;
                    case Primitive.Line:
                        materials.PrimitivesForLinesCount = 1;
                        break;
                    case Primitive.Point:
                        materials.PrimitivesForPointsCount = 1;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(primitive), primitive, "Unknown type of primitives");
                }
            }
        }

        // Puts back the message captured before the loop and forces the update.
        progress.SetInfo(info, true);
        return true;
    }
}
