// Stand-in for the Unity engine (namespaces UnityEngine, UnityEngine.Networking), which can't be had
// here. It holds only the members that the plug-in, the game stand-in and the host call: game objects
// with components over a transform hierarchy, MonoBehaviour Awake, Update and coroutines stepped a frame
// at a time by Engine.Step, input fed by the host for one frame, MP3 files decoded with NLayer into audio
// clips, and AudioSource.PlayOneShot, which reports each sound on standard output in place of a device.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal IEnumerable<T> GetComponents<T>()
        {
            return components.OfType<T>();
        }

        public void SetActive(bool value)
        {
            active = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive ancestors are searched too in this stub, unlike Unity's
            // GetComponentInParent, which by default skips components on inactive game objects.
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.GetComponent<T>();
                if (component != null) return component;
            }

            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        /// <summary>This object's components and then its descendants', depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // The routine is only queued, and its first step runs in the next Engine.Step, unlike
            // Unity, which runs a coroutine up to its first yield inside StartCoroutine and
            // returns a Coroutine handle; here it also keeps running after its object is
            // deactivated, which in Unity stops it.
            Engine.Coroutines.Add(routine);
        }
    }

    /// <summary>The engine's player loop, which the host steps one frame at a time.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
        internal static KeyCode[] KeysDown = new KeyCode[0];

        internal static void Added(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour == null) return;
            Behaviours.Add(behaviour);
            // Awake runs at once, even when the object is inactive, and no Start or OnEnable is
            // ever called here, unlike Unity, which holds back Awake until the object is active
            // and calls Start before its first Update.
            Invoke(behaviour, "Awake");
        }

        /// <summary>
        /// Runs one frame with these keys pressed: each active MonoBehaviour's Update, then each
        /// coroutine up to its next yield. A yielded request is already done, as requests here finish
        /// inside SendWebRequest. Returns how many coroutines are still running.
        /// </summary>
        public static int Step(params KeyCode[] keysDown)
        {
            KeysDown = keysDown;
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Invoke(behaviour, "Update");
            }

            foreach (IEnumerator routine in Coroutines.ToArray())
            {
                // Whatever the routine yields is ignored, so every yield waits exactly one Step,
                // unlike Unity, which honours a yielded wait instruction.
                if (!routine.MoveNext()) Coroutines.Remove(routine);
            }

            KeysDown = new KeyCode[0];
            return Coroutines.Count;
        }

        private static void Invoke(MonoBehaviour behaviour, string methodName)
        {
            MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(behaviour, null);
        }
    }

    public enum KeyCode
    {
        H,
        JoystickButton1,
        JoystickButton4
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return Engine.KeysDown.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            // True only in the frame whose keys the host passed to Step, the same as GetKeyDown,
            // unlike Unity, where GetKey stays true for every frame the key is held.
            return Engine.KeysDown.Contains(key);
        }

        /// <summary>The host moves no axis, so every axis rests at 0.</summary>
        public static float GetAxis(string axisName)
        {
            return 0f;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        /// <summary>An integer from min up to but not including max.</summary>
        public static int Range(int min, int max)
        {
            return Generator.Next(min, max);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Info: Unity] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning: Unity] " + message);
        }
    }

    public class Mesh : Object
    {
    }

    public class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public float length
        {
            get { return (float)samples / frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public enum AudioType
    {
        MPEG
    }

    public enum AudioRolloffMode
    {
        Linear
    }

    public enum AudioReverbPreset
    {
        Cave
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;
        public float pitch = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        /// <summary>Stands in for the sound device: one line for each sound played.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            AudioReverbFilter reverb = GetComponent<AudioReverbFilter>();
            AudioEchoFilter echo = GetComponent<AudioEchoFilter>();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[Sound] {0}: clip={1} ({2:0.00} s) volume={3:0.000} pitch={4:0.00} spatial={5:0.#} reverb={6} echo={7}",
                name, clip.name, clip.length, volume * volumeScale, pitch, spatialBlend,
                reverb != null && reverb.enabled ? "on" : "off", echo != null && echo.enabled ? "on" : "off"));
        }
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
    }

    public class AudioEchoFilter : Behaviour
    {
        public float delay;
        public float decayRatio;
        public float dryMix;
        public float wetMix;
    }

    public class AsyncOperation
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            DataProcessingError
        }

        internal string uri;
        internal AudioClip clip;

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file that the file:// uri names and decodes it as MPEG audio.</summary>
        public AsyncOperation SendWebRequest()
        {
            try
            {
                List<float> decoded = new List<float>();
                using (NLayer.MpegFile mpeg = new NLayer.MpegFile(new Uri(uri).LocalPath))
                {
                    float[] buffer = new float[4096];
                    int count;
                    while ((count = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        decoded.AddRange(buffer.Take(count));
                    }

                    if (decoded.Count == 0) throw new InvalidDataException("no MPEG audio frames");
                    clip = AudioClip.Create(Path.GetFileName(uri), decoded.Count / mpeg.Channels, mpeg.Channels, mpeg.SampleRate, false);
                    clip.SetData(decoded.ToArray(), 0);
                }

                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }

            return new AsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { uri = uri };
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request)
        {
            return request.clip;
        }
    }
}
