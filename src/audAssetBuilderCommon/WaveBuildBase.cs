using System.IO;

namespace audAssetBuilderCommon
{
    // The base of a build step that works on one wave file. Its arguments are the wave file's
    // path, the output folder and the platform name.
    public abstract class WaveBuildBase
    {
        public WaveFile WaveFile;
        public string OutputDirectory;
        public string Platform;

        public WaveBuildBase(string[] args)
        {
            WaveFile = new WaveFile(args[0]);
            OutputDirectory = args[1];
            // Output file names are put straight after the folder, so it must end in a separator.
            if (!OutputDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                OutputDirectory += Path.DirectorySeparatorChar;
            }
            Platform = args[2];
        }

        public abstract void Run();

        public void Execute()
        {
            Run();
        }
    }
}
