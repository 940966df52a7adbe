/*
 * Consumes a handler's message queue on the calling thread and passes each message to the handler,
 * logging any exception so that the loop keeps running.
 */
using System;
using System.Collections.Concurrent;

namespace prineTia.Framework {
	public static class MessageQueHandlerImpl {

		public static void MsgQueThreadProc<T>(this T handler_) where T: xIMessageQueHandler {
			foreach (var msg in handler_.MsgQue.GetConsumingEnumerable()) {
				// WaitOne(0) checks the exit event without blocking, so either a quit message or
				// an already signalled exit event ends the loop.
				if (msg is xmQuit || handler_.ExitEvent.WaitOne(0))
					break;
				if (msg == null)
					continue;
				try {
					handler_.ReceiveMessage(msg);
				} catch (Exception exception_) {
					handler_.Log.Error("Exception from HandleMessage({0}): {1}\n{2}\n", msg.GetType().Name, exception_.Message, exception_.StackTrace);
				}
			}
		}

	}
}
