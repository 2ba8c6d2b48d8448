/*
 * Gives each component a vimexp Guid identity and a parent of the same interface type.
 */
namespace vim.Vimexp2;

public interface IComponent
{
    global::vimexp.Guid Id      { get; }
    IComponent Parent           { get; }
}
