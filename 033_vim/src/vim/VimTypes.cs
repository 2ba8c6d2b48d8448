using System;
using System.Runtime.InteropServices;

namespace vim
{
	public enum BcfVersionIndex
	{
		Bcf30,
		Bcf21,
		// the viewer's issue exporter names BCF 2.x so (its default export version)
		Index_2_0 = Bcf21,
	}

	public enum ColorTypeEnum
	{
		White,
		Red,
		Orange,
		Yellow,
		LightGreen,
		Green,
		LightBlue,
		Blue,
		Purple,
		Pink,
		Black,
		CT_NONE = -1, // the clash test picker's (034) name: no colour of its own (inherit)
	}

	public enum ComponentType
	{
		Props,
		Pos,
		Light,
		Materials,
	}

	public enum ExportType
	{
		Direct,
		VIA_IFC2X3,
		VIA_IFC4,
		// The Tekla plug-in's (012) names.
		VIM = Direct, IFC = VIA_IFC2X3, IFC4 = VIA_IFC4,
	}

	/// <summary>
	/// Pack = 4 fixes this layout to match a native structure, so field order and types must not
	/// change.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct FragmentPointCloud3Def
	{
		public Storage3Def storage;
		public int tree_len;
		public int verticesCount;
		public uint node_address;
	}

	public interface IMergeCadItem
	{
		void SetMappedEvvirelItem(IMergeEvvirelItem evvirelItem);
	}

	public enum IssueTrackerHostExtensionBits
	{
		ClashDetection = 1,
	}

	public enum IssueTrackerStateBits
	{
		WindowVisible = 1,
		ProjectOpen = 2,
	}

	public struct MarkerFilterPresetChanges
	{
		public MarkerFilterPreset Preset;
		public MarkerFilterPreset.Field Fields;
	}

	/// <summary>
	/// Column-major 3x4 affine matrix (m00, m10, m20 first), with the translation in m03, m13 and
	/// m23; 12 floats make 48 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Matrix4_3
	{
		public float m00;
		public float m10;
		public float m20;
		public float m01;
		public float m11;
		public float m21;
		public float m02;
		public float m12;
		public float m22;
		public float m03;
		public float m13;
		public float m23;
	}

	internal struct Native3CoordsPrototype
	{
		public double X;
		public double Y;
		public double Z;
	}

	/// <summary>
	/// Sequential layout with Pack = 4: a 48-byte matrix followed by four ints, 64 bytes in total.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct Object3Def
	{
		public Matrix4_3 matrix;
		public int tree_index;
		public int bits;
		public int fragment_index;
		public int fragment_count;

		[Flags]
		public enum Bit
		{
			Solid = 1,
		}
	}

	/// <summary>
	/// Progress bar commands; the INDETERMINATE_START and INDETERMINATE_STOP members are expected
	/// to come in pairs.
	/// </summary>
	public enum PB_command
	{
		START,
		PROGRESS,
		STEP,
		END,
		NOMESHES,
		INDETERMINATE_START,
		INDETERMINATE_STOP,
		FINISH_ERROR, // the host stopped the export with an error (021 Archicad)
		// Names the Archicad bridge (021) uses.
		BEGIN = START, PERFORM_STEP = STEP, SUCCESS = END, START_INDERMINATE = INDETERMINATE_START, END_INDERMINATE = INDETERMINATE_STOP,
	}

	public enum RevitLinksSetting
	{
		SkipBrokenLinks,
		SkipBrokenLinksAndSetToPartialFailure,
		DoNotPublishAndSetStatusToFailure,
		// the Revit plug-in's (037) names
		Skip = SkipBrokenLinks, Fail = DoNotPublishAndSetStatusToFailure,
		PartiallyFail = SkipBrokenLinksAndSetToPartialFailure, // the scheduler's (020) name
		SkipBrokenLinksAndSetPartialFailure = SkipBrokenLinksAndSetToPartialFailure, DoNotPublishAndSetFailure = DoNotPublishAndSetStatusToFailure, // the task editor's (034) names
	}
}
