using System;
using System.Globalization;
using System.IO;
using System.Linq;

using audGranularExtractor;
using Xunit;

namespace audGranularExtractor.Tests
{
    public class GranularExtractorTests : IDisposable
    {
        // Two grains, and two loops with different playback orders and the submix "a".
        private const string Granular =
            "<granularData>\n" +
            "  <grainData>\n" +
            "    <audGrainData>\n" +
            "      <startSample>100</startSample>\n" +
            "      <pitch>1.5</pitch>\n" +
            "    </audGrainData>\n" +
            "    <audGrainData>\n" +
            "      <startSample>2000</startSample>\n" +
            "      <pitch>0.5</pitch>\n" +
            "    </audGrainData>\n" +
            "  </grainData>\n" +
            "  <loopDefinitions>\n" +
            "    <audLoopDefinition>\n" +
            "      <validGrains>\n" +
            "        <int>0</int>\n" +
            "        <int>1</int>\n" +
            "      </validGrains>\n" +
            "      <submixIdentifier>a</submixIdentifier>\n" +
            "      <playbackOrder>Random</playbackOrder>\n" +
            "    </audLoopDefinition>\n" +
            "    <audLoopDefinition>\n" +
            "      <validGrains>\n" +
            "        <int>1</int>\n" +
            "      </validGrains>\n" +
            "      <submixIdentifier>a</submixIdentifier>\n" +
            "      <playbackOrder>Walk</playbackOrder>\n" +
            "    </audLoopDefinition>\n" +
            "  </loopDefinitions>\n" +
            "</granularData>\n";

        // Start sample and pitch bits of each grain.
        private static readonly uint[] GrainWords = { 100, 0x3FC00000, 2000, 0x3F000000 };

        // Loop count, then playback type, grain count, hash of "a" and grain indices of each loop.
        private static readonly uint[] LoopWords = { 2, 1, 2, 0xCA2E9442, 0, 1, 2, 1, 0xCA2E9442, 1 };

        private readonly string folder;
        private readonly string wave;
        private readonly string output;

        public GranularExtractorTests()
        {
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            output = Path.Combine(folder, "out");
            Directory.CreateDirectory(output);
            wave = Path.Combine(folder, "TEST.WAV");
            // The extractor is handed only this path; the text just makes the file exist.
            File.WriteAllText(wave, "RIFF");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static int Run(params string[] args)
        {
            // The entry point reports through Environment.ExitCode, which is process-wide, so it
            // is read here and reset to 0 so that the next test does not see a stale -1.
            typeof(GranularExtractor).Assembly.EntryPoint.Invoke(null, new object[] { args });
            int exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;
            return exitCode;
        }

        private static byte[] Bytes(uint[] words, bool bigEndian)
        {
            // Each word is laid out in this machine's little-endian order, then reversed for
            // big-endian, so 2 becomes 02 00 00 00 or 00 00 00 02.
            return words.SelectMany(w => bigEndian ? BitConverter.GetBytes(w).Reverse() : BitConverter.GetBytes(w)).ToArray();
        }

        [Theory]
        [InlineData("PC", false, "en-US")]
        [InlineData("PS3", true, "en-US")]
        [InlineData("PC", false, "de-DE")]
        public void Extract_WritesGrainsAndLoopsInPlatformByteOrder(string platform, bool bigEndian, string culture)
        {
            File.WriteAllText(Path.Combine(folder, "TEST.grn"), Granular);
            // The .grn file's pitches have a decimal point whatever the machine's culture.
            CultureInfo currentCulture = CultureInfo.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so "1.5" only yields 0x3FC00000 if the
            // pitch is read independently of culture; the finally block restores the culture for
            // later tests.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                Assert.Equal(0, Run(wave, output, platform));
            }
            finally
            {
                CultureInfo.CurrentCulture = currentCulture;
            }

            // The grain file is expected in little-endian order even for PS3, while only the loop
            // file follows the platform's byte order.
            Assert.Equal(Bytes(GrainWords, false), File.ReadAllBytes(Path.Combine(output, "TEST.GRANULARGRAINS")));
            Assert.Equal(Bytes(LoopWords, bigEndian), File.ReadAllBytes(Path.Combine(output, "TEST.GRANULARLOOPS")));
        }

        [Fact]
        public void Extract_WithoutGrn_WritesNothing()
        {
            // A wave with no .grn file beside it still succeeds and writes no output files.
            Assert.Equal(0, Run(wave, output, "PC"));

            Assert.Empty(Directory.GetFileSystemEntries(output));
        }

        [Fact]
        public void FailedStep_ReportsOnStandardErrorAndEventLog()
        {
            // "x100" cannot be read as a number, so the step fails while parsing the first grain.
            File.WriteAllText(Path.Combine(folder, "TEST.grn"), Granular.Replace("<startSample>100", "<startSample>x100"));
            string eventLog = Path.Combine(folder, "eventlog");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            StringWriter error = new StringWriter();
            TextWriter standardError = Console.Error;
            Console.SetError(error);
            int exitCode;
            try
            {
                exitCode = Run(wave, output, "PC");
            }
            finally
            {
                Console.SetError(standardError);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            Assert.Equal(-1, exitCode);
            Assert.Contains("FormatException", error.ToString());
            string entries = string.Join("\n", Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            // The event log entry is expected to begin with the step name followed by the
            // arguments, each separated by a space.
            Assert.Contains("GranularExtractor: " + wave + " " + output + " PC ", entries);
        }
    }
}
