using System.Collections.Generic;

namespace settings.transfer
{
    /// <summary>
    /// Sorts one option type's target projects into transferable, restricted and limited lists;
    /// limited is a subset of transferable.
    /// </summary>
    public class OptionRightsValidationResult
    {
        public OptionType type { get; private set; }
        public List<ProjectWrapper> transferableTargetProjects { get; private set; }
        public List<ProjectWrapper> restrictedTargetProjects { get; private set; }
        /// <summary>
        /// If right for transfer is ALLOW_ONLY_PUBLIC or ALLOW_ONLY_YOURS -> project add here, but also stays in transferableTargetProjects collection 
        /// </summary>
        public List<ProjectWrapper> limitedTargetProjects { get; private set; }

        public OptionRightsValidationResult(OptionType type)
        {
            this.type = type;
            transferableTargetProjects = new List<ProjectWrapper>();
            restrictedTargetProjects = new List<ProjectWrapper>();
            limitedTargetProjects = new List<ProjectWrapper>();
        }
    }
}
