/*
 * Declares the three outcomes a conflict resolution can end with: canceled, resolved or skipped.
 */
using UnityEngine;
using UnityEngine.UI;

using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ralveto.db;

public enum ConflictResolveResult { Canceled, Resolved, Skipped }
