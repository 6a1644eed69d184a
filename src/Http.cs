/*
 * Static front for HTTP calls. Each method writes a log line and forwards its arguments to one
 * lazily created JalbeRixUnityWebRequest component, which performs the request and reports through
 * the supplied callback. The component lives on a GameObject made on first access, so the Unity
 * scene must be available when the first call arrives.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalbeRix
{
    public static class Http
    {
        private static JalbeRixUnityWebRequest instance;
        public static JalbeRixUnityWebRequest Instance
        {
            get
            {
                // Unity's overloaded == treats a destroyed component as null. If the host
                // GameObject is destroyed, for example on a scene change, the next access builds a
                // new one.
                if (instance == null)
                {
                    GameObject go = new GameObject("JalbeRixUnityWebRequest");
                    instance = go.AddComponent<JalbeRixUnityWebRequest>();
                }
                return instance;
            }
        }
        public static void Get(string url, Action<string, HTTP_RES> actionResult,int httpIndex =0)
        {
            Debug.Log("调用HTTP Get");
            Instance.Get(url, actionResult, httpIndex);
        }

        public static void Post(string url, List<IMultipartFormSection> lstformData, Action<string, HTTP_RES> actionResult, int httpIndex = 0)
        {
            Debug.Log("调用HTTP Post");
            Instance.Post(url, lstformData, actionResult, httpIndex);
        }

        /// <summary>
        /// Despite the Post name and log text, this forwards to the component's Put method.
        /// </summary>
        public static void PostPut(string url, string str, Action<string, HTTP_RES> actionResult, int httpIndex = 0)
        {
            Debug.Log("调用HTTP Post");
            Instance.Put(url, str, actionResult, httpIndex);
        }

        public static void PostJson(string url, string  bodyJsonString, Action<string, HTTP_RES> actionResult, int httpIndex = 0)
        {
            Debug.Log("调用HTTP PostJson");
            Instance.PostJson(url, bodyJsonString, actionResult, httpIndex);
        }

        /// <summary>
        /// Unlike the other methods, this callback takes an int second argument rather than
        /// HTTP_RES.
        /// </summary>
        public static void UploadByPut(string url, string lstformData, byte[] contentBytes, Action<string, int> actionResult, int httpIndex = 0)
        {

            Debug.Log("调用HTTP Put");
            Instance.UploadByPut(url, lstformData, contentBytes, actionResult, httpIndex);
        }

        public static void UploadFile(string url, string lstformData, string localfullPath, Action<string, int> actionResult, int httpIndex = 0)
        {
            // When the local file is missing, nothing is sent and actionResult is never called.
            // When it exists, the whole file is read into memory before the upload starts.
            if (File.Exists(localfullPath))
            {
                Debug.Log("调用HTTP Put");
                byte[] contentBytes = File.ReadAllBytes(localfullPath);
                Instance.UploadByPut(url, lstformData, contentBytes, actionResult, httpIndex);
            }
        }
         
        
    }
}
