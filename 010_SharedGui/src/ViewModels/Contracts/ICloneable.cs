/*
 * Typed Clone contract. The out T lets ICloneable<Derived> serve as ICloneable<Base>.
 */
namespace SharedGui.ViewModels.Contracts;

public interface ICloneable<out T>
{
    T Clone();
}
