using System;

namespace LibUA
{
	public sealed class SubscriptionClient : Client
	{
		public Action<uint, object> OnDataChange;
		public Action<uint, Exception> OnCallbackError;
		public Action<uint, LibUA.Core.StatusCode> OnSubscriptionStatus;

		public override void NotifySubscriptionStatus(uint subscrId, LibUA.Core.StatusCode status)
		{
			try { OnSubscriptionStatus?.Invoke(subscrId, status); }
			catch (Exception ex)
			{
				// Route a throwing subscription-status callback through the callback-error
				// hook and carry on; same guard pattern as NotifyDataChangeNotifications.
				try { OnCallbackError?.Invoke(subscrId, ex); } catch { }
			}
		}

		public SubscriptionClient(string target, int port, int timeout) : base(target, port, timeout, 262144)
		{
		}

		public override void NotifyDataChangeNotifications(uint subscrId, uint[] clientHandles, LibUA.Core.DataValue[] notifications)
		{
			// If either array is missing, the whole batch is ignored.
			if (clientHandles == null || notifications == null)
				return;

			// Handles and notifications pair by index; when the lengths differ, entries beyond the
			// shorter array are dropped without notice.
			var count = Math.Min(clientHandles.Length, notifications.Length);
			for (var i = 0; i < count; i++)
			{
				try
				{
					// A null notification still fires the callback, with a null value.
					OnDataChange?.Invoke(clientHandles[i], notifications[i]?.Value);
				}
				catch (Exception ex)
				{
					// A throwing callback is not a transport failure: route the exception
					// to the callback-error hook and keep receiving.
					try { OnCallbackError?.Invoke(clientHandles[i], ex); } catch { }
				}
			}
		}
	}
}
