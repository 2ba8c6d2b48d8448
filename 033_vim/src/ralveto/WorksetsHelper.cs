/*
 * Defines the ways worksets can be chosen for loading; the second set of names are aliases
 * carrying the same values as the first four.
 */
using System.Linq.Expressions;
using amazon.lib;
using static ralveto.Project.Props5;

#pragma warning disable CS0162


namespace ralveto
{
    public class WorksetsHelper
    {
        public enum LoadedWorksetsType
        {
            Previously,
            All,
            Selected,
            ExceptSelected,
            NoneOpen = Previously, AllOpen = All, CurrentOpen = Selected, CurrentClosed = ExceptSelected, // the worksets window's (034) names
        }
    }
}
