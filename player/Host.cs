// The start: a short host that plays Unity's part for the scripts. It builds each scene from the
// scene table (scripts, their fields filled with objects named after them, each panel's controls
// under that panel, the few extra parts a script looks up), loads prefabs from the prefab table,
// runs the frame loop and takes a user's commands, printing the screen on `show`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Object = UnityEngine.Object;

public static class Host
{
    public static bool Quit;
    static readonly List<string> errors = new List<string>();
    static StreamWriter log;

    /// <summary>Every scene the scripts load, with what it holds ("exammem" is not in this program). Each script's
    /// panels are listed as "panel:control,control": the controls the script uses only while that panel is open.</summary>
    static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>
    {
        ["login"] = () =>
        {
            Place<BackTimer>();
            login l = Place<login>("pActive:tPhone,iCode,bActiveOk,bActiveNext,bActiveSend pForget:iForgetName,iForgetReg,iForgetPwd,iForgetPwd2,bForgetReg,bForgetOk,bForgetBack"
                + " pReg:iRegName,iRegPhone,iRegVcode,iRegPwd,iRegPwd2,bRegVcode,bRegOk,bRegBack,toTerm,bTerm,pTerm pTerm:bTermOk"
                + " pChange:tChangeName,iChangeVcode,iChangeNewPwd,iChangeNewPwd2,bChangeOk,bChangeCancel,bChangeVcode Reporter");
            l.toTerm.isOn = true;
            l.Reporter.AddComponent<Reporter>();
            l.Reporter.AddComponent<ReporterGUI>();
            Place<LogClick>("", Control<Button>("LogButton").gameObject);
        },
        ["main"] = () =>
        {
            Place<main>("pTip:bTipOk pHelp:bCloseHelp pContinue:bContinueYes,bContinueNo pDataIntro:bDataIntroClose sA"
                + " pQuit:bQuitYes,bQuitNo,tQuitDay,tQuit1,tQuit2,tDataIntro,iQcode pWord:bWordOk,tWordWord,tWordIpa,tWordExplain,tWordSen1,tWordSen2").sA.AddComponent<Animator>();
            Control<AudioSource>("EndAudio");
        },
        ["quit"] = () => { Place<quit>("pQuit pInfo:tTip,bOk"); Control<AudioSource>("EndAudio"); },
        ["study"] = () =>
        {
            study s = Place<study>("pPoint pAnima pShow:bYes,bNo pExplain:bRight,bWrong pPass:bPass,tPass pSpell:bSpell,tSpell pWord"
                + " pEnd:tEndTip,bEndBack,tEndBack,bContinue,tContinue pInfo:bInfoBack pMemShowN:bNClose,bNUse,vMem,tgMem pMemShowU:bUClose,bUPost,bUUse,toMemU,iMemU sA"
                + " pBoard:bBackspace,bKeySound,bBoard,tBoard,aBoard," + string.Join(",", Enumerable.Range('A', 26).Select(c => "b" + (char)c)));
            s.pWord.AddComponent<Button>();
            s.tWord.gameObject.AddComponent<Button>();
            s.sA.AddComponent<Animator>();
            Place<pAnima>("", s.pAnima);
            Place<pPoint>("", s.pPoint);
            Place<pAnimaUp>("", Control<RectTransform>("pAnimaUp").gameObject);
        },
        ["exam"] = () => Place<exam>("pBook:bBookStart,bBookBack,tBook1,tBook2,vBook,tgBook,bFree,bPrimary,bJunior,bSenior,bCet4,bCet6,bToefl,bPost,bIelts"
            + " pLesson:bLessonStart,bLessonBack,tLesson1,tLesson2,vLesson,tgLesson"),
        ["examword"] = () => Place<examword>("pQuit"),
        ["book"] = () => Place<book>(),
        ["dict"] = () => Place<dict>("pWord:tWord,tIpa,tExplain,tSen1,tSen2"),
        ["setting"] = () =>
        {
            setting s = Place<setting>("pAbout:tAboutSen1,bAboutOk pWaitting:tWaitting");
            s.to3.gameObject.SetActive(false);
            s.to4.gameObject.SetActive(false);
            s.toIpaUk.group = s.toIpaUs.group = Control<ToggleGroup>("tgIpa");
            s.to0.group = s.to1.group = s.to2.group = s.to3.group = s.to4.group = Control<ToggleGroup>("tgVoice");
        },
        ["assistant"] = () => Place<assistant>("pWaitting:tWaitting"),
        ["data"] = () => Place<data>(),
        ["user"] = () => Place<user>("pSign"),
        ["intro"] = () => Place<intro>(),
        ["test"] = () => Place<test>(),
    };

