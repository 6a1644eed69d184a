using System;
using System.IO;
using UnityEngine;
using LuaInterface;
using UnityEngine.Networking;
using System.Security.Cryptography;
using System.Collections.Generic;

using System.Text;

namespace JalbeRix
{

    /// <summary>
    /// Game相关的Lua Libs.
    /// </summary>
    public static class GameLuaWrappers
    {

        public static bool IsEditor()
        {

#if UNITY_EDITOR
            return true;
#else
            return false;
#endif
        }
        /// <summary>
        /// 根据路径得到全路径，用以读取非assets下的东西
        /// </summary>
        public static string GetRealPath(string filePath)
        {
            return filePath;
        }

        /// <summary>
        /// 重启Lua，不重新加载Lua脚本.
        /// </summary>
        public static void ReStart()
        {
            GameMgr.Instance.GetLuaEngine().ClearAndReStart();
        }

        #region 加载和下载

        /// <summary>
        /// 重加载Protobuf，一般是Lua中加载Proto文件后，重新注册Protobuf类型。
        /// </summary>
        public static void ReLoadProto()
        {
            JalbeRixEntry.GetManager<NetWorkManager>().LoadProto();
        }


        #region NetWork

        /// <summary>
        /// 创建并且连接
        /// </summary>
        public static void ConnectServer(string ip, int port, byte channel)
        {
            JalbeRixEntry.GetManager<NetWorkManager>().CreateNetWorkChannelAndConnect(ip, port, channel);
        }

        /// <summary>
        /// 断连并且销毁
        /// </summary>
        public static void DisConnectServer(byte channel)
        {
            JalbeRixEntry.GetManager<NetWorkManager>().DestoryNetWorkChannel(channel);
        }

        /// <summary>
        /// 绑定网络事件
        /// </summary>
        public static NetWorkLuaHandler BindNetWorkHandler(LuaTable handle)
        {
            return JalbeRixEntry.GetManager<NetWorkManager>().BindHandler(handle);
        }

        /// <summary>
        /// 绑定网络消息解析table 整合模式
        /// </summary>
        /// <param name="handle"></param>
        public static bool BindRecvTable(LuaTable protoTable, UInt64 key)
        {
            return JalbeRixEntry.GetManager<NetWorkManager>().BindRecvTable(protoTable, key);

        }

        /// <summary>
        /// 棋牌专属 绑定网络消息解析table 整合模式
        /// </summary>
        /// <param name="handle"></param>
        public static bool BindRecvTableGame(LuaTable protoTable, int gameidx, UInt16 btcmd)
        {
            return JalbeRixEntry.GetManager<NetWorkManager>().BindRecvTableGame(protoTable, gameidx, btcmd);

        }
        #endregion

        #region DownLoad

        /// <summary>
        /// 绑定网络事件
        /// </summary>
        public static DownloadLuaHandler BindDownloadHandler(LuaTable handle)
        {
            return JalbeRixEntry.GetManager<DownloadManager>().BindHandler(handle);
        }
        

        public static void UnBindDownHandler()
        {
            JalbeRixEntry.GetManager<DownloadManager>().UnBindHandler();
        }

        #endregion

        /// <summary>
        /// 绑定平台事件
        /// </summary>
        public static PlatformLuaHandler BindPlatformHandler(LuaTable handle, string packageName)
        {
            return JalbeRixEntry.GetManager<PlatformUtil>().BindHandler(handle, packageName);
        }

        #endregion

        #region 加解密

        /// <summary>
        /// 给的字符串进行md5 32位格式
        /// </summary>
        /// <param name="source">原始字符</param>
        /// <returns></returns>
        public static string  EncryptWithMD5(string source)
        {
            byte[] sor = Encoding.UTF8.GetBytes(source);
            MD5 md5 = MD5.Create();
            byte[] result = md5.ComputeHash(sor);
            StringBuilder strbul = new StringBuilder(40);
            for (int i = 0; i < result.Length; i++)
            {
                strbul.Append(result[i].ToString("x2"));//加密结果"x2"结果为32位,"x3"结果为48位,"x4"结果为64位  
            }
            return strbul.ToString();
        }


