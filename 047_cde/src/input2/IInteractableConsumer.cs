/*
 * Consumer contracts adding an active flag and an interaction event.
 */
using System;

namespace input2
{
	public interface IToggleConsumer : IConsumer
	{
		bool IsActive { get; }
	}

	public interface IInteractableConsumer : IToggleConsumer
	{
		event Action OnInteracted;
	}
}
