/// <summary>
/// Progress of the audio loaded for a word scene: Sound.DownNetAudio adds 0.05 per word audio file.
/// </summary>
public class LwordScene
{
    private static LwordScene instance = new LwordScene();
    public float LoadPercent = 0f;

    public static LwordScene Instance()
    {
        return instance;
    }
}
