/*
 * Loads audio clips by name through a lazily created single instance and keeps them in an
 * ObjectCache, so Checkpoint can evict clips that go unused for long enough. A lookup tries asset
 * bundle paths under sounds and music with several extensions, then Unity Resources.
 */
using UnityEngine;

// Caches and loads sounds
public class SoundLoader
{
	public static SoundLoader instance
	{
		get
		{
			if (s_soundloader == null)
			{
				s_soundloader = new SoundLoader();
			}

			return s_soundloader;
		}
	}

	public static void Flush()
	{
		instance.m_cacheAc.Clear();
	}

	public static void Checkpoint()
	{
		instance.m_cacheAc.Checkpoint();
	}

	public static void LogCache()
	{
		instance.m_cacheAc.LogToFile("sound_cache.txt");
	}

	// Sound name "foo" looks for a file named "sounds/foo.wav" or "music/foo.wav".
	public AudioClip SndForName(string strName)
	{
		strName = strName.Trim();
		// Normalizing before the cache lookup makes " foo.wav" and "foo" share the key "foo".
		strName = strName.Replace(".wav", "");

		AudioClip ac;
		if (m_cacheAc.FTryGetFromCache(strName, out ac))
			return ac;

		ac = AssetBundleManager.ClipLoadSound("sounds/" + strName + ".wav");

		if (ac == null)
		{
			ac = AssetBundleManager.ClipLoadSound("sounds/" + strName + ".ogg");

			if (ac == null)
			{
				ac = AssetBundleManager.ClipLoadSound("music/" + strName + ".wav");

				if (ac == null)
				{
					ac = AssetBundleManager.ClipLoadSound("music/" + strName + ".mp3");

					if (ac == null)
					{
						ac = Resources.Load<AudioClip>("sounds/" + strName);
						if (ac == null)
						{
							ac = Resources.Load<AudioClip>("music/" + strName);
						}
					}
				}
			}
		}

		// Misses are not cached, so an unknown name goes through the whole fallback chain on every
		// call.
		if (ac == null)
			return null;

		m_cacheAc.AddToCache(strName, ac);

		return ac;
	}

	private static SoundLoader s_soundloader;
	private ObjectCache<AudioClip> m_cacheAc = new ObjectCache<AudioClip>();
}
