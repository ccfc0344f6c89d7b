/*
 * Reports a low-level keyboard event as its window message and virtual key code, both fixed at
 * construction; handlers can set IgnoreEvent to flag it.
 */
using System;

using RentaRel.GuiAutomation.ApiWrapper;

namespace RentaRel.GuiAutomation.Journalling.Recording.LowLevel {
	public class LowLevelKeyboardEventArgs : EventArgs {
		WindowMessage msg;
		VirtualKeyCode key;
		bool ignore;

		internal LowLevelKeyboardEventArgs(WindowMessage message, VirtualKeyCode keyCode) {
			msg = message;
			key = keyCode;
		}

		public bool IgnoreEvent {
			get { return ignore; }
			set { ignore = value; }
		}

		public WindowMessage Message {
			get { return msg; }
		}

		/// <summary>
		/// Internal, so handlers outside this assembly see only the message.
		/// </summary>
		internal VirtualKeyCode KeyCode {
			get { return key; }
		}
	}
}
