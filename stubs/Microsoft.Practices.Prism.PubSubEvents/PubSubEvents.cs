// Stand-in for Prism's PubSubEvents library: an in-process event aggregator. Subscribers are held
// strongly until unsubscribed. UIThread delivers through the SynchronizationContext current when the
// aggregator was made (on the publisher's thread if there was none). Only the members that the suite calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Practices.Prism.PubSubEvents
{
	public enum ThreadOption
	{
		PublisherThread,
		UIThread,
		BackgroundThread
	}

	public class SubscriptionToken
	{
	}

	public abstract class EventBase
	{
		internal SynchronizationContext SynchronizationContext { get; set; }
	}

	public class PubSubEvent<TPayload> : EventBase
	{
		class Subscription
		{
			public SubscriptionToken Token;
			public Action<TPayload> Action;
			public ThreadOption ThreadOption;
		}

		readonly List<Subscription> _subscriptions = new List<Subscription>();

		public SubscriptionToken Subscribe(Action<TPayload> action)
		{
			return Subscribe(action, ThreadOption.PublisherThread);
		}

		/// <summary>
		/// Subscribe takes no null check here, unlike Prism, which throws ArgumentNullException for
		/// a null action; and a UIThread subscription made with no captured SynchronizationContext
		/// is accepted here and runs on the publisher's thread, where Prism's Subscribe throws
		/// InvalidOperationException.
		/// </summary>
		public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
		{
			var subscription = new Subscription { Token = new SubscriptionToken(), Action = action, ThreadOption = threadOption };
			lock (_subscriptions)
				_subscriptions.Add(subscription);
			return subscription.Token;
		}

		public void Unsubscribe(SubscriptionToken token)
		{
			lock (_subscriptions)
				_subscriptions.RemoveAll(subscription => subscription.Token == token);
		}

		public void Publish(TPayload payload)
		{
			List<Subscription> subscriptions;
			lock (_subscriptions)
				subscriptions = new List<Subscription>(_subscriptions);
			foreach (Subscription subscription in subscriptions)
			{
				Action<TPayload> action = subscription.Action;
				if (subscription.ThreadOption == ThreadOption.BackgroundThread)
					ThreadPool.QueueUserWorkItem(state => action(payload));
				else if (subscription.ThreadOption == ThreadOption.UIThread && SynchronizationContext != null)
					SynchronizationContext.Post(state => action(payload), null);
				else
					action(payload);
			}
		}
	}

	public interface IEventAggregator
	{
		TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
	}

	public class EventAggregator : IEventAggregator
	{
		readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
		readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

		/// <summary>
		/// The one event of this type, made on first use.
		/// </summary>
		public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
		{
			lock (_events)
			{
				EventBase existing;
				if (!_events.TryGetValue(typeof(TEventType), out existing))
				{
					existing = new TEventType { SynchronizationContext = _synchronizationContext };
					_events.Add(typeof(TEventType), existing);
				}
				return (TEventType)existing;
			}
		}
	}
}