    /// <summary>The prefabs the scripts load, with the components, children and tag their callers look up.</summary>
    static void MakePrefabs()
    {
        Resources.Prefabs.Clear();
        Prefab<Toggle>("LessonItem", "lesson", typeof(Image), "Background:Image", "Checkmark:Image", "Box:Image", "Name:Text", "Count:Text", "Loop:Text");
        Prefab<Toggle>("WordItem", "word", typeof(Button), "Label:Text");
        Prefab<Toggle>("BookItem", "item", null, "Name:Text", "Expire:Text");
        Prefab<Toggle>("ListItem", "item", null, "Label:Text");
        Prefab<Toggle>("MemItem", "MemItem", null, "User:Text", "Used:Text", "Context:Text");
        Prefab<RectTransform>("Char", "Char", null);
        Prefab<RectTransform>("CAnima", "CAnima", null);
        Prefab<RectTransform>("CAnimaUp", "CAnima", null);
        foreach (string t in new[] { "StudyChar", "StudyCharSingleLine", "StudyCharDoubleLine", "StudyIpaChar", "StudyIpaCharSingleLine", "StudyIpaCharDoubleLine", "StudyIpa" })
            Prefab<Text>(t, "Untagged", null);
    }

    static void Prefab<T>(string name, string tag, Type extra, params string[] children) where T : Component
    {
        var g = new GameObject(name) { tag = tag };
        if (extra != null) g.AddComponent(extra);
        g.AddComponent(typeof(T));
        foreach (string c in children)
        {
            string[] p = c.Split(':');
            var child = new GameObject(p[0]);
            child.AddComponent(p[1] == "Text" ? typeof(Text) : typeof(Image));
            child.transform.SetParent(g.transform, false);
        }
        Resources.Prefabs[name] = g;
    }

    /// <summary>A new scene object carrying one component (a button gets its label, as Unity's default one does).</summary>
    static T Control<T>(string name) where T : Component
    {
        var g = new GameObject(name);
        Engine.AddRoot(g);
        return Add<T>(g);
    }

    static T Add<T>(GameObject g) where T : Component => (T)Add(g, typeof(T));
    static Component Add(GameObject g, Type t)
    {
        if (typeof(Button).IsAssignableFrom(t)) g.AddComponent<Image>();
        Component c = t == typeof(RectTransform) ? g.transform : g.AddComponent(t);
        if (c is Button || c is Toggle)
        {
            var label = new GameObject("Text");
            label.AddComponent<Text>();
            label.transform.SetParent(g.transform, false);
        }
        return c;
    }

