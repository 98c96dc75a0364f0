/*
 * Relays remote calls into the hosting process: a remoting client calls these methods on a
 * MarshalByRefObject instance living in the server, and each method raises its matching static
 * event. Because the events are static, handlers subscribed anywhere in the process receive calls
 * made on any instance.
 */
using System;
using System.Runtime.Remoting;
using ServiceInterfaces;


namespace ServerObject
{
	public class ServerObject : System.MarshalByRefObject
	{
		// Ссылки на интерфейс для управления элементами
		public static event EventSetText onEventSetText;
		/// <summary>
		/// Static events let subscribers attach without holding a reference to the instance that
		/// remoting creates.
		/// </summary>
		public static event EventSetIcon onEventSetIcon;

		// Событие для запуска сервиса
		public static event EventStartService onEventStartService;
		// Событие для остановки сервиса
		public static event EventStopService onEventStopService;
		//  Событие для кастомной команды
		public static event EventCustomCommand onEventCustomCommand;
		// Событие для активации кнопок
		public static event EventEnabledButtons onEventEnabledButtons;


		public void EnabledButtons(Object info)
		{
			// The null check skips the call when nothing is subscribed, so an unhandled request is
			// silently dropped.
			if (onEventEnabledButtons != null) onEventEnabledButtons(info);
		}

		public void CustomCommand(Object info)
		{
			if (onEventCustomCommand != null) onEventCustomCommand(info);
		}

		public void StartService(Object info)
		{
			if (onEventStartService != null) onEventStartService(info);
		}

		public void StopService(Object info)
		{
			if (onEventStopService != null) onEventStopService(info);
		}

		public void SetText(Int32 id, String text, String textError, Object color)
		{
			// Arguments pass through unchanged; color is untyped, so its meaning is left to the
			// handler.
			if (onEventSetText != null) onEventSetText(id, text, textError, color);
		}

		public void SetIcon(Int32 id, String text, DPStateProcessing state)
		{
			if (onEventSetIcon != null) onEventSetIcon(id, text, state);
		}
    }
}
