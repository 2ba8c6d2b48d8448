/*
 * Turns a drainage-string XML node into meshes: pit children become PitData with a placement
 * matrix, pipe children become PipeData whose two ends are located on those pits, and a data_3d
 * child becomes the underlying string mesh. Each Process method scans only the node's direct
 * children for its kind and reports through its return value whether anything was built. Pipes
 * look up pits in the list that ProcessPits fills, so ProcessPits must run before ProcessPipes on
 * the same instance, or pipe ends are never placed from pits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Import12d
{
	/// <summary>
	/// Reads one pipe node and places its two ends against the pits parsed so far; each end's
	/// height is its invert plus half the diameter, so invert 10.0 with diameter 0.6 gives 10.3.
	/// </summary>
	class PipeData
	{
		/// <summary>
		/// Read from a direct child element, unlike the other values, which come from name/value
		/// pairs anywhere below the node.
		/// </summary>
		public int Number_of_pipes = 0;

		string calculated_us_pit_name;
		string calculated_ds_pit_name;
		/// <summary>
		/// Stays -1 when no index is given; usable values are 1-based positions in the pit list.
		/// </summary>
		int us_pit_index = -1;
		int ds_pit_index = -1;
		public double Diameter = 0.0;

		double invert_us = 0.0;
		double invert_ds = 0.0;
		public vim.Vector3d Us_point = new();
		public vim.Vector3d Ds_point = new();

		public PipeData(XmlNode node, List<PitData> pitDatas)
		{
			int i_val;
			if (Utils.FindIntProperty(node, "number_of_pipes", out i_val))
				Number_of_pipes = i_val;

			double d_val;
			if (Utils.FindDoubleAttribute(node, "diameter", out d_val))
				Diameter = d_val;

			string s_val;
			if (Utils.FindStringAttribute(node, "calculated us pit name", out s_val))
				calculated_us_pit_name = s_val;
			if (Utils.FindStringAttribute(node, "calculated ds pit name", out s_val))
				calculated_ds_pit_name = s_val;

			if (Utils.FindIntAttribute(node, "data us pit index", out i_val))
				us_pit_index = i_val;
			if(Utils.FindIntAttribute(node, "data ds pit index", out i_val))
				ds_pit_index = i_val;

			if(Utils.FindDoubleAttribute(node, "invert ds", out d_val))
				invert_ds = d_val;
			if (Utils.FindDoubleAttribute(node, "invert us", out d_val))
				invert_us = d_val;

			foreach (var pitData in pitDatas)
			{
				// If any pit has no name and both inverts are non-zero, both ends come from the
				// 1-based pit indexes and the loop ends, provided both indexes fall within the list.
				if (string.IsNullOrEmpty(pitData.PitName) && invert_ds != 0.0 && invert_us != 0.0
					&& us_pit_index >= 1 && pitDatas.Count >= us_pit_index && ds_pit_index >= 1 && pitDatas.Count >= ds_pit_index)
				{
					Us_point = new vim.Vector3d(pitDatas[us_pit_index - 1].x, pitDatas[us_pit_index - 1].y, invert_us + Diameter / 2.0);
					Ds_point = new vim.Vector3d(pitDatas[ds_pit_index - 1].x, pitDatas[ds_pit_index - 1].y, invert_ds + Diameter / 2.0);
					return;
				}
				// With no upstream name, both ends come from the 1-based indexes once both fit
				// within the list.
				if (null == calculated_us_pit_name && invert_ds != 0.0 && invert_us != 0.0 && us_pit_index >= 1 && ds_pit_index >= 1 && pitDatas.Count >= us_pit_index && pitDatas.Count >= ds_pit_index)
				{
					Us_point = new vim.Vector3d(pitDatas[us_pit_index - 1].x, pitDatas[us_pit_index - 1].y, invert_us + Diameter / 2.0);
					Ds_point = new vim.Vector3d(pitDatas[ds_pit_index - 1].x, pitDatas[ds_pit_index - 1].y, invert_ds + Diameter / 2.0);
					return;
				}

				// Otherwise pits are matched by name; a later pit with the same name overwrites an
				// earlier match, and a pit matching both names sets only the upstream end.
				if (null != calculated_us_pit_name && calculated_us_pit_name == pitData.PitName)
					Us_point = new vim.Vector3d(pitData.x, pitData.y, invert_us + Diameter / 2.0);
				else if (null != calculated_ds_pit_name && calculated_ds_pit_name == pitData.PitName)
					Ds_point = new vim.Vector3d(pitData.x, pitData.y, invert_ds + Diameter / 2.0);
			}
		}
	}

	/// <summary>
	/// Reads one pit node; m rotates about the vertical axis by pit_angle and puts the pit's centre
	/// at mid-height between z and its bottom.
	/// </summary>
	class PitData
	{
		public double Diameter = 0.0;
		public double Width = 0.0;
		double pit_angle = 0.0;
		public double Hgl = 0.0;
		public double sump_level = 0.0;
		public double x = 0.0;
		public double y = 0.0;
		double z = 0.0;
		public double Heigth = 0.0;
		public double Setout_z = 0.0;
		public string? PitName;
		public int Us_pit_index = -1;
		public int Ds_pit_index = -1;
		public ralveto.Matrix4 m { get; private set; }
		
		public PitData(XmlNode node)
		{
			m = new ralveto.Matrix4(false);

			string s_val;
			if (Utils.FindStringProperty(node, "name", out s_val))
				PitName = s_val;

			int i_val;
			if (Utils.FindIntAttribute(node, "data us pit index", out i_val))
				Us_pit_index = i_val;
			if (Utils.FindIntAttribute(node, "data ds pit index", out i_val))
				Ds_pit_index = i_val;

			double d_val;
			if (Utils.FindDoubleAttribute(node, "setout z", out d_val))
				Setout_z = d_val;

			if (Utils.FindDoubleProperty(node, "diameter", out d_val))
				Diameter = d_val;
			if (Utils.FindDoubleProperty(node, "width", out d_val))
				Width = d_val;
			if (Utils.FindDoubleProperty(node, "pit_angle", out d_val))
				pit_angle = d_val;
			if (Utils.FindDoubleProperty(node, "hgl", out d_val))
				Hgl = d_val;
			if (Utils.FindDoubleProperty(node, "sump_level", out d_val))
				sump_level = d_val;
			if (Utils.FindDoubleProperty(node, "x", out d_val))
				x = d_val;
			if (Utils.FindDoubleProperty(node, "y", out d_val))
				y = d_val;
			if (Utils.FindDoubleProperty(node, "z", out d_val))
				z = d_val;

			// The bottom is the sump level, or hgl when sump_level is zero: z 100 with hgl 97 and
			// no sump gives 3, while sump 95 gives 5.
			Heigth = sump_level == 0.0 ? z - Hgl : z - sump_level;
			m.BuildRotation(new vim.Vector3d(0.0, 0.0, 1.0), pit_angle);
			// With z 100 and height 5 the centre sits at 97.5.
			m.SetPosition(new vim.Vector3d(x, y, z - Heigth / 2.0), true);
		}
	}

	/// <summary>
	/// Keeps the drainage node and the pit and pipe data parsed from it; _pitDatas and _pipeDatas
	/// are appended to on every call, so calling ProcessPits twice lists each pit twice.
	/// </summary>
	class StringDrainage
	{
		XmlNode _stringDrainage;
		Scene _scene;

		Dictionary<XmlNode,Mesh> _pits;
		Dictionary<XmlNode, Mesh> _pipes;

		Mesh _underlyingStringMesh;

		List<PitData> _pitDatas = new List<PitData>();
		List<PipeData> _pipeDatas = new List<PipeData>();

		public StringDrainage(XmlNode string_drainage, Scene scene)
		{ 
			_stringDrainage = string_drainage;
			_scene = scene;
		}

		/// <summary>
		/// Uses only the first data_3d child; with none it returns false and a null mesh.
		/// </summary>
		public bool ProcessUnderlyingString(out Mesh _underlyingStringMesh) 
		{
			_underlyingStringMesh = null;
			foreach (XmlNode _node in _stringDrainage)
			{
				if (_node.Name == "data_3d")
				{
					var _material = new Material(_stringDrainage);
					_underlyingStringMesh = new Mesh(_node, XML12d_ElementType.StringDrainage, _material);

					return true;
				}
			}
			return false;
		}
		public bool ProcessPits(out Dictionary<XmlNode, Mesh> _pits)
		{
			// Every pit child gets a mesh keyed by its node, and its PitData is also kept so
			// ProcessPipes can locate pipe ends.
			_pits = new Dictionary<XmlNode, Mesh>();
			foreach (XmlNode _node in _stringDrainage)
			{
				if (_node.Name == "pit")
				{
					var _material = new Material(_stringDrainage);
					var pitdata = new PitData(_node);
					_pitDatas.Add(pitdata);
					Mesh _mesh = new Mesh(pitdata, _material);
					_pits.Add(_node, _mesh);
				}
			}
			
			return _pits.Any();
		}
		public bool ProcessPipes(out Dictionary<XmlNode, Mesh> _pipes)
		{
			_pipes = new Dictionary<XmlNode, Mesh>();
			foreach (XmlNode _node in _stringDrainage)
			{
				if (_node.Name == "pipe")
				{
					var _material = new Material(_stringDrainage);
					// Ends resolve only against pits already in _pitDatas, that is, those read by
					// earlier ProcessPits calls.
					var pipeData = new PipeData(_node, _pitDatas);
					_pipeDatas.Add(pipeData);
					// A pipe with an end of zero length, at the origin, stays in _pipeDatas but
					// gets no mesh, so the dictionary can hold fewer entries than there are pipe
					// nodes.
					if(pipeData.Us_point.Lengh() != 0.0 && pipeData.Ds_point.Lengh() != 0.0)
					{
						Mesh _mesh = new Mesh(pipeData, _material);
						_pipes.Add(_node, _mesh);
					}
				}
			}
			return _pipes.Any();
		}
	}
}
