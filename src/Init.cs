/*
 * Fills in version and platform fields on Global at startup, then sets up the window or clears
 * saved preferences depending on whether it runs outside the editor. It then reads the debug file
 * for switches and server overrides.
 */
using SimpleJSON;
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.InteropServices;

using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

public class Init : MonoBehaviour
{
  /// <summary>
  /// Only x and y are used, as the window's top-left corner when it is repositioned.
  /// </summary>
  public Rect screenPosition;

  const uint SWP_SHOWWINDOW = 0x0040;
  const int GWL_STYLE = -16;
  const int WS_BORDER = 1;
  const int WS_POPUP = 0x800000;

  [DllImport("user32.dll")]
  static extern System.IntPtr SetWindowLong(IntPtr _hwnd, int _nIndex, int dwNewLong);

  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

  [DllImport("user32.dll")]
  static extern IntPtr GetForegroundWindow();

  void Awake()
  {
    // Application.version needs at least three dot-separated integers, so "1.4.2" gives 1, 4 and
    // 2; fewer parts or a non-number throws here.
    Global.MajorVer = Int32.Parse(Application.version.Split('.')[0]);
    Global.MinorVer = Int32.Parse(Application.version.Split('.')[1]);
    Global.RevisionVer = Int32.Parse(Application.version.Split('.')[2]);

    bool setRC = false;
    Global.ClinetType = Global.CLIENT_TYPE_WIN;
    Global.Platform = Global.PLATFORM_WIN;
    if (!Application.isEditor)
      setRC = true;

    if (setRC)
    {
      // Change Resolution
      Resolution[] r = Screen.resolutions;
      // Picks the last listed resolution, in windowed mode; an empty list would throw.
      Screen.SetResolution(r[r.Length - 1].width, r[r.Length - 1].height, false);

      // Change Window Style
      SetWindowLong(GetForegroundWindow(), GWL_STYLE, WS_BORDER);
      // The size comes from Screen.currentResolution, not from the values just passed to
      // SetResolution.
      SetWindowPos(GetForegroundWindow(), 0, (int)screenPosition.x, (int)screenPosition.y, Screen.currentResolution.width, Screen.currentResolution.height, SWP_SHOWWINDOW);
    }
    else
    {
      // In the editor, saved preferences are wiped so each play starts without them.
      PlayerPrefs.DeleteAll();
      Debug.Log("======================PlayerPrefs  DeleteAll===================");
    }

    // Each check re-reads the file. A switch counts if its text appears anywhere in the file.
    // Override values run to the end of their line and are trimmed.
    if (File.Exists(Global.DebugFile) && File.ReadAllText(Global.DebugFile).IndexOf("DEBUGMODE=1") != -1)
      Global.DebugMode = 1;
    // A line WEBSERVER=http://host:port/api/ points the client at another web server.
    if (File.Exists(Global.DebugFile) && File.ReadAllText(Global.DebugFile).IndexOf("WEBSERVER=") != -1)
      Global.WebServer = File.ReadAllText(Global.DebugFile).Split("WEBSERVER=")[1].Split('\n')[0].Trim();
    // A line AUDIOSERVER=http://host:port/ points the test scene's audio at another server.
    if (File.Exists(Global.DebugFile) && File.ReadAllText(Global.DebugFile).IndexOf("AUDIOSERVER=") != -1)
      test.AudioServer = File.ReadAllText(Global.DebugFile).Split("AUDIOSERVER=")[1].Split('\n')[0].Trim();
  }
}
