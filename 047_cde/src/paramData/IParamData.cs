/*
 * Property grid entries give a key, a display string and an order number; ParamDataHelper holds
 * the order numbers of the known entry kinds.
 */
namespace paramData
{
    public static class ParamDataHelper
    {
        /// <summary>
        /// Known kinds take 0 through 9; UnknownTypeOrder is 1000, far above them, so in an
        /// ascending sort unknown kinds come after all known ones.
        /// </summary>
        public const int NameOrder              = 0;
        public const int SizeOrder              = 1;
        public const int ModifiedOrder          = 2;
        public const int UpdatedOrder           = 3;
        public const int UpdatedByOrder         = 4;
        public const int CreatedOrder           = 5;
        public const int CreatedByOrder         = 6;
        public const int DimensionOrder         = 7;
        public const int ResolutionOrder        = 8;
        public const int DescriptionOrder       = 9;
        public const int UnknownTypeOrder       = 1000;
    }

    public interface IParamData
    {
        string Key { get; }
        string ToDisplayableString();
        int OrderNumber { get; }
    }
}
