/*
 * Declares EvvirelProjectTools, an internal class that has no members.
 */
using vim;
using vimexp = vim.Vimexp2;
using Rhino;
using Rhino.Geometry;

namespace Evvirel
{
	class EvvirelProjectTools
	{

	}
}
