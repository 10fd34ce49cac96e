/*
 * Static helpers for voice audio: playing and stopping an AudioSource, loading bundled letter and
 * resource clips, building word and sentence audio paths, and downloading mp3 files for a queue of
 * word ids. Callers fill WordIdQueue and run DownNetAudio as a coroutine. It looks each id up in
 * AppData.WordList, saves word and sentence files under Application.persistentDataPath, attaches
 * the clips to the records and raises a load percentage. When it finishes, it clears the queue and
 * sets IsDownComplete. GetWordPath and GetSenPath share one folder layout, keyed by the user's
 * slow-voice flag and voice engine, and both create the matching local folder as a side effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
///     Sound类，用于封装语音操作
/// </summary>
public class Sound
{
    /// <summary>
    /// 当前声音是否下载完毕
    /// </summary>
    public static bool IsDownComplete = false;
    /// <summary>
    /// DownNetAudio walks this list with foreach across yields. Changing the list while that
    /// coroutine is suspended makes its next step throw.
    /// </summary>
    public static List<int> WordIdQueue = new List<int>();  //下载时用于存储单词ID

    public static FileInfo file;

    /// <summary>
    /// AudioSrource播放声音
    /// </summary>
    /// <param name="audio"></param>
    public static void Play(AudioSource audio)
    {
        //播放
        try
        {
            // With no clip loaded, only a warning is logged. Any exception, such as one from a
            // null source, is caught and logged.
            if (audio.clip != null)
            {
                Global.Log("play clip ok!");
                audio.Play();
            }
            else
            {
                Global.Warn("play clip is null");
            }
        }
        catch (Exception ex)
        {
            Global.Error("Play Error" + ex);
        }
        
    }

    /// <summary>
    /// 停止当前语音播放
    /// </summary>
    /// <param name="audio"></param>
    public static void Stop(AudioSource audio)
    {
        try
        {
            // Acts only when a clip is set and currently playing; otherwise nothing happens.
            if (audio.clip != null && audio.isPlaying)
            {
                audio.Stop();
            }
        }
        catch (Exception ex)
        {
            Global.Error("stop Error" + ex);
        }
    }

    /// <summary>
    /// 返回语音长度
    /// </summary>
    /// <param name="clip"></param>
    /// <param name="defaultLength"></param>
    /// <returns></returns>
    public static float Length(AudioClip clip, float defaultLength = 0f)
    {
        // A null clip yields the caller's fallback, which is 0 unless given.
        if (clip == null)
            return defaultLength;

        return clip.length;
    }

    public static void LoadChar(AudioSource audio, string c)
    {
        //加载本地字母音频数据
        try
        {
            string voice = "";
            // Maps the user's engine to one of three bundled letter voice folders. For example,
            // "emily" and "alice" use "bridget", and "nancy" uses "kate".
            if (Global.User.VoiceEngine == "paul")
                voice = "paul";
            else if (Global.User.VoiceEngine == "kate")
                voice = "kate";
            else if (Global.User.VoiceEngine == "bridget")
                voice = "bridget";
            else if (Global.User.VoiceEngine == "emily")
                voice = "bridget";
            else if (Global.User.VoiceEngine == "nancy")
                voice = "kate";
            else if (Global.User.VoiceEngine == "alice")
                voice = "bridget";

            // Resources.Load returns null for a missing asset rather than throwing. A missing
            // letter therefore leaves clip null, and Play then warns.
            audio.clip = Resources.Load<AudioClip>("audio/"+voice+"/char/" + c);
        }
        catch (Exception ex)
        {
            Global.Error("LoadChar: " + ex);
            audio.clip = null;
        }
    }

    public static void LoadLocalAudio(AudioSource audio, string resName)
    {
        //加载本地音频数据
        try
        {
            // Loads from the audio folder under Resources; a missing asset likewise leaves clip
            // null.
            audio.clip = Resources.Load<AudioClip>("audio/" + resName);
        }
        catch (Exception ex)
        {
            Global.Error("LoadChar: " + ex);
            audio.clip = null;
        }
    }
    
    /// <summary>
    /// 下载Mp3语音到本地
    /// </summary>
    public static IEnumerator DownNetAudio(bool isPreload)
    {
        AppData.WordInfo info;
        foreach (int wordId in WordIdQueue)
        {
            // Linear search by id. An id with no word record is logged and skipped, and its
            // sentences are not fetched.
            info = AppData.WordList.Find(delegate(AppData.WordInfo obj)
            {
                return obj.WordId == wordId;
            });

            if (info == null)
            {
                Global.Error("info == null");
                continue;
            }

            // The same relative name, info.Path followed by the id and ".mp3", is used on the
            // server and under persistentDataPath.
            string soundUrl = Global.Server+"voices/" + info.Path + wordId+".mp3";

            WWW www = new WWW(soundUrl);
            // Yielding the WWW suspends the coroutine until this download finishes, so files are
            // fetched one at a time.
            yield return www;

            // Only a request that succeeded is saved and counted; a failed one is logged.
            if (string.IsNullOrEmpty(www.error))
            {
                try
                {
                    //保存到本地路径
                    string localPath = Application.persistentDataPath + "/" + info.Path + wordId + ".mp3";
                    Global.Log("保存：" + localPath); 

                    // FileMode.Create overwrites any earlier copy of the file.
                    FileStream fileStream = new FileStream(localPath, FileMode.Create);
                    fileStream.Write(www.bytes, 0, www.bytes.Length);
                    fileStream.Flush();
                    fileStream.Close();
                    fileStream.Dispose();
                    // The clip is read from the request before Dispose releases it.
                    info.WordAudio = www.GetAudioClip();
                    www.Dispose();

                    // Each saved word adds 0.05 to the progress value of either the preload step
                    // or the word scene. For example, 20 saved words add 1.0.
                    if (isPreload)
                        PrepareProc.LoadPercent = PrepareProc.LoadPercent + 0.05f;
                    else
                        LwordScene.Instance().LoadPercent = LwordScene.Instance().LoadPercent + 0.05f;
                }
                catch (Exception ex)
                {
                    Global.Error("DownNetAudio Error!" + ex);
                }
            }
            else
                Global.Error("DownNetAudio " + soundUrl + ": " + www.error);

            // The word's sentences are fetched and saved the same way, under GetSenPath's name.
            foreach (AppData.SenInfo sen in info.SenList)
            {
                // GetSenPath returns e.g. "mp3/normal/paul/sen/013/1304". Dropping the "mp3/"
                // prefix gives "normal/paul/sen/013/1304", which is used for both the server URL
                // and the local file. GetSenPath has just created that local folder.
                string senPath = GetSenPath(sen.SenId).Substring("mp3/".Length);
                WWW senWww = new WWW(Global.Server + "voices/" + senPath + ".mp3");
                yield return senWww;
                // A failed sentence download is skipped without logging, unlike the word download
                // above.
                if (!string.IsNullOrEmpty(senWww.error))
                    continue;
                File.WriteAllBytes(Application.persistentDataPath + "/" + senPath + ".mp3", senWww.bytes);
                sen.SenAudio = senWww.GetAudioClip();
            }
        }

        // Runs only after every queued word is handled, so IsDownComplete marks the whole batch.
        WordIdQueue.Clear();
        IsDownComplete = true;
    }

    /// <summary>
    /// 获取单词发音路径
    /// </summary>
    /// <param name="word"></param>
    /// <returns></returns>
    public static string GetWordPath(string word)
    {
        try
        {
            // Matching is against the lowercase form in AppData.WordIdList, and the first match
            // wins.
            word = word.ToLower();
            int wordId = 0;

            foreach (AppData.WordIdInfo info in AppData.WordIdList)
            {
                if (info.Word == word)
                {
                    wordId = info.WordId;
                    break;
                }
            }

            //没找到
            if (wordId == 0)
            {
                return "";
            }

            //每100个单词一个目录，例如：1304/100 = 13  013
            int mp3Id = wordId/100;
            string mp3Path = "";
            // Pads the folder number to three digits. Id 57 gives 0 and "000", and id 2500 gives
            // 25 and "025". From id 10000 the folder number is 100 or more and is used as is.
            if (mp3Id < 10)
            {
                mp3Path = "00" + mp3Id.ToString();
            }
            else if (mp3Id >= 10 && mp3Id < 100)
            {
                mp3Path = "0" + mp3Id.ToString();
            }
            else
            {
                mp3Path = mp3Id.ToString();
            }

            string type = "normal";
            // Slow audio is chosen only when EnableVoiceSlow is exactly 1; 0 and any other value
            // give "normal".
            if (Global.User.EnableVoiceSlow != 0)
            {
                if (Global.User.EnableVoiceSlow == 1)
                    type = "slow";
                else
                    type = "normal";
            }

            string netPath = type + "/" + Global.User.VoiceEngine + "/word/" + mp3Path;
            
            // Creates e.g. persistentDataPath/normal/paul/word/013, without the "mp3/" prefix, so
            // later saves into that folder succeed.
            if (!Directory.Exists(Application.persistentDataPath + "/" + netPath))
            {
                Directory.CreateDirectory(Application.persistentDataPath + "/" + netPath);
            }

            //获取单词的网络地址 ,服务器和本地客户端上存储方式统一
            //例如 mp3/normal/paul/word/013/1304
            return "mp3/" + netPath + "/" + wordId;

        }
        catch (Exception ex)
        {
            // Any exception, such as one from a null word, is logged, and the method then returns
            // an empty path.
            Global.Error("GetCharacterPath: " + ex);
        }
        
        return "";
    }

    /// <summary>
    /// 获取例句发音路径
    /// </summary>
    /// <param name="senId"></param>
    /// <returns></returns>
    public static string GetSenPath(int senId)
    {
        try
        {
            //每100个例句一个目录，例如：1304/100 = 13  013
            int senMp3 = senId/100;
            string senMp3Path = "";
            // Same bucketing as GetWordPath: sentence id 980 gives 9 and folder "009".
            if (senMp3 < 10)
            {
                senMp3Path = "00" + senMp3.ToString();
            }
            else if (senMp3 >= 10 && senMp3 < 100)
            {
                senMp3Path = "0" + senMp3.ToString();
            }
            else
            {
                senMp3Path = senMp3.ToString();
            }

            //普通、慢速语音
            string type = "normal";
            if (Global.User.EnableVoiceSlow != 0)
            {
                if (Global.User.EnableVoiceSlow == 1)
                    type = "slow";
                else
                    type = "normal";
            }

            string netPath = type + "/" + Global.User.VoiceEngine + "/sen/" + senMp3Path;

            //检查客户端存储目录是否已经创建，没有则创建
            if (!Directory.Exists(Application.persistentDataPath + "/" + netPath))
            {
                Directory.CreateDirectory(Application.persistentDataPath + "/" + netPath);
            }

            //获取例句的网络地址 ,服务器和本地客户端上存储方式统一
            //例如 mp3/normal/paul/sen/013/1304
            return "mp3/" + netPath + "/" + senId;

        }
        catch (Exception ex)
        {
            // On any exception the error is logged and an empty path is returned.
            Global.Error("GetSenPath: " + ex);
        }

        return "";
    }

    public static string LoadCorrectVoice(string voice)
    {
        // Returns the given name if VoiceList contains it. Otherwise it falls back to the first
        // entry, so VoiceList must hold at least one entry.
        foreach (Global.VoiceInfo info in Global.VoiceList)
        {
            if (voice == info.VoiceName)
            {
                Global.Log("Sound GetCorrectVoice : " + info.VoiceName);
                return info.VoiceName;
            }
        }

        Global.Log("Sound GetCorrectVoice : " + Global.VoiceList[0].VoiceName);
        return Global.VoiceList[0].VoiceName;
               
    }

}
