// Stand-in for the Unity engine: animators, clips and their events, played by EngineLoop.Frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter;
    }

    public class AnimationClip : Object
    {
        internal readonly List<AnimationEvent> _Events = new List<AnimationEvent>();

        /// <summary>Scenes are not written, so clips are made in code.</summary>
        public AnimationClip(string name, float length)
        {
            this.name = name;
            this.length = length;
        }

        public float length { get; private set; }

        public void AddEvent(AnimationEvent evt)
        {
            _Events.Add(evt);
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController(params AnimationClip[] clips)
        {
            animationClips = clips;
        }

        public AnimationClip[] animationClips { get; private set; }
    }

    public class Animator : Behaviour
    {
        private AnimationClip _Playing;
        private float _Time;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void Play(string stateName)
        {
            _Playing = System.Array.Find(runtimeAnimatorController.animationClips, c => c.name == stateName);
            _Time = 0;
        }

        /// <summary>
        /// Moves the playing clip on and sends each event whose time the clip passes to the
        /// GameObject; the clip stops at its end.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            if (_Playing == null)
            {
                return;
            }
            float from = _Time;
            _Time += deltaTime;
            bool end = _Time >= _Playing.length;
            foreach (AnimationEvent evt in _Playing._Events.ToArray())
            {
                if (evt.time >= from && (evt.time < _Time || end && evt.time <= _Playing.length))
                {
                    gameObject.SendMessage(evt.functionName, evt);
                }
            }
            if (end)
            {
                _Playing = null;
            }
        }
    }
}
