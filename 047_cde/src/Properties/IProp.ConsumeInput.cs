namespace Properties
{
    public partial interface IProp
    {
        // The preset editor hands each drawn property row the input it consumes (both row kinds take it).
        void ConsumeInput(input2.IReusableData inputData);
    }
}
