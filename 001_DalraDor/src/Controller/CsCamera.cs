using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DalraDor.Controller
{
    /// <summary>The cameras of the scripts, by the key they were created with.</summary>
    public class CameraManager : KeyManager<CameraManager, CsCamera>
    {
    }

    /// <summary>
    /// One Unity camera on its own GameObject, with a status (position, display) and a motion.
    /// A motion is a list of steps separated by ';', each a line of words:
    ///     pos X Y [FRAMES]   move to (X, Y) over FRAMES frames (0 or none: at once)
    ///     loop               after the last step, start again from the first (goes on without end)
    ///     continue           after the last step, hold there without end
    /// For example "pos 100 0 30; pos 0 0 30; loop" sways the camera until it is stopped.
    /// </summary>
    public class CsCamera
    {
        private class Step
        {
            public Vector3 target;
            public int frames;
        }

        private readonly List<Step> steps = new List<Step>();
        private int stepIndex;
        private int stepFrame;
        private Vector3 stepStart;
        private bool terminated = true;
        private Vector3 position;
        private bool display = true;

        protected GameObject cameraObject;

        public Camera Camera { get; private set; }

        public bool IsIncludeLoop { get; private set; }

        /// <summary>True when the motion goes on without end: it loops or continues.</summary>
        public bool IsIncludeContinuation { get; private set; }

        /// <summary>True when there is no motion, or it has reached its end.</summary>
        public bool IsTerminateMotion
        {
            get { return terminated; }
        }

        public virtual void InitialSetting(string key)
        {
            cameraObject = new GameObject("Camera : " + key);
            Camera = cameraObject.AddComponent<Camera>();
            UpdateStatus();
        }

        public void SetMotion(string motion)
        {
            ClearMotion();
            foreach (string line in motion.Split(';'))
            {
                string[] words = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "loop")
                    IsIncludeLoop = IsIncludeContinuation = true;
                else if (words[0] == "continue")
                    IsIncludeContinuation = true;
                else
                    AddStep(words, steps.Count);
            }
            StartMotion();
        }

        /// <summary>Puts a step ("pos", X, Y[, FRAMES]) before the others and starts the motion from it.</summary>
        public void InsertTopMotion(string[] words)
        {
            AddStep(words, 0);
            StartMotion();
        }

        /// <summary>Advances the motion by that many frames; 0 applies the current state.</summary>
        public void UpdateMotion(int frames)
        {
            for (int i = 0; i < frames && !terminated; i++)
            {
                stepFrame++;
                if (stepFrame >= steps[stepIndex].frames)
                    NextStep();
            }
            if (!terminated && steps.Count > 0)
            {
                Step step = steps[stepIndex];
                float t = step.frames > 0 ? (float)stepFrame / step.frames : 1f;
                position = stepStart + new Vector3((step.target.x - stepStart.x) * t, (step.target.y - stepStart.y) * t, 0f);
            }
        }

        /// <summary>Ends the motion at its end state: the last step's position.</summary>
        public void TerminateMotion()
        {
            if (steps.Count > 0)
                position = steps[steps.Count - 1].target;
            terminated = true;
        }

        public void ClearMotion()
        {
            steps.Clear();
            IsIncludeLoop = IsIncludeContinuation = false;
            terminated = true;
        }

        public void SetStatusDisplay(bool isDisplay)
        {
            display = isDisplay;
        }

        public void ClearStatus()
        {
            position = Vector3.zero;
            display = true;
            UpdateStatus();
        }

        /// <summary>Applies the status to the camera.</summary>
        public void UpdateStatus()
        {
            if (Camera == null)
                return;
            Camera.transform.localPosition = new Vector3(position.x, position.y, -10f);
            Camera.enabled = display;
        }

        public virtual void Dispose()
        {
            if (cameraObject != null)
                Object.Destroy(cameraObject);
            cameraObject = null;
            Camera = null;
        }

        private void AddStep(string[] words, int index)
        {
            if (words[0] != "pos" || words.Length < 3)
                return;
            Step step = new Step
            {
                target = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0f),
                frames = words.Length > 3 ? int.Parse(words[3], CultureInfo.InvariantCulture) : 0,
            };
            steps.Insert(index, step);
        }

        private void StartMotion()
        {
            stepIndex = 0;
            stepFrame = 0;
            stepStart = position;
            terminated = steps.Count == 0;
            if (!terminated && steps[0].frames == 0)
                NextStep();
        }

        private void NextStep()
        {
            position = stepStart = steps[stepIndex].target;
            stepFrame = 0;
            stepIndex++;
            if (stepIndex < steps.Count)
                return;
            if (IsIncludeLoop)
                stepIndex = 0;
            else
            {
                stepIndex = steps.Count - 1;
                terminated = !IsIncludeContinuation;
            }
        }
    }

    /// <summary>A camera that draws into a render texture of its own.</summary>
    public class CsRenderCamera : CsCamera
    {
        public RenderTexture RenderTexture { get; private set; }

        public void CreateRenderTexture(int width, int height)
        {
            RenderTexture = new RenderTexture(width, height, 24);
            if (Camera != null)
                Camera.targetTexture = RenderTexture;
        }

        public override void InitialSetting(string key)
        {
            base.InitialSetting(key);
            Camera.targetTexture = RenderTexture;
        }

        public override void Dispose()
        {
            base.Dispose();
            if (RenderTexture != null)
                Object.Destroy(RenderTexture);
            RenderTexture = null;
        }
    }
}
