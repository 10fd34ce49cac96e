using System.Collections.Generic;

/// <summary>
/// What each assistant says and plays for the events of a study session. Events are queued with
/// AddEvent and taken one at a time by GetAct, in the words of the user's chosen assistant.
/// </summary>
public class SpriteAct
{
    public class SpriteEvent
    {
        public string ActionName;
        public string Words;
    }

    private static readonly string[] AssistantList = { Global.ASSISTANT_FUZI, Global.ASSISTANT_BOBO, Global.ASSISTANT_LILY, Global.ASSISTANT_WANZI };

    //助手 -> 事件 -> 台词
    private static Dictionary<string, Dictionary<string, SpriteEvent>> ScriptList = new Dictionary<string, Dictionary<string, SpriteEvent>>();
    private static Queue<string> EventQueue = new Queue<string>();

    /// <summary>
    /// Builds every assistant's script with its default words; Welcome and Msg come from the server.
    /// Words may hold %nickname% and %title%.
    /// </summary>
    public static void GenScriptList()
    {
        ScriptList.Clear();
        EventQueue.Clear();
        foreach (string assistant in AssistantList)
        {
            Dictionary<string, SpriteEvent> script = new Dictionary<string, SpriteEvent>();
            script["Welcome"] = new SpriteEvent { ActionName = "say", Words = "%nickname%，欢迎回来！" };
            script["Msg"] = new SpriteEvent { ActionName = "say", Words = "" };
            script["Break1"] = new SpriteEvent { ActionName = "say", Words = "%nickname%，你去哪儿了？" };
            script["Break2"] = new SpriteEvent { ActionName = "say", Words = "休息好了吗？我们继续吧。" };
            script["Break3"] = new SpriteEvent { ActionName = "say", Words = "%title%，别走开太久哦。" };
            script["Break4"] = new SpriteEvent { ActionName = "say", Words = "回来了就接着背单词吧！" };
            script["Tired1"] = new SpriteEvent { ActionName = "say", Words = "%nickname%，是不是累了？" };
            script["Tired2"] = new SpriteEvent { ActionName = "say", Words = "有点慢哦，打起精神来！" };
            script["Tired3"] = new SpriteEvent { ActionName = "say", Words = "累了就起来活动一下吧。" };
            script["Tired4"] = new SpriteEvent { ActionName = "say", Words = "%title%，再坚持一会儿！" };
            script["TiredShort1"] = new SpriteEvent { ActionName = "say", Words = "错得有点多，慢一点想想。" };
            script["TiredShort2"] = new SpriteEvent { ActionName = "say", Words = "%nickname%，要专心哦。" };
            script["TiredShort3"] = new SpriteEvent { ActionName = "say", Words = "别着急，看清楚再回答。" };
            script["StudyHard30"] = new SpriteEvent { ActionName = "say", Words = "今天已经认真学习30分钟了，真棒！" };
            script["StudyHard60"] = new SpriteEvent { ActionName = "say", Words = "学习一小时了，%nickname%，了不起！" };
            script["StudyHard120"] = new SpriteEvent { ActionName = "say", Words = "两个小时了，注意休息眼睛哦。" };
            script["StudyHard500"] = new SpriteEvent { ActionName = "say", Words = "%title%，你已经攻克了500个难点！" };
            ScriptList[assistant] = script;
        }
    }

    public static void SetScript(string assistant, string eventName, string words)
    {
        if (!ScriptList.ContainsKey(assistant))
        {
            ScriptList[assistant] = new Dictionary<string, SpriteEvent>();
        }
        if (!ScriptList[assistant].ContainsKey(eventName))
        {
            ScriptList[assistant][eventName] = new SpriteEvent { ActionName = "say" };
        }
        ScriptList[assistant][eventName].Words = words;
    }

    //事件入队 num 次
    public static void AddEvent(string eventName, int num)
    {
        for (int i = 0; i < num; i++)
        {
            EventQueue.Enqueue(eventName);
        }
    }

    /// <summary>
    /// Takes the next queued event in Global.User.Assistant's words, or null when nothing is
    /// queued. An event the assistant has no script for is dropped.
    /// </summary>
    public static SpriteEvent GetAct()
    {
        while (EventQueue.Count > 0)
        {
            string eventName = EventQueue.Dequeue();
            if (Global.User.Assistant != null && ScriptList.ContainsKey(Global.User.Assistant) && ScriptList[Global.User.Assistant].ContainsKey(eventName))
            {
                return ScriptList[Global.User.Assistant][eventName];
            }
        }
        return null;
    }
}
