/*
 * Holds a width, top and bottom offsets and three flags that implement
 * IPropertiesFacadeConnection. No member does more than store the value it is given.
 */
namespace Properties
{
    public class PropertiesFacadeConnectionBase : IPropertiesFacadeConnection
    {
        public int width { get; set; }
        public int offsetTop { get; set; }
        public int offsetBot { get; set; }
        public bool hideLastInteractedButton { get; set; }
        public bool isManagerCustomPropertiesDisabled { get; set; }
        public bool disableFindObjectsButton { get; set; }

        /// <summary>
        /// Leaves every value at its default (zero or false) so a caller can set the properties one
        /// by one afterwards.
        /// </summary>
        public PropertiesFacadeConnectionBase()
        {
        }
        /// <summary>
        /// Copies each argument into the property of the same name, so a caller can fill the whole
        /// set in one call.
        /// </summary>
        public PropertiesFacadeConnectionBase(int width, int offsetTop, int offsetBot, bool hideLastInteractedButton, bool isManagerCustomPropertiesDisabled, bool disableFindObjectsButton)
        {
            this.width = width;
            this.offsetTop = offsetTop;
            this.offsetBot = offsetBot;
            this.hideLastInteractedButton = hideLastInteractedButton;
            this.isManagerCustomPropertiesDisabled = isManagerCustomPropertiesDisabled;
            this.disableFindObjectsButton = disableFindObjectsButton;
        }
    }
}
