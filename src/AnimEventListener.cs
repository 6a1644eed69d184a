/*
 * Lets code attach C# callbacks to named clips of this object's Animator at runtime. Each
 * registration adds an AnimationEvent to the clip that calls OnAnimEvent with a string key, and
 * stores the callbacks for that key in eventsMap. When the animation reaches that time,
 * OnAnimEvent looks the key up and invokes the stored AnimEvent. Awake must run before any other
 * method, because it creates the map, the string builder and the Animator reference that the rest
 * depend on.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

namespace JalbeRix
{
  [RequireComponent(typeof(Animator))]
  public class AnimEventListener : MonoBehaviour
  {
    /// <summary>
    /// Holds the callbacks for one key. The object-argument callbacks take priority, so if both
    /// kinds are set, Invoke runs only the object ones.
    /// </summary>
    public class AnimEvent
    {
      private object arg0;

      public string animName;
      public string animEventname;

      private event ObjectDelegate m_objectEvent;
      private event VoidDelegate m_voidEvent;

      public AnimEvent(object arg0, ObjectDelegate callback)
      {
        this.arg0 = arg0;
        m_objectEvent += callback;
        m_voidEvent = null;
      }

      public AnimEvent(VoidDelegate callback)
      {
        arg0 = null;
        m_objectEvent = null;
        m_voidEvent += callback;
      }

      public void Invoke()
      {
        if (m_objectEvent != null)
        {
          m_objectEvent(arg0);
        }
        else if (m_voidEvent != null)
        {
          m_voidEvent();
        }
      }

      public void AddListener(VoidDelegate callback)
      {
        m_voidEvent += callback;
      }

      public void RemoveListener(VoidDelegate callback)
      {
        m_voidEvent -= callback;
      }

      public void AddListener(ObjectDelegate callback)
      {
        m_objectEvent += callback;
      }

      public void RemoveListener(ObjectDelegate callback)
      {
        m_objectEvent -= callback;
      }

      public void RemoveAllListeners()
      {
        m_objectEvent = null;
        m_voidEvent = null;
      }
    }

    public delegate void ObjectDelegate(object arg0);
    public delegate void VoidDelegate();

    /// <summary>
    /// A per-instance placeholder whose hash code stands in for a null argument when building
    /// AddEvent2 keys.
    /// </summary>
    public readonly object EMPTY_ARG = new object();

    private Animator animator;

    private Dictionary<string, AnimEvent> eventsMap;
    private StringBuilder strBuilder;

    /// <summary>
    /// Returns the existing listener on go, or adds one. Adding it also adds an Animator if go
    /// lacks one, because of RequireComponent. A null go returns null.
    /// </summary>
    public static AnimEventListener Get(GameObject go)
    {
      if (go == null)
      {
        return null;
      }
      Debug.Log(go.name);
      var script = go.GetComponent<AnimEventListener>();
      if (script == null)
      {
        script = go.AddComponent<AnimEventListener>();
      }
      Debug.Log(script);
      return script;
    }

    private void Awake()
    {
      animator = GetComponent<Animator>();
      strBuilder = new StringBuilder();
      eventsMap = new Dictionary<string, AnimEvent>();
    }



    /// <summary>
    /// Called by the clip events that _AddEvent creates. A key that has been removed from
    /// eventsMap, or was never registered, is ignored, while the event itself stays on the clip.
    /// </summary>
    public void OnAnimEvent(AnimationEvent animEvent)
    {
      if (animEvent == null)
      {
        return;
      }
      AnimEvent anim = null;
      if (eventsMap.TryGetValue(animEvent.stringParameter, out anim))
      {
        anim.Invoke();
      }
    }

    /// <summary>
    /// Uses the first clip whose name matches exactly. The map entry is written only after the clip
    /// is found, so a failed lookup returns false and leaves eventsMap unchanged.
    /// </summary>
    private bool _AddEvent(string animName, string animEventName, float time, AnimEvent eventParam)
    {
      var clips = animator.runtimeAnimatorController.animationClips;

      AnimationClip clip = null;
      for (int i = 0; i < clips.Length; i++)
      {
        if (animName == clips[i].name)
        {
          clip = clips[i];
          break;
        }
      }

      if (clip == null)
      {
        Debug.LogWarningFormat("not found animation clip #{0}# on GameObject #{1}#", animName, gameObject.name);
        return false;
      }

      AnimationEvent anev = new AnimationEvent();
      anev.time = time;
      Debug.Log("animEvent.time  : " + anev.time);
      anev.functionName = "OnAnimEvent";
      anev.stringParameter = animEventName;
      eventsMap[animEventName] = eventParam;
      clip.AddEvent(anev);
      return true;
    }

    /// <summary>
    /// Keys by clip name alone, so each clip gets one event. A later call only adds a listener to
    /// it, and its time is not used.
    /// </summary>
    public bool AddEvent1(string animName, float time, VoidDelegate callback)
    {
      string animEventName = animName;
      AnimEvent result = null;
      if (!eventsMap.TryGetValue(animEventName, out result))
      {
        result = new AnimEvent(callback);
        result.animName = animName;
        result.animEventname = animEventName;
        return _AddEvent(animName, animEventName, time, result);
      }
      else
      {
        result.AddListener(callback);
      }
      return true;
    }

    /// <summary>
    /// The key combines clip, time and the hash of arg0. For example, "Run", 0.5 and a hash of 42
    /// give "Run_0.5_42", so the same argument at the same time shares one clip event.
    /// </summary>
    public bool AddEvent2(string animName, float time, ObjectDelegate callback, object arg0)
    {
      var animEventName = GetAnimEventName(animName, time, arg0);
      if (string.IsNullOrEmpty(animEventName)) { return false; }
      AnimEvent result = null;
      if (!eventsMap.TryGetValue(animEventName, out result))
      {
        result = new AnimEvent(arg0, callback);
        result.animName = animName;
        result.animEventname = animEventName;
        return _AddEvent(animName, animEventName, time, result);
      }
      else
      {
        result.AddListener(callback);
      }
      return true;
    }

    public void RemoveEvent(string animName)
    {
      // Matching keys are collected first and removed afterwards, because removing from a
      // Dictionary while enumerating it throws.
      var keys = new List<string>();
      foreach (var keyValue in eventsMap)
      {
        var val = keyValue.Value;
        if (val.animName.Equals(animName))
        {
          val.RemoveAllListeners();
          keys.Add(keyValue.Key);
        }
      }
      foreach (var key in keys)
      {
        eventsMap.Remove(key);
      }
    }

    public void RemoveEvent(string animName, float time)
    {
      // This prefix matches the AddEvent2 keys for that clip and time, whatever their argument
      // hash is.
      var str = string.Format("{0}_{1}_", animName, time);
      var keys = new List<string>();
      foreach (var keyValue in eventsMap)
      {
        var val = keyValue.Value;
        if (keyValue.Key.StartsWith(str) && !val.animName.Equals(str))
        {
          val.RemoveAllListeners();
          keys.Add(keyValue.Key);
        }
      }
      foreach (var key in keys)
      {
        eventsMap.Remove(key);
      }
    }

    private string GetAnimEventName(string animName, float time, object arg0 = null)
    {
      // The shared builder is emptied first, so text from the previous key does not leak into this
      // one.
      strBuilder.Remove(0, strBuilder.Length);
      strBuilder.AppendFormat("{0}_{1}", animName, time);
      strBuilder.Append('_');
      if (arg0 == null)
      {
        strBuilder.Append(EMPTY_ARG.GetHashCode());
      }
      else
      {
        strBuilder.Append(arg0.GetHashCode());
      }
      return strBuilder.ToString();
    }

    /// <summary>
    /// Drops every listener but keeps the entries. The null check covers the case where Awake never
    /// created the map.
    /// </summary>
    private void ClearEventsMap()
    {
      if (eventsMap == null)
      {
        return;
      }
      foreach (var keyValue in eventsMap)
      {
        keyValue.Value.RemoveAllListeners();
      }
    }

    private void OnDestroy()
    {
      ClearEventsMap();
    }

    public void Print()
    {
      foreach (var keyValue in eventsMap)
      {
        Debug.LogFormat("eventName:{0}", keyValue.Key);
      }
    }
  }
}
