using UnityEngine;

namespace input2 {
	//идея в том что мы можем с начала проверить всё о клавишах при попадании их в систему, занести какие то общие данные в общий IReusableData, и потом уже обрабатывать данные о нажатии клавиш во всех UI
	public interface IConsumer {
		/// <summary>
		/// A Consume call on the shared data takes a key for itself, which may hide that key from
		/// consumers handled later.
		/// </summary>
		void Consume(IReusableData inputData);
		void Fill(Input2Log log);
		
	}
	
	public interface IEditableReusableData :IReusableData{
		void Refresh();
	}

	/// <summary>
	/// Input state for one frame, shared by all consumers.
	/// </summary>
	public interface IReusableData {
		bool anyKeyDown { get; }
		float deltaTime { get; }
		bool anyInputFocused { get; }
		int pressedKeysCount { get; }

		bool IsKeyDown (KeyCode key);
		bool IsKeyPressed(KeyCode key);
		/// <summary>
		/// The Consume* methods differ from IsKeyDown and GetKeyData in that they take the key away
		/// from later consumers.
		/// </summary>
		bool ConsumeKeyDown(KeyCode key);
		KeyPress ConsumeKey(KeyCode key);
		bool ConsumeKey(KeyCode key, out KeyPress value);
		KeyPress GetKeyData (KeyCode key);
		bool AnyShiftPressed ();
		bool AnyCtrlPressed ();
		bool AnyAltPressed ();
		KeyPress ConsumeBrowserBack ();
		KeyPress ConsumeBrowserForward ();
		KeyPress ConsumeXBoxUp ();
		KeyPress ConsumeXBoxDown ();
		KeyPress ConsumeVRUp ();
		KeyPress ConsumeVRDown ();
		void ConsumeAllData();
	}

	/// <summary>
	/// Byte values of selected virtual-key codes, including the browser back and forward keys.
	/// </summary>
	public enum VKCode : byte {
		VK_LBUTTON = 0x01,
		VK_BROWSER_BACK = 0xA6,
		VK_BROWSER_FORWARD = 0xA7
	}

}
