/*
 * Lets a Button be pressed from the keyboard. In a frame where a key goes down, the hot key must
 * be assigned, the button visible and interactable, and no input field focused in the last two
 * frames. The descriptor is then checked, and a wrapper carrying the configured priority is queued
 * in HotkeysController. When the queued action runs, the wrapper invokes the button's onClick.
 * GetHotKeys builds a label from the key and its modifiers.
 */
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(Button))]
	public sealed class HotkeyProvider : MonoBehaviour
	{
		[SerializeField] private int priority;
		[SerializeField] private HotKeyDescriptor hotKey;

		public string GetHotKeys()
		{
			if (this.hotKey.IsAssign == false)
				return string.Empty;
			// The key comes first, followed by any modifiers with no separator. For example, key S
			// with modifier1 LeftControl yields "SLeftControl".
			var result = this.hotKey.key.ToString();
			if (this.hotKey.modifier1 != KeyCode.None)
				result += this.hotKey.modifier1.ToString();
			if (this.hotKey.modifier2 != KeyCode.None)
				result += this.hotKey.modifier2.ToString();
			return result;
		}

		public Button Holder { get; private set; }

		private void Start()
		{
			this.Holder = this.GetComponent<Button>();
		}

		private void Update()
		{
			if (this.hotKey.IsAssign == false || !UIHelper.IsVisible(this.Holder)) return;
			// The descriptor is tested only in frames where some key went down.
			if (!Input.anyKeyDown) return;
			if (!this.Holder.IsInteractable()) return;
			if (UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames)
				return;
			this.CheckHotKey();
		}

		private void CheckHotKey()
		{
			if (!HotKeyDescriptor.CheckIfIsActivated(this.hotKey))
				return;
			HotkeysController.Instance.QueueAction(
				new ButtonHotKeyWrapper(this.Holder, this.hotKey.key, this.priority), null);
		}

		private sealed class ButtonHotKeyWrapper : IHotKeyAction
		{
			public int Priority { get; private set; }
			public KeyCode keyDown { get; private set; }
			private readonly Button holder;

			public ButtonHotKeyWrapper(Button holder, KeyCode keyDown, int priority)
			{
				this.holder = holder;
				this.Priority = priority;
				this.keyDown = keyDown;
			}

			public void Invoke(EventWrapper e)
			{
				// onClick.Invoke runs listeners without checking interactable, so that check
				// happens only in Update when the action is queued.
				this.holder.onClick.Invoke();
			}

			public override string ToString()
			{
				return $"name: {UnityHelpersShared.FullName(this.holder)}, priority: {this.Priority}";
			}
		}
	}
}
