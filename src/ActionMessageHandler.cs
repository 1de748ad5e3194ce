using System;

namespace AMPS.Client
{
	/// <summary>
	/// A class that implements MessageHandler using an Action&lt;Message>.
	/// </summary>
	public class ActionMessageHandler : MessageHandler
	{
		private Action<Message> _action;

		/// <summary>
		/// Create a MessageHandler from an Action&lt;Message>.
		/// </summary>
		/// <param name="action">The action to invoke when the MessageHandler interface's invoke(Message) method is called.</param>
		public ActionMessageHandler(Action<Message> action)
		{
			_action = action;
		}

		/// <summary>
		/// Invokes the underlying Action&lt;Message>.
		/// </summary>
		/// <param name="message">The message to pass to the Action&lt;Message>'s invoke method.</param>
		public void invoke(Message message)
		{
			// A null action passed to the constructor only fails here, at the first message.
			_action.Invoke(message);
		}
	}
}
