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
        /// If right for transfer is Complete or Partially -> project add here, but also stays in transferableTargetProjects collection 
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
