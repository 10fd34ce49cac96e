/// <summary>
/// Progress of the audio preloaded before a lesson: Sound.DownNetAudio adds 0.05 per word audio file.
/// </summary>
public class PrepareProc
{
    public static float LoadPercent = 0f;
}
