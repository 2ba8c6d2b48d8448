/*
 * Adapts VimedTreeNode to the generic TreeTraverser base, which receives one root or a sequence of
 * roots and gets each node's children from its childs collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text.Json;
using Evvirel;

using SysConsole=System.Console;
using SysConsoleColor=System.ConsoleColor;
using SysStopwatch=System.Diagnostics.Stopwatch;

namespace vim{
	public class VimedTreeNodeTraverser : TreeTraverser<VimedTreeNode> {
		public VimedTreeNodeTraverser(VimedTreeNode root) : base(Yield(root)) { }
		public VimedTreeNodeTraverser(IEnumerable<VimedTreeNode> roots) : base(roots) { }
		protected override IEnumerable<VimedTreeNode> GetChildren(VimedTreeNode item) => item.childs;
	}
}