        //16
        public   static string EncrypFileMD5(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    Stream fs = new FileStream(filePath, FileMode.Open);
                    int len = (int)fs.Length;
                    byte[] data = new byte[len];
                    fs.Read(data, 0, len);
                    fs.Close();
                    return BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(data), 4, 8).Replace("-", "");
                }
                return "";
            }
            catch (FileNotFoundException e)
            {
                Debug.Log(e.Message);
                return "";
            }
        }

        /// <summary>
        /// md5的另一种实现方法，记得在lua中进行调用.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        //32
        public  static string EncrypFileMD532(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    Stream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open);
                    int len = (int)fs.Length;
                    byte[] data = new byte[len];
                    fs.Read(data, 0, len);
                    fs.Close();
                    return BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(data)).Replace("-", "");
                }
                return "";
            }
            catch (FileNotFoundException e)
            {
                Debug.Log(e.Message);
                return "";
            }
        }


        #endregion
        #region 文件操作

        /// <summary>
        /// 删除文件夹及其所有的子目录和文件
        /// </summary>
        /// <param name="path"></param>
        public static void RemoveDirectory(string path)
        {
            var fatherDir = new DirectoryInfo(path);
            if (fatherDir.Exists)
            {
                fatherDir.Delete(true);
            }
        }
       
        #endregion



        //RES中加载prefeb
        public static GameObject LoadPrefebWithRes(string path)
        {
            return UnityEngine.Resources.Load(path) as GameObject;
        }

        //RES中加载 material
        public static Material LoadMaterialWithRes(string path)
        {
            return UnityEngine.Resources.Load(path) as Material;
        }
      
        /// <summary>
        /// 本地文件创建2d贴图
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Texture2D  CreateTexture2D(string fullpath)
        {

            Stream fs = new System.IO.FileStream(fullpath, System.IO.FileMode.Open,FileAccess.Read);
            int len = (int)fs.Length;
            byte[] buffer = new byte[len];
            fs.Read(buffer, 0, len);
            fs.Close();
            fs.Dispose();
            Texture2D mTexutre = new Texture2D(0, 0);
            mTexutre.LoadImage(buffer);
            mTexutre.Apply();
            return mTexutre;
        }


        #region 文件与文件夹拷贝
        /// <summary>
        /// 拷贝ab
        /// </summary>
        /// <param name="srcDis"></param>
        /// <param name="tgtDir"></param>
        public static void CopyAbDis(string srcDis,string infoFileName,string tgtDir,bool isDes, LuaTable handle)
        {
            string path = srcDis + "/"+ infoFileName;
            CopyFile(path,tgtDir);
            CopyFile(path + ".manifest", tgtDir);
            AssetBundle assetBundle = null;
            EncryptStream encryptStream = null;
            if (isDes)
            {
                byte[] bytes = System.IO.File.ReadAllBytes(tgtDir+"/"+ infoFileName);
                Cryptor cryptor = new Cryptor();
                assetBundle = AssetBundle.LoadFromMemory(cryptor.Decrypt(bytes));
            }
            else
            {
                encryptStream =  new EncryptStream(tgtDir + "/" + infoFileName, System.IO.FileMode.Open, FileAccess.Read, FileShare.None, 4096,false);

                assetBundle = AssetBundle.LoadFromStream(encryptStream);
            }

            List<string> abNameLstTemp = new List<string>(
                ((AssetBundleManifest)assetBundle.LoadAsset("AssetBundleManifest")).GetAllAssetBundles()
            );
            assetBundle.Unload(true);
            if (encryptStream != null)
            {
                encryptStream.Close();
            }
            for (int i = 0; i < abNameLstTemp.Count; i++)
            {
                String src = srcDis + "/" + abNameLstTemp[i];
                CopyFileAsync(src, tgtDir);
                CopyFileAsync(src + ".manifest", tgtDir);

                handle.GetLuaFunction("CopyCallback").Call(handle, abNameLstTemp.Count);
            }
        }
        /// <summary>
        /// 拷贝文件夹到相应位置
        /// </summary>
        /// <param name="srcDir"></param>
        /// <param name="tgtDir"></param>
        public static void CopyFileAsync(string srcDir,string tgtDir)
        {
            var srcHttp = new WWW(srcDir);
            while (!srcHttp.isDone)
            {

            }
            DirectoryInfo di = new DirectoryInfo(tgtDir);
            if (!di.Exists)
            {
                di.Create();
            }

            File.WriteAllBytes(tgtDir + "/" + Path.GetFileName(srcDir), srcHttp.bytes);
            srcHttp.Dispose();

        }
        /// <summary>
        /// 拷贝文件夹到相应位置
        /// </summary>
        /// <param name="srcDir"></param>
        /// <param name="tgtDir"></param>
        public static void CopyFile(string srcDir, string tgtDir)
        {
            var srcHttp = new WWW(srcDir);
            while (!srcHttp.isDone)
            {

            }
            DirectoryInfo di = new DirectoryInfo(tgtDir);
            if (!di.Exists)
            {
                di.Create();
            }

            File.WriteAllBytes(tgtDir + "/" + System.IO.Path.GetFileName(srcDir), srcHttp.bytes);
            srcHttp.Dispose();
           
        }

        /// <summary>
        /// 拷贝整个文件夹
        /// 第一个参数：拷贝的绝对路径目录
        /// 第二个参数：拷贝到哪里的路径
        /// </summary>
        /// <returns></returns>
        public static bool CopyDirectory(string srcDir, string tgtDir)
        {
            DirectoryInfo source = new DirectoryInfo(srcDir);
            DirectoryInfo target = new DirectoryInfo(tgtDir);

            if ((target.FullName + Path.DirectorySeparatorChar).StartsWith(source.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase))
            {
                Debug.Log("父目录不能拷贝到子目录！");
                return false;
            }

            if (!source.Exists)
            {
                return false;
            }

            if (!target.Exists)
            {
                target.Create();
            }

            FileInfo[] files = source.GetFiles();
            DirectoryInfo[] dirs = source.GetDirectories();
            if (files.Length == 0 && dirs.Length == 0)
            {
                return false;
            };

            //copy文件
            for (int i = 0; i < files.Length; i++)
            {
                File.Copy(files[i].FullName, System.IO.Path.Combine(target.FullName, files[i].Name), true);
            }

            //copy文件夹
            for (int j = 0; j < dirs.Length; j++)
            {
                CopyDirectory(dirs[j].FullName, System.IO.Path.Combine(target.FullName, dirs[j].Name));
            }

            return true;

        }
        #endregion


        #region 截屏操作
        /// <summary>
        /// 截屏
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="filepath"></param>
        public static Texture2D CaptureScreenWithRect(Rect rect,string filepath)
        {
            Texture2D tex = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGB24, false);
            tex.ReadPixels(rect, 0, 0);
            tex.Apply();
            byte[] bytes = tex.EncodeToPNG();
            string fullPath = GameLuaWrappers.GetRealPath(filepath);
            File.WriteAllBytes(fullPath, bytes);
            Debug.Log(string.Format("截张: {0}", fullPath));
            return tex;
        }
        /// <summary>
        /// 截屏
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="rect"></param>
        /// <param name="filepath"></param>
        public static Texture2D CaptureCamera(Camera camera, Rect rect, string filepath)
        {
            // 创建一个RenderTexture对象  
            RenderTexture rt = new RenderTexture((int)rect.width, (int)rect.height,0);
            // 临时设置相关相机的targetTexture为rt, 并手动渲染相关相机  
            camera.targetTexture = rt;
            camera.Render();

            // 激活这个rt, 并从中中读取像素。  
            RenderTexture.active = rt;
            Texture2D screenShot = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGB24, false);
            screenShot.ReadPixels(rect, 0, 0);
            screenShot.Apply();

            // 重置相关参数，以使用camera继续在屏幕上显示  
            camera.targetTexture = null;
            RenderTexture.active = null;
            GameObject.Destroy(rt);
            // 最后将这些纹理数据，成一个png图片文件  
            byte[] bytes = screenShot.EncodeToPNG();
            string fullPath = GameLuaWrappers.GetRealPath(filepath); 
            File.WriteAllBytes(fullPath, bytes);
            Debug.Log(string.Format("截屏了一张照片: {0}", fullPath));

            return  screenShot;
        }
        #endregion

        #region ANDROID / JAIOS原生方法封装
        //静态实例化java类
        //java中静态成员变量数组会自动转换为CS的对象，也就是说 GetStatic 方法 也可以获取数组成员，但是必须前面加 AndroidJavaObject 修饰符
        static AndroidJavaObject javaArrayFromCS(string[] values)
        {
            AndroidJavaClass arrayClass = new AndroidJavaClass("java.lang.reflect.Array");
            AndroidJavaObject arrayObject = arrayClass.CallStatic<AndroidJavaObject>("newInstance", new AndroidJavaClass("java.lang.String"), values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                arrayClass.CallStatic("set", arrayObject, i, new AndroidJavaObject("java.lang.String", values[i]));
            }
            return arrayObject;
        }

        public static AndroidJavaObject GetStaticJavaObject(AndroidJavaClass javaClass, string name)
        {
            return javaClass.GetStatic<AndroidJavaObject>(name);
        }

        public static void CallJavaFuncVoid(AndroidJavaObject obj, string methodName, params object[] args)
        {
            obj.Call(methodName, args);
        }

        public static Int32 CallJavaFuncInt(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.Call<Int32>(methodName, args);
        }

        public static String CallJavaFuncString(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.Call<String>(methodName, args);
        }

        public static Double CallJavaFuncdouble(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.Call<Double>(methodName, args);
        }

        public static void CallJavaFuncVoid(AndroidJavaObject obj, string methodName)
        {
            obj.Call(methodName);
        }

        public static Int32 CallJavaFuncInt(AndroidJavaObject obj, string methodName)
        {
            return obj.Call<Int32>(methodName);
        }

        public static String CallJavaFuncString(AndroidJavaObject obj, string methodName)
        {
            return obj.Call<String>(methodName);
        }
        public static Double CallJavaFuncdouble(AndroidJavaObject obj, string methodName)
        {
            return obj.Call<Double>(methodName);
        }

        //静态函数调用
        public static void CallStaticJavaFuncVoid(AndroidJavaObject obj, string methodName, params object[] args)
        {
            obj.CallStatic(methodName, args);
        }

        public static void CallStaticJavaFuncVoidStringList(AndroidJavaObject obj, string methodName, string[] values)
        {
            obj.CallStatic(methodName, javaArrayFromCS(values));
        }
        public static Int32 CallStaticJavaFuncInt(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.CallStatic<Int32>(methodName, args);
        }

        public static String CallStaticJavaFuncString(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.CallStatic<String>(methodName, args);
        }

        public static Double CallStaticJavaFuncdouble(AndroidJavaObject obj, string methodName, params object[] args)
        {
            return obj.CallStatic<Double>(methodName, args);
        }

        public static void CallStaticJavaFuncVoid(AndroidJavaObject obj, string methodName)
        {
            obj.CallStatic(methodName);
        }

        public static Int32 CallStaticJavaFuncInt(AndroidJavaObject obj, string methodName)
        {
            return obj.CallStatic<Int32>(methodName);
        }

        public static String CallStaticJavaFuncString(AndroidJavaObject obj, string methodName)
        {
            return obj.CallStatic<String>(methodName);
        }

        public static Double CallStaticJavaFuncdouble(AndroidJavaObject obj, string methodName)
        {
            return obj.CallStatic<Double>(methodName);
        }



        #endregion

        #region
        /// <summary>
        /// 本来想直接用Transfomer里自带的换来换去，但是float没办法直接判断值相等，只能这样了
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static bool MiMoveTowards(Transform trans, float x, float y, float z, float dt)
        {

            Vector3 tar = new Vector3(x, y, z);
            trans.localPosition = Vector3.MoveTowards(trans.localPosition, tar, dt);

            return trans.localPosition == tar;
        }
        public static bool MiRotateTowards(Transform trans, float x, float y, float z, float w, float dt)
        {

            Quaternion tar = new Quaternion(x, y, z, w);

            trans.localRotation =  Quaternion.Lerp(trans.localRotation, tar, dt);

            return trans.localRotation == tar;
        }


        #endregion
    }
}
