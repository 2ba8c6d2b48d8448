namespace vim {
	/// <summary>
	/// The values 0 and 1 are explicit, so keep them unchanged when adding modes.
	/// </summary>
	public enum LinesExportMode
	{
		/// <summary>
		/// В виде тел ограниченных линий.
		/// </summary>
        CompatibilityMode = 0,
        /// <summary>The Navisworks plug-in's name: lines exported as thin faces.</summary>
        Faces = CompatibilityMode,

		/// <summary>
		/// В виде конечных линий, без "строгой" привязки к вложенности по z (т.е. конечные линии экспортятся даже если они расположены за горизонтом);
		/// </summary>
        True2d = 1,

		/// <summary>
		/// The newer line export (vimexp.DefaultExportParams sets it for projects from 5.13 whose plugin supports it).
		/// </summary>
        New = 2,

		/// <summary>The Tekla plug-in's (012) name for lines exported as lines (True2d).</summary>
        Native = True2d,

		/// <summary>The AutoCAD plug-in's (011) name for lines exported as solids.</summary>
        Solid = CompatibilityMode,
        /// <summary>The task editor's (034) name: lines exported as meshes (CompatibilityMode).</summary>
        GenerateMeshes = CompatibilityMode,
	}
}
