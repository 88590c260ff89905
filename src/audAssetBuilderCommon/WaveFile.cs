namespace audAssetBuilderCommon
{
    // The wave file a build step works on. No step reads the audio, so only its path is kept.
    public class WaveFile
    {
        public string FileName;

        public WaveFile(string fileName)
        {
            FileName = fileName;
        }
    }
}
