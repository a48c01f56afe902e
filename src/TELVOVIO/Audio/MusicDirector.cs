using UnityEngine;
using UnityEngine.SceneManagement;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Scene-driven music: the home scene gets the menu track; on the way into any other scene the
    /// ambience and music are dropped so the scene (a match's intro, a map's own zones) can start its
    /// own. Silent scenes are left alone.
    /// </summary>
    public static class MusicDirector
    {
        public const string HomeScene = "Home";
        public const string LoadingScene = "Loading";
        public const string MenuTrack = "MainMenu";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Install()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FirstScene()
        {
            // The first scene was active before anything listened, so it is handled here.
            OnSceneChanged(default, SceneManager.GetActiveScene());
        }

        static void OnSceneChanged(Scene from, Scene to)
        {
            if (Application.isBatchMode || !Application.isPlaying) return;
            // Silent scenes keep whatever audio is already playing.
            foreach (var name in Silent)
                if (to.name == name) return;

            var audio = AudioManager.Instance;
            if (to.name == HomeScene)
            {
                audio.StopAmbience(1.5f);
                // Only the home scene starts the menu track; every other scene, loading included,
                // starts silent.
                audio.PlayMusic(MenuTrack, 1.5f, true);   // resumes the menu track after a match returns to the menus
                return;
            }

            // a loading run drops ambience (its music theme owns the moment); stray zone ambience
            // gets dropped underneath it
            audio.StopAmbience(to.name == LoadingScene ? 0.6f : 1f);
            audio.StopMusic(to.name == LoadingScene ? 0.6f : 0.8f);   // the menu theme hands off to a game
        }

        static readonly string[] Silent = { "Splash" };
    }
}
