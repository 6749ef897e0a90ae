// Stand-in for the SoundBite analysis service, which can't be had here: "sbwebserver.exe PORT"
// serves progress, getsbuid, getplaylistnames, search and shutdown on http://localhost:PORT/.
// It reads the library file that ITUNES_LIBRARY names for each request, while a background thread
// analyses each track not yet analysed: its feature is the RMS of the 16-bit PCM samples of its
// WAV file, and tracks are alike as their features are near.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class Program
{
    // Each analysed track's location and feature; null for a file that can't be read.
    private static readonly Dictionary<string, double?> features = new Dictionary<string, double?>();

    static void Main(string[] args)
    {
        new Thread(Analyse) { IsBackground = true }.Start();
        Soap.Serve(int.Parse(args[0]), "urn:soundbite", Handle);
    }

    private static List<string[]> Records(string kind) =>
        File.ReadAllLines(Environment.GetEnvironmentVariable("ITUNES_LIBRARY")).Select(line => line.Split('\t')).Where(f => f[0] == kind).ToList();

    private static void Analyse()
    {
        while (true)
        {
            try
            {
                string next;
                lock (features)
                {
                    next = Records("track").Select(t => t[1]).FirstOrDefault(location => !features.ContainsKey(location));
                }
                if (next == null)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                double? feature = Feature(next);
                lock (features)
                {
                    features[next] = feature;
                }
                Console.WriteLine("Analysed " + next + " : " + (feature == null ? "unreadable" : feature.ToString()));
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    private static double? Feature(string location)
    {
        try
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(location)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(12)).Substring(8) != "WAVE")
                {
                    return null;
                }
                while (true)
                {
                    string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (chunk != "data")
                    {
                        reader.ReadBytes(size + (size & 1));
                        continue;
                    }
                    double sum = 0;
                    int count = size / 2;
                    for (int i = 0; i < count; i++)
                    {
                        double sample = reader.ReadInt16();
                        sum += sample * sample;
                    }
                    return count == 0 ? 0 : Math.Sqrt(sum / count);
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string[] Handle(string operation, Dictionary<string, string> args)
    {
        switch (operation)
        {
            case "progress":
                List<string> locations = Records("track").Select(t => t[1]).Distinct().ToList();
                int processed;
                lock (features)
                {
                    processed = locations.Count(features.ContainsKey);
                }
                return new[] { "progressResult", processed.ToString(), "total", (locations.Count - processed).ToString() };
            case "getsbuid":
                string path = Environment.GetEnvironmentVariable("APPDATA") + "/SoundBite/sbuid";
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, Guid.NewGuid().ToString());
                }
                return new[] { "getsbuidResult", File.ReadAllText(path) };
            case "getplaylistnames":
                List<string> names = new[] { "Library" }.Concat(Records("playlist").Select(p => p[1]).Distinct()).ToList();
                return new[] { "names", string.Join("\n", names), "total", names.Count.ToString() };
            case "search":
                return new[] { "searchResult", string.Join("\n", Search(args["seedlocation"], int.Parse(args["ntracks"]),
                    args["sublibrary"], args["excludeseedartist"] == "true", args["excludeseedalbum"] == "true")) };
            case "shutdown":
                new Thread(() => { Thread.Sleep(500); Console.WriteLine("Shut down."); Environment.Exit(0); }).Start();
                return new string[0];
            default:
                throw new ArgumentException("Unknown operation " + operation);
        }
    }

    /// <summary>
    /// The locations of up to ntracks analysed tracks nearest the seed, nearest first: from the
    /// playlist named sublibrary (the whole library when none is), less the seed and, when asked,
    /// the seed artist's and the seed album's tracks.
    /// </summary>
    private static List<string> Search(string seedLocation, int ntracks, string sublibrary, bool excludeSeedArtist, bool excludeSeedAlbum)
    {
        List<string[]> tracks = Records("track");
        string[] seed = tracks.FirstOrDefault(t => t[1] == seedLocation) ?? new string[5];
        List<string> members = Records("playlist").Where(p => p[1] == sublibrary).Select(p => p[2]).ToList();
        double? seedFeature;
        lock (features)
        {
            if (!features.TryGetValue(seedLocation, out seedFeature))
            {
                seedFeature = Feature(seedLocation);
            }
            if (seedFeature == null)
            {
                return new List<string>();
            }
            return tracks.Where(t => t[1] != seedLocation
                    && (members.Count == 0 || members.Contains(t[1]))
                    && !(excludeSeedArtist && t[3] == seed[3])
                    && !(excludeSeedAlbum && t[4] == seed[4])
                    && features.ContainsKey(t[1]) && features[t[1]] != null)
                .OrderBy(t => Math.Abs(features[t[1]].Value - seedFeature.Value))
                .Select(t => t[1]).Distinct().Take(ntracks).ToList();
        }
    }
}
