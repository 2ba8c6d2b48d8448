/*
 * Draws one user row. The button label and the GameObject name are set to the user's full name, or
 * the email when the name is missing. Selection is shown through the animator state.
 */
using System;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;
using TeamUser = ralveto.Project.TeamUser;

public class PickUserView : MonoBehaviour, IView5
{
	[SerializeField]
	private RectTransform rect;

	[SerializeField]
	private MultiStateAnimator multistate;

	public TextButton5 btn;

	[NonSerialized]
	public TeamUser user;

	public bool reparentOnRecycle => true;

	public void ResetEvents()
	{
		btn.onClick.RemoveAllListeners();
	}

	public void Repaint(Single y)
	{
		// Row offset y is applied as a downward anchored position of -y.
		rect.anchoredPosition = new Vector2(0f, (0f - y));
	}

	public void Refresh(TeamUser pUser, Boolean selected = false)
	{
		user = pUser;
		gameObject.name = $"{TypeHelperShared.FullNameOrEmail(user)}";
		btn.text = TypeHelperShared.FullNameOrEmail(user);

		// State 1 is selected and state 0 is not.
		multistate.SetState(selected ? 1 : 0);
	}
}
