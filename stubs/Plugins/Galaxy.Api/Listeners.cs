// Stand-in for Galaxy.Api's listener bases (the store platform's SDK): the game derives from these and registers them with ListenerRegistrar.
using System;

namespace Galaxy.Api
{
	public abstract class IGalaxyListener : IDisposable
	{
		public virtual void Dispose() { }
	}

	public abstract class IUserStatsAndAchievementsRetrieveListener : IGalaxyListener
	{
		public enum FailureReason { FAILURE_REASON_UNDEFINED }

		public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
		public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
	}

	public abstract class IStatsAndAchievementsStoreListener : IGalaxyListener
	{
		public enum FailureReason { FAILURE_REASON_UNDEFINED }

		public abstract void OnUserStatsAndAchievementsStoreSuccess();
		public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
	}
}
