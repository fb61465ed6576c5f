using DalraDor.Controller;
using DalraDor.Develop;
using DalraDor.Emote;
using DalraDor.File;
using UnityEngine;

namespace DalraDor
{
    /// <summary>
    /// The game's main MonoBehaviour: it mounts the packages, creates the game's services, its
    /// portrait layer, developer tools and camera controller, and runs the portraits and the
    /// cameras' motions each frame. The game's scripts reach them through it.
    /// </summary>
    public class DalraDor : SingletonMonoBehaviour<DalraDor>
    {
        public FpsTimer FpsTimer { get; private set; }

        public EmoteManager EmoteManager { get; private set; }

        public DevelopManager DevelopManager { get; private set; }

        public CameraController CameraController { get; private set; }

        public static void Log(string message)
        {
            Debug.Log(message);
        }

        private void Awake()
        {
            FpsTimer = new FpsTimer();
            SingletonClass<PackageManager>.Instance.ToString();
            Vector2 screen = SystemData.Instance.ScreenResolution;
            SystemData.Instance.CurrentVram = new Vram { VramSize = new Vector2Int((int)screen.x, (int)screen.y) };
            EmoteManager = new EmoteManager();
            DevelopManager = new DevelopManager();
            CameraController = SingletonClass<CameraController>.Instance;
        }

        private void Update()
        {
            int frame = (int)FpsTimer.Update();
            EmoteManager.Exec(frame);
            EmoteManager.Draw((uint)frame);
            foreach (CsCamera camera in CameraManager.Instance.Values)
            {
                camera.UpdateMotion(1);
                camera.UpdateStatus();
            }
        }

        private void OnDestroy()
        {
            EmoteManager.Dispose();
        }
    }

    /// <summary>
    /// The one component of T in the scene; when there is none, it is made on a new GameObject.
    /// </summary>
    public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    T[] found = Resources.FindObjectsOfTypeAll<T>();
                    instance = found.Length > 0 ? found[0] : new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return instance;
            }
        }
    }

    /// <summary>The game's frame clock: frames at 60 per second since it was made.</summary>
    public class FpsTimer
    {
        private readonly float start = Time.time;
        private uint current;

        public uint Update()
        {
            current = (uint)((Time.time - start) * 60f + 0.5f);
            return current;
        }

        public uint GetTime()
        {
            return current;
        }
    }

    /// <summary>The screen the game draws for, and the VRAM it draws into (placed at VramBasePosition).</summary>
    public class SystemData : SingletonClass<SystemData>
    {
        public Vector2 ScreenResolution = new Vector2(Screen.width, Screen.height);
        public Vram CurrentVram;
        public Vector2 VramBasePosition;
    }

    /// <summary>A drawing surface of the game, in pixels.</summary>
    public class Vram
    {
        public Vector2Int VramSize;
    }
}
