/*
 * Converts a text sidecar file describing granular audio into two binary files next to the build
 * output. ExtractGranularData reads the ".grn" file that sits beside the wave file line by line
 * and collects grains and loop definitions into lists. It then writes those lists out as
 * "<name>.GRANULARGRAINS" and "<name>.GRANULARLOOPS" in OutputDirectory. Run is the entry point
 * the builder calls, and it only delegates to ExtractGranularData. If no ".grn" file exists, no
 * output is produced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

using System.Text;

using audAssetBuilderCommon;

namespace audGranularExtractor
{
    public class GranularExtractor : WaveBuildBase
    {
        private enum GranularDataType
        {
            GrainOffsets,
            LoopData,
            PitchValues
        }

        /// <summary>
        /// One grain: the sample where it starts and its pitch. The parser fills one in each time
        /// it meets a pitch line.
        /// </summary>
        public class audGrainData
        {
            public uint startSample;
            public float pitch;
        }

        /// <summary>
        /// One loop: a playback-order code from 0 to 4, the grain indices it may use, and the
        /// hashed submix name.
        /// </summary>
        public class audLoopDefinition
        {
            public uint playbackType;
            public List<int> validGrains = new List<int>();
            public uint hashIdentifier;
        }

        /// <summary>
        /// Both fields share offset 0, so setting pitchFloat and reading pitchUInt gives the raw
        /// IEEE-754 bits of the float. For example, 1.0f reads back as 0x3F800000.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct float_union
        {
            [FieldOffset(0)]
            public float pitchFloat;
            [FieldOffset(0)]
            public uint pitchUInt;
        }

        public GranularExtractor(string[] args)
            : base(args)
        {
        }

        public override void Run()
        {
            ExtractGranularData();
        }

        /// <summary>
        /// Parses the sidecar and then writes both binary files. A parse failure, such as a
        /// non-numeric value hitting a Convert call, throws out of this method before any output
        /// file is opened. The reader is still closed in that case.
        /// </summary>
        void ExtractGranularData()
        {
            // The replacement is case-sensitive, so only a literal ".WAV" in the name becomes
            // ".grn".
            string inputFile = WaveFile.FileName.Replace(".WAV", ".grn");
            bool bGrainDataParse = false;
            bool bLoopDataParse = false;
            if(File.Exists(inputFile))
            {
                StreamReader reader = new StreamReader(inputFile);
                String line;
                List<audGrainData> grainData = new List<audGrainData>();
                List<audLoopDefinition> loopDefinitions = new List<audLoopDefinition>();

                // Carries the most recent startSample until a pitch line uses it. If a pitch comes
                // first, the grain gets 0 or the previous grain's start.
                uint currentStartSample = 0;

                audLoopDefinition currentLoopDefinition = new audLoopDefinition();

                try
                {
                    // The parser works line by line, so each tag with its value must sit on a
                    // single line. Section flags switch on at the opening tags and off at the
                    // closing tags.
                    while ((line = reader.ReadLine()) != null)
                    {
                        //If a break line is found, move onto next section
                        if(line.Contains("<grainData>"))
                        {
                            bGrainDataParse = true;
                        }
                        else if(line.Contains("</grainData>"))
                        {
                            bGrainDataParse = false;
                        }

                        if (line.Contains("<loopDefinitions>"))
                        {
                            bLoopDataParse = true;
                        }
                        else if (line.Contains("</loopDefinitions>"))
                        {
                            bLoopDataParse = false;
                        }
                        else if(bGrainDataParse == true)
                        {
                            // Tags and all spaces are stripped before conversion. For example, "
                            // <startSample>1024</startSample>" becomes "1024".
                            if(line.Contains("<startSample>"))
                            {
                                line = line.Replace("<startSample>", "");
                                line = line.Replace("</startSample>", "");
                                line = line.Replace(" ", "");
                                currentStartSample = Convert.ToUInt32(line);
                            }
                            else if(line.Contains("<pitch>"))
                            {
                                line = line.Replace("<pitch>", "");
                                line = line.Replace("</pitch>", "");
                                line = line.Replace(" ", "");
                                // Invariant culture makes "0.5" parse the same on every machine
                                // locale.
                                float pitch = Convert.ToSingle(line, CultureInfo.InvariantCulture);

                                audGrainData grain = new audGrainData();
                                grain.startSample = currentStartSample;
                                grain.pitch = pitch;

                                // A grain is stored only when its pitch line is read. This means
                                // startSample must come before pitch inside each grain.
                                grainData.Add(grain);
                            }
                        }
                        else if (bLoopDataParse == true)
                        {
                            if (line.Contains("<audLoopDefinition>"))
                            {
                                // A fresh definition at each opening tag keeps indices and
                                // settings from leaking between loops.
                                currentLoopDefinition = new audLoopDefinition();
                            }
                            else if(line.Contains("<int>"))
                            {
                                line = line.Replace("<int>", "");
                                line = line.Replace("</int>", "");
                                line = line.Replace(" ", "");
                                currentLoopDefinition.validGrains.Add(Convert.ToInt32(line));
                            }
                            else if(line.Contains("<submixIdentifier>"))
                            {
                                line = line.Replace("<submixIdentifier>", "");
                                line = line.Replace("</submixIdentifier>", "");
                                line = line.Replace(" ", "");
                                currentLoopDefinition.hashIdentifier = Hash.Generate(line);
                            }
                            else if(line.Contains("<playbackOrder>"))
                            {
                                line = line.Replace("<playbackOrder>", "");
                                line = line.Replace("</playbackOrder>", "");
                                line = line.Replace(" ", "");

                                // The order names map to codes 0 through 4. Any other text leaves
                                // the code unchanged, which is 0 for a new definition.
                                if (line == "Sequential")
                                    currentLoopDefinition.playbackType = 0;
                                if (line == "Random")
                                    currentLoopDefinition.playbackType = 1;
                                if (line == "Walk")
                                    currentLoopDefinition.playbackType = 2;
                                if (line == "Reverse")
                                    currentLoopDefinition.playbackType = 3;
                                if (line == "Mixed")
                                    currentLoopDefinition.playbackType = 4;
                            }
                            else if(line.Contains("</audLoopDefinition>"))
                            {
                                // The loop is stored only on its closing tag. A definition without
                                // one is dropped.
                                loopDefinitions.Add(currentLoopDefinition);
                            }
                        }
                    }
                }
                finally
                {
                    //Finish parsing granular
                    reader.Close();
                }

                // The name is joined by plain concatenation, so OutputDirectory must end with a
                // path separator.
                string outputFile = OutputDirectory + Path.GetFileNameWithoutExtension(WaveFile.FileName) + ".GRANULARGRAINS";
                FileStream granularOutput;
                // Truncating an existing file or creating a new one guarantees that no stale bytes
                // from an earlier build remain.
                if(File.Exists(outputFile))
                {
                    granularOutput = new FileStream(outputFile, FileMode.Truncate, FileAccess.Write);
                }
                else
                {
                    granularOutput = new FileStream(outputFile, FileMode.CreateNew, FileAccess.Write);                
                }
                BinaryWriter granularWriter = new BinaryWriter(granularOutput);

                // Each grain takes 8 bytes: the start sample, then the pitch bits, both in
                // BitConverter's host byte order.
                foreach(audGrainData grain in grainData)
                {
                    granularWriter.Write(BitConverter.GetBytes(grain.startSample));
                    float_union flo = new float_union();
                    flo.pitchUInt = 0;
                    flo.pitchFloat = grain.pitch;
                    granularWriter.Write(BitConverter.GetBytes(flo.pitchUInt));
                }
                granularWriter.Close();
                granularOutput.Close();

                outputFile = OutputDirectory + Path.GetFileNameWithoutExtension(WaveFile.FileName) + ".GRANULARLOOPS";
                if (File.Exists(outputFile))
                {
                    granularOutput = new FileStream(outputFile, FileMode.Truncate, FileAccess.Write);
                }
                else
                {
                    granularOutput = new FileStream(outputFile, FileMode.CreateNew, FileAccess.Write);
                }
                granularWriter = new BinaryWriter(granularOutput);
                // The loops file starts with the loop count. Every value here is passed through
                // PlatformSpecific.FixEndian for the build's Platform.
                granularWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopDefinitions.Count, Platform)));
                // Each loop writes playbackType, grain count and hash, then one uint per grain
                // index. For example, a file with one loop using grains 3 and 5 totals 4 + 12 + 8
                // = 24 bytes.
                foreach (audLoopDefinition loopDef in loopDefinitions)
                {
                    granularWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(loopDef.playbackType, Platform)));
                    granularWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopDef.validGrains.Count, Platform)));
                    granularWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian(loopDef.hashIdentifier, Platform)));
                    for(int gLoop = 0; gLoop < loopDef.validGrains.Count; ++gLoop)
                    {
                        granularWriter.Write(BitConverter.GetBytes(PlatformSpecific.FixEndian((uint)loopDef.validGrains[gLoop], Platform)));
                    }
                }
                granularWriter.Close();
                granularOutput.Close();
            }
        }


    }
}
