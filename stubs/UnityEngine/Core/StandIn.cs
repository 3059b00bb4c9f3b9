// The stand-in's own API (not Unity's), for the host and tests: run a frame, set input, register resources and scenes, reset.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        // Exceptions thrown by scripts during messages and coroutines (logged, as Unity does).
        public static readonly List<Exception> exceptions = new List<Exception>();

        // One frame: time advances 1/60 s; Start, Update, coroutines, LateUpdate, end of frame (WaitForEndOfFrame, destroys, key/button "down" cleared).
        public static void Frame() => Engine.Frame();

        public static void SetKey(KeyCode key, bool down) => Input.Set(key, down);
        public static void SetMouseButton(int button, bool down) => Input.Set(KeyCode.Mouse0 + button, down);
        public static Vector3 mousePosition { set => Input.mousePosition = value; }

        // Application.Quit was called (OnApplicationQuit has been sent at the end of that frame).
        public static bool quitRequested => Engine.quitting;

        // Sends a message (e.g. "OnApplicationPause", true) to every enabled behaviour on an active object.
        public static void Broadcast(string message, object argument = null) => Engine.Broadcast(message, argument);

        // Resources.Load(path) makes it once, lazily; the GameObjects it makes are prefab assets (outside the scene).
        public static void RegisterResource(string path, Func<Object> make) => Resources.s_Makers[path] = make;

        // SceneManager.LoadSceneAsync(name, mode) runs build.
        public static void RegisterScene(string name, Action build) => SceneManager.s_Scenes[name] = build;

        // The scene's root objects, in the order they were made (the host walks them to read the screen).
        public static GameObject[] roots => Engine.gameObjects.FindAll(g => g.inScene && g.transform.parent is null).ToArray();

        // Types text into the InputField of the selected object (EventSystem.current); false if there is none.
        public static bool Type(string text)
        {
            var selected = EventSystems.EventSystem.current != null ? EventSystems.EventSystem.current.currentSelectedGameObject : null;
            var field = selected != null ? selected.GetComponent<UI.InputField>() : null;
            if (field == null) return false;
            foreach (var ch in text) field.Append(ch);
            return true;
        }

        // Destroys every scene object, forgets registrations, input, time and logged exceptions.
        public static void Reset()
        {
            Engine.Reset();
            Resources.Reset();
            SceneManager.s_Scenes.Clear();
            Input.Reset();
            Time.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            exceptions.Clear();
        }
    }
}