    /// <summary>Places a script on its own object (or a given one) and fills each empty public field of an engine
    /// type with a new object named after the field; the named panels ("panel:control,control") take their
    /// controls as children and start inactive.</summary>
    static T Place<T>(string inactivePanels = "", GameObject on = null) where T : MonoBehaviour
    {
        if (on == null) { on = new GameObject(typeof(T).Name); Engine.AddRoot(on); }
        var script = on.AddComponent<T>();
        foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!typeof(Object).IsAssignableFrom(f.FieldType) || f.GetValue(script) is Object o && o) continue;
            var g = new GameObject(f.Name);
            g.transform.SetParent(on.transform, false);
            f.SetValue(script, f.FieldType == typeof(GameObject) ? g : (object)Add(g, f.FieldType));
        }
        foreach (string p in inactivePanels.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] part = p.Split(':');
            var panel = (GameObject)typeof(T).GetField(part[0]).GetValue(script);
            foreach (string c in part.Length > 1 ? part[1].Split(',') : new string[0])
            {
                object control = typeof(T).GetField(c).GetValue(script);
                (control is GameObject g ? g.transform : ((Component)control).transform).SetParent(panel.transform, false);
            }
            panel.SetActive(false);
            panels.Add(part[0]);
        }
        return script;
    }

    static void Dialogs()
    {
        ModalPanel m = Place<ModalPanel>();
        foreach (Component c in new Component[] { m.Message, m.yesButton, m.noButton, m.cancelButton })
            c.transform.SetParent(m.modalPanelObject.transform, false);
        foreach (var (text, button) in new[] { (m.yesButtonText, m.yesButton), (m.noButtonText, m.noButton), (m.cancelButtonText, m.cancelButton) })
        {
            Object.DestroyImmediate(button.transform.GetChild(0).gameObject);
            text.transform.SetParent(button.transform, false);
        }
        m.modalPanelObject.SetActive(false);
        ModalWaitting w = Place<ModalWaitting>();
        w.tMsg.transform.SetParent(w.modalPanelObject.transform, false);
        w.modalPanelObject.SetActive(false);
    }

    static readonly HashSet<string> panels = new HashSet<string>();

    static Action Build(string name) => scenes.TryGetValue(name, out Action build) ? () => { panels.Clear(); Dialogs(); build(); } : null;

    /// <summary>Runs Init once, as the first scene's start-up, then loads "login".</summary>
    public static void Start(string logFile = "player.log")
    {
        if (log == null)
        {
            Engine.Logged += (text, type) =>
            {
                log.WriteLine(type + ": " + text);
                if (type == LogType.Error || type == LogType.Exception) errors.Add(text.Split('\n')[0]);
            };
            Application.Quitting += () => Quit = true;
        }
        log?.Dispose();
        log = new StreamWriter(logFile, false, Encoding.UTF8) { AutoFlush = true };
        Quit = false;
        errors.Clear();
        Engine.SceneBuilder = Build;
        MakePrefabs();
        Engine.BeginLoad();
        Place<Init>();
        Engine.EndLoad();
        Engine.LoadScene("login");
        Engine.Run(1);
    }

    /// <summary>The active object of that name; "NAME#N" picks the N-th of several.</summary>
    public static GameObject Find(string name)
    {
        int n = 1, hash = name.LastIndexOf('#');
        if (hash > 0 && int.TryParse(name.Substring(hash + 1), out n)) name = name.Substring(0, hash);
        return Engine.ActiveObjects().Where(g => g.name == name).Skip(n - 1).FirstOrDefault();
    }

    static readonly Dictionary<char, KeyCode> named = new Dictionary<char, KeyCode>
    {
        [' '] = KeyCode.Space, ['\r'] = KeyCode.Return, ['\b'] = KeyCode.Backspace,
    };
    static KeyCode KeyOf(char c) =>
        char.IsLetter(c) && c < 128 ? KeyCode.A + (char.ToLower(c) - 'a') : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0')
        : named.TryGetValue(c, out KeyCode k) ? k : KeyCode.None;

    /// <summary>Carries out one command, then runs one simulated second; returns what it prints.</summary>
    public static string Do(string line)
    {
        string[] p = line.Trim().Split(' ', 3);
        string cmd = p[0], arg = p.Length > 1 ? p[1] : "", rest = p.Length > 2 ? p[2] : "";
        string said = "";
        GameObject target = null;
        if ("click type toggle".Contains(cmd) && cmd != "" && (target = Find(arg)) == null) return "no active " + arg;
        switch (cmd)
        {
            case "click":
                var b = target.GetComponent<Button>();
                if (b == null) return arg + " is not a button";
                if (!b.IsInteractable()) return arg + " can't be clicked";
                Safely(b.onClick.Invoke);
                break;
            case "type":
                var i = target.GetComponent<InputField>();
                if (i == null) return arg + " is not an input field";
                i.Select();
                Safely(() => i.text = rest);
                Input.Feed(new[] { KeyCode.None });
                break;
            case "keys":
                foreach (char c in line.Trim().Substring(4).TrimStart())
                {
                    Input.Feed(new[] { KeyOf(c) }, c.ToString());
                    Engine.Run(0.1f);
                }
                break;
            case "key":
                if (!Enum.TryParse(arg, true, out KeyCode key)) return "no key " + arg;
                char typed = named.FirstOrDefault(kv => kv.Value == key).Key;
                Input.Feed(new[] { key }, typed != '\0' ? typed.ToString() : key >= KeyCode.A && key <= KeyCode.Z ? ((char)key).ToString() : "");
                break;
            case "toggle":
                var t = target.GetComponent<Toggle>();
                if (t == null) return arg + " is not a toggle";
                if (!t.IsInteractable()) return arg + " can't be clicked";
                if (!(t.isOn && t.group && !t.group.allowSwitchOff)) Safely(() => t.isOn = !t.isOn);
                break;
            case "wait":
                Engine.Run(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "scene": Engine.LoadScene(arg); break;
            case "pause": Engine.Broadcast("OnApplicationPause", true); break;
            case "resume": Engine.Broadcast("OnApplicationPause", false); break;
            case "show": said = Show(); break;
            case "quit": Quit = true; return "";
            case "": return "";
            default: return "commands: click NAME, type NAME TEXT, keys TEXT, key KEYCODE, toggle NAME, wait SECONDS, scene NAME, pause, resume, show, quit";
        }
        Engine.Run(1);
        return said;
    }

    /// <summary>Runs a control's listeners; an exception is logged and play goes on, as Unity's event system does.</summary>
    static void Safely(Action listeners)
    {
        try { listeners(); }
        catch (Exception e) { Debug.LogError(e.ToString()); }
    }

    /// <summary>The screen: active texts, input fields, buttons, toggles and open panels, one a line, then new errors.</summary>
    public static string Show()
    {
        var sb = new StringBuilder();
        var seen = new Dictionary<string, int>();
        var labels = new HashSet<Text>();
        foreach (GameObject g in Engine.ActiveObjects().ToList())
        {
            string name = g.name;
            seen[name] = seen.TryGetValue(name, out int k) ? k + 1 : 1;
            if (seen[name] > 1) name += "#" + seen[name];
            var sel = g.GetComponent<Selectable>();
            if (sel != null)
            {
                Text[] own = g.GetComponentsInChildren<Text>();
                labels.UnionWith(own);
                string text = string.Join(" | ", own.Select(x => x.text).Where(x => x != ""));
                string state = sel is Toggle t ? (t.isOn ? "[x] " : "[ ] ") : "";
                if (sel is InputField input) text = "\"" + input.text + "\"";
                sb.AppendLine(name + ": " + state + text + (sel.IsInteractable() ? "" : " (disabled)"));
            }
            else if (g.GetComponent<Text>() is Text x && !labels.Contains(x) && x.text != "")
                sb.AppendLine(name + ": " + x.text);
            else if (panels.Contains(g.name) || g.name == "modalPanelObject")
                sb.AppendLine(name + ": open");
        }
        foreach (string e in errors) sb.AppendLine("ERROR: " + e);
        errors.Clear();
        return sb.ToString();
    }
}
