/*
 * Provides two Model comparers: one defers to IsLinkedToSameModelAndCad, the other matches file
 * paths case-insensitively. Both treat any null as unequal, even two nulls.
 */
using System;
using System.Collections.Generic;

using ralveto.DataModels;
using ralveto.Hash;

namespace Scheduler.Library.Tasks.Export;

public sealed class ModelEqualityComparer : IEqualityComparer<Model>
{
    private static ModelEqualityComparer? _instance;
    public static ModelEqualityComparer Instance => _instance ??= new ModelEqualityComparer();

    public bool Equals(Model? lhs, Model? rhs)
    {
        if (lhs == null || rhs == null)
        {
            return false;
        }

        return lhs.IsLinkedToSameModelAndCad(rhs);
    }

    public int GetHashCode(Model value)
    {
        // Combines the string hash codes of path, model name and CAD full id with an FNV-1a
        // hasher, so models that differ in any of these usually hash apart.
        Fnv1AHash32 hasher = default;
        hasher.Add(value.FilePath.GetHashCode());
        hasher.Add(value.ModelName.GetHashCode());
        hasher.Add(value.CadFullId.GetHashCode());

        return hasher.Get();
    }
}

public sealed class ModelPathEqualityComparer : IEqualityComparer<Model>
{
    private static ModelPathEqualityComparer? _instance;
    public static ModelPathEqualityComparer Instance => _instance ??= new ModelPathEqualityComparer();

    public bool Equals(Model? lhs, Model? rhs)
    {
        if (lhs == null || rhs == null)
        {
            return false;
        }

        // OrdinalIgnoreCase in both Equals and GetHashCode keeps C:\A.rvt and c:\a.rvt equal and
        // hashed alike.
        return lhs.FilePath.Equals(rhs.FilePath, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(Model m)
    {
        return m.FilePath.GetHashCode(StringComparison.OrdinalIgnoreCase);
    }
}
