/*
 * Lazy accessors for Roboto fonts: each loads from Resources on first use and caches the result.
 * It loads again whenever the cached reference is null, which includes a failed load or a
 * destroyed Unity object. The Black weight comes from a different folder than the others.
 */
using UnityEngine;

public static class FontsDef
{
	private static Font _RobotoLight;
	private static Font _RobotoBold;
	private static Font _RobotoMedium;
	private static Font _RobotoRegular;
	private static Font _RobotoBlack;

	public static Font RobotoLight
	{
		get
		{
			if (_RobotoLight == null)
				_RobotoLight = Resources.Load<Font>("Roboto_v1.2/Roboto/Roboto-Light");
			return _RobotoLight;
		}
	}

	public static Font RobotoBold
	{
		get
		{
			if (_RobotoBold == null)
				_RobotoBold = Resources.Load<Font>("Roboto_v1.2/Roboto/Roboto-Bold");
			return _RobotoBold;
		}
	}

	public static Font RobotoMedium
	{
		get
		{
			if (_RobotoMedium == null)
				_RobotoMedium = Resources.Load<Font>("Roboto_v1.2/Roboto/Roboto-Medium");
			return _RobotoMedium;
		}
	}

	public static Font RobotoRegular
	{
		get
		{
			if (_RobotoRegular == null)
				_RobotoRegular = Resources.Load<Font>("Roboto_v1.2/Roboto/Roboto-Regular");
			return _RobotoRegular;
		}
	}

	public static Font RobotoBlack
	{
		get
		{
			if (_RobotoBlack == null)
				_RobotoBlack = Resources.Load<Font>("Roboto_Hinted/Roboto-Black");
			return _RobotoBlack;
		}
	}

	/// <summary>
	/// Public mutable statics, not constants, so any code can change these sizes at run time.
	/// </summary>
	public static int FontSize14 = 14;
	public static int FontSize13 = 13;
}
