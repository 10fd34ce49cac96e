using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using StubServer;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

/// <summary>The player against the server stand-in started in-process, in a fresh folder, as a new user starts it.</summary>
public sealed class Game : IDisposable
{
    public readonly WordServer Server;
    public readonly string Dir;
    public readonly int Port;

    public Game(string config = "", bool serverUp = true)
    {
        Dir = Path.Combine(Path.GetTempPath(), "wordgame-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable(Application.DataPathVariable, Path.Combine(Dir, "data"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new WordServer(Path.Combine(Dir, "state.json"));
        if (serverUp) Server.Start(Port);
        File.WriteAllText(Path.Combine(Dir, "config.txt"), $"WEBSERVER=http://127.0.0.1:{Port}/api/\nAUDIOSERVER=http://127.0.0.1:{Port}/\n{config}");
        Restart();
    }

    /// <summary>Starts the player again in the same folder, as a second run does.</summary>
    public void Restart()
    {
        Engine.Reset();
        typeof(BackTimer).GetField("created", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Global.User.HasLogin = false;
        Global.IfContinueRun = 0;
        Global.DebugMode = 0;
        Global.User.EnableCet4 = 0;
        Directory.SetCurrentDirectory(Dir);
        Host.Start(Path.Combine(Dir, "player.log"));
    }

    public string Log => File.ReadAllText(Path.Combine(Dir, "player.log"));

    /// <summary>Runs the commands in order and returns what the last one printed.</summary>
    public string Do(params string[] commands)
    {
        string said = "";
        foreach (string c in commands) said = Host.Do(c);
        return said;
    }

    public string Show() => Host.Show();
    public GameObject Find(string name) => Host.Find(name);
    public string Text(string name) => Find(name).GetComponent<Text>().text;

    /// <summary>Stops the server stand-in once the client logs a line holding that text, as a network that drops there.</summary>
    public void StopServerAt(string logged)
    {
        Action<string, LogType> stop = null;
        stop = (text, type) =>
        {
            if (!text.Contains(logged)) return;
            Engine.Logged -= stop;
            Server.Stop();
        };
        Engine.Logged += stop;
    }

    public void Login(string name, string password) =>
        Do($"type iUserName {name}", $"type iPassword {password}", "click bLogin", "wait 3");

    public void Dispose()
    {
        Engine.Reset();
        Server.Stop();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
