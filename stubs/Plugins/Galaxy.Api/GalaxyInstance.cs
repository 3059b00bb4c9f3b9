// Stand-in for Galaxy.Api's GalaxyInstance and its services (the store platform's SDK): Init signs in a local user at once; achievements are kept in memory for the run; requests call their registered listeners back when ProcessData pumps; no purchase or DLC is granted (tests may set a DLC installed or a retrieve to fail).
using System;
using System.Collections.Generic;

namespace Galaxy.Api
{
	public static class GalaxyInstance
	{
		static readonly IStats stats = new IStats();
		static readonly IListenerRegistrar registrar = new IListenerRegistrar();
		static readonly IUtils utils = new IUtils();
		static readonly IApps apps = new IApps();
		static readonly GalaxyID localUser = new GalaxyID();
		internal static readonly List<ListenerType> pending = new List<ListenerType>();

		// Always succeeds: the local user is signed in at once.
		public static void Init() { }

		// The pump: delivers the callbacks queued before this call to the listeners registered now.
		public static void ProcessData()
		{
			ListenerType[] due = pending.ToArray();
			pending.Clear();
			foreach (ListenerType t in due)
				foreach (IGalaxyListener listener in registrar.Of(t))
				{
					if (listener is IUserStatsAndAchievementsRetrieveListener retrieve)
					{
						if (stats.retrieveFails)
							retrieve.OnUserStatsAndAchievementsRetrieveFailure(localUser, IUserStatsAndAchievementsRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED);
						else
							retrieve.OnUserStatsAndAchievementsRetrieveSuccess(localUser);
					}
					else if (listener is IStatsAndAchievementsStoreListener store)
						store.OnUserStatsAndAchievementsStoreSuccess();
				}
		}

		// Drops undelivered callbacks and registered listeners; the achievements stay for the run.
		public static void Shutdown()
		{
			pending.Clear();
			registrar.Clear();
		}

		public static IStats Stats() { return stats; }
		public static IListenerRegistrar ListenerRegistrar() { return registrar; }
		public static IUtils Utils() { return utils; }
		public static IApps Apps() { return apps; }
	}

	public class GalaxyID { }

	public enum ListenerType { USER_STATS_AND_ACHIEVEMENTS_RETRIEVE, STATS_AND_ACHIEVEMENTS_STORE }

	public class IListenerRegistrar
	{
		readonly List<KeyValuePair<ListenerType, IGalaxyListener>> listeners = new List<KeyValuePair<ListenerType, IGalaxyListener>>();

		public void Register(ListenerType listenerType, IGalaxyListener listener) { listeners.Add(new KeyValuePair<ListenerType, IGalaxyListener>(listenerType, listener)); }

		public void Unregister(ListenerType listenerType, IGalaxyListener listener) { listeners.Remove(new KeyValuePair<ListenerType, IGalaxyListener>(listenerType, listener)); }

		internal IGalaxyListener[] Of(ListenerType t) { return listeners.FindAll(kv => kv.Key == t).ConvertAll(kv => kv.Value).ToArray(); }

		internal void Clear() { listeners.Clear(); }
	}

	public class IStats
	{
		readonly Dictionary<string, uint> unlocked = new Dictionary<string, uint>();	// name -> unlock time (Unix seconds)
		public bool retrieveFails;	// stand-in only: a test sets it to have retrieves answered with failure

		public void GetAchievement(string name, ref bool isUnlocked, ref uint unlockTime)
		{
			isUnlocked = unlocked.TryGetValue(name, out unlockTime);
		}

		public void SetAchievement(string name)
		{
			if (!unlocked.ContainsKey(name))
				unlocked[name] = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}

		public void RequestUserStatsAndAchievements() { GalaxyInstance.pending.Add(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE); }

		public void StoreStatsAndAchievements() { GalaxyInstance.pending.Add(ListenerType.STATS_AND_ACHIEVEMENTS_STORE); }
	}

	public class IUtils
	{
		public void ShowOverlayWithWebPage(string url) { Console.WriteLine("Galaxy overlay: web page " + url); }
	}

	public class IApps
	{
		public readonly HashSet<ulong> installed = new HashSet<ulong>();	// stand-in only: empty, no DLC is owned unless a test adds one

		public bool IsDlcInstalled(ulong productID) { return installed.Contains(productID); }
	}
}
