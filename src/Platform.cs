using System;
using Galaxy.Api;
using UnityEngine;

/// <summary>
/// The store platform (GOG Galaxy): started once at boot, pumped every frame so its listeners are
/// called back, and shut down on quit. Achievements ride on it. If it fails to start, the game runs
/// without it and isGalaxyAvailable stays false.
/// </summary>
public static class Platform {
	public static bool isGalaxyAvailable { get; private set; }

	public static void OnStart() {
		try {
			GalaxyInstance.Init();
			isGalaxyAvailable = true;
		} catch (Exception exc) {
			Debug.LogError("Galaxy failed to start:\n" + exc);
		}
		Achievements.OnStart();
	}

	public static void OnUpdate() {
		if (!isGalaxyAvailable) {
			return;
		}
		GalaxyInstance.ProcessData();
		Achievements.OnUpdate();
	}

	/// <summary>
	/// Ready once the achievements have come back, or at once without Galaxy.
	/// </summary>
	public static bool FIsReady() {
		return Achievements.isReady;
	}

	public static void OnShutdown() {
		if (!isGalaxyAvailable) {
			return;
		}
		Achievements.OnShutdown();
		GalaxyInstance.Shutdown();
		isGalaxyAvailable = false;
	}
}
